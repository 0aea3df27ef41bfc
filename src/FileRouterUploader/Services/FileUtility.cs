using System;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;

namespace FileRouterUploader.Services
{
    public static class FileUtility
    {
        /// <summary>
        /// Explicit VRs with 2 reserved bytes and a 4-byte length
        /// </summary>
        private static readonly string[] LongLengthVrs = { "OB", "OD", "OF", "OL", "OW", "SQ", "UC", "UN", "UR", "UT" };

        /// <summary>
        /// Creates the work folder and its ProcessingFile, InvalidFile and HttpError folders
        /// </summary>
        /// <param name="workPath">Work folder</param>
        public static void CreateDirectoryTemp(string workPath)
        {
            Directory.CreateDirectory(Path.Combine(workPath, "ProcessingFile"));
            Directory.CreateDirectory(Path.Combine(workPath, "InvalidFile"));
            Directory.CreateDirectory(Path.Combine(workPath, "HttpError"));
        }

        /// <summary>
        /// A job name, unique for every call, without extension
        /// </summary>
        /// <param name="fileName">Name of the file to send</param>
        public static string GenerateNameJob(string fileName)
        {
            return $"{fileName}_{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Writes the path of the file to send into the job file
        /// </summary>
        /// <param name="path">Path of the file to send</param>
        /// <param name="filePathJob">Job path without extension</param>
        public static void SaveFileJob(string path, string filePathJob)
        {
            File.WriteAllText(filePathJob + ".job", path);
        }

        /// <summary>
        /// Reads SOP Instance UID (0008,0018) and Number of Frames (0028,0008) of a DICOM Part 10 file
        /// </summary>
        /// <param name="path">Path of the DICOM file</param>
        public static (string sopInstance, int numberOfFrames) ReadTags(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            var stream = reader.BaseStream;
            stream.Position = 128;
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
            {
                throw new InvalidDataException($"Not a DICOM file: {path}");
            }

            string sopInstance = null;
            var numberOfFrames = 0;
            var implicitVr = false;
            while (stream.Position + 8 <= stream.Length)
            {
                var group = reader.ReadUInt16();
                var element = reader.ReadUInt16();
                if (group == 0x7FE0 && element == 0x0010)
                {
                    break;
                }

                uint length;
                if (group == 0xFFFE || (implicitVr && group != 0x0002))
                {
                    length = reader.ReadUInt32();
                }
                else if (LongLengthVrs.Contains(Encoding.ASCII.GetString(reader.ReadBytes(2))))
                {
                    reader.ReadUInt16();
                    length = reader.ReadUInt32();
                }
                else
                {
                    length = reader.ReadUInt16();
                }

                // Undefined length: the items of the value follow
                if (length == 0xFFFFFFFF)
                {
                    continue;
                }

                switch ((group, element))
                {
                    case (0x0002, 0x0010):
                        implicitVr = ReadString(reader, length) == "1.2.840.10008.1.2";
                        break;
                    case (0x0008, 0x0018):
                        sopInstance = ReadString(reader, length);
                        break;
                    case (0x0028, 0x0008):
                        numberOfFrames = int.Parse(ReadString(reader, length));
                        break;
                    default:
                        stream.Seek(length, SeekOrigin.Current);
                        break;
                }
            }

            if (string.IsNullOrEmpty(sopInstance))
            {
                throw new InvalidDataException($"No SOP Instance UID: {path}");
            }
            return (sopInstance, numberOfFrames);
        }

        private static string ReadString(BinaryReader reader, uint length)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes((int)length)).Trim('\0', ' ');
        }

        /// <summary>
        /// Compresses the file with bzip2 into the job's .bz2 file
        /// </summary>
        /// <param name="path">Path of the file to send</param>
        /// <param name="filePathJob">Job path without extension</param>
        public static void Compress(string path, string filePathJob)
        {
            using var source = File.OpenRead(path);
            using var target = File.Create(filePathJob + ".bz2");
            BZip2.Compress(source, target, false, 9);
        }
    }
}

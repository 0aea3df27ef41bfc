/*
 * Unit tests of FileUtility.ReadTags and FileUtility.Compress on files that TestFiles.Dicom builds
 * in a temporary folder, which Dispose deletes together with its contents.
 */
using System;
using System.IO;
using FileRouterUploader.Services;
using ICSharpCode.SharpZipLib.BZip2;
using Xunit;

namespace FileRouterUploader.Tests
{
    public sealed class FileUtilityTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("fru-file").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ReadTagsReadsExplicitVrFileWithNumberOfFrames()
        {
            var path = TestFiles.Dicom(Path.Combine(_dir, "a.dcm"), "1.2.840.99.101", frames: 12);

            Assert.Equal(("1.2.840.99.101", 12), FileUtility.ReadTags(path));
        }

        [Fact]
        public void ReadTagsReadsImplicitVrFileWithoutNumberOfFrames()
        {
            var path = TestFiles.Dicom(Path.Combine(_dir, "b.dcm"), "1.2.3", implicitVr: true);

            // Without frames, TestFiles writes Number of Frames only after Pixel Data, so 0 shows
            // the reader stopped at (7FE0,0010) and never read the trailing 99.
            Assert.Equal(("1.2.3", 0), FileUtility.ReadTags(path));
        }

        [Fact]
        public void ReadTagsThrowsOnNonDicomFileAndOnMissingSopInstanceUid()
        {
            var text = Path.Combine(_dir, "note.dcm");
            File.WriteAllText(text, new string('x', 200));
            // An empty UID becomes a zero-length element, so ReadTags finds the tag but still
            // throws on the empty value.
            var noSop = TestFiles.Dicom(Path.Combine(_dir, "c.dcm"), "");

            Assert.ThrowsAny<Exception>(() => FileUtility.ReadTags(text));
            Assert.ThrowsAny<Exception>(() => FileUtility.ReadTags(noSop));
        }

        [Fact]
        public void CompressWritesBzip2OfTheFile()
        {
            var path = TestFiles.Dicom(Path.Combine(_dir, "d.dcm"), "1.2.4");

            FileUtility.Compress(path, Path.Combine(_dir, "job"));

            Assert.Equal(File.ReadAllBytes(path), Bunzip(Path.Combine(_dir, "job.bz2")));
        }

        public static byte[] Bunzip(string path)
        {
            using var output = new MemoryStream();
            // Passing true makes the decompressor own the streams, so the file handle is closed;
            // ToArray still works on a closed MemoryStream.
            BZip2.Decompress(File.OpenRead(path), output, true);
            return output.ToArray();
        }
    }
}

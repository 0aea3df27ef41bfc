/*
 * Tag writes an element header under the same implicit and explicit rule that FileUtility.ReadTags
 * reads with. Element pads the value to an even length, then writes the header and the bytes.
 */
using System.IO;
using System.Text;

namespace FileRouterUploader.Tests
{
    internal static class TestFiles
    {
        /// <summary>
        /// Writes a small DICOM Part 10 file (explicit or implicit VR little endian) with an undefined-length
        /// sequence, and a Number of Frames of 99 behind Pixel Data that a reader must not reach
        /// </summary>
        public static string Dicom(string path, string sopInstance, int frames = 0, bool implicitVr = false)
        {
            using var writer = new BinaryWriter(File.Create(path));
            void Tag(ushort group, ushort element, string vr, uint length)
            {
                writer.Write(group);
                writer.Write(element);
                // Item tags, and in implicit files every element outside group 0002, get only a
                // 4-byte length. Group 0002 stays explicit in both cases.
                if (group == 0xFFFE || (implicitVr && group != 0x0002))
                {
                    writer.Write(length);
                    return;
                }
                writer.Write(Encoding.ASCII.GetBytes(vr));
                // OB and SQ are the only long-length VRs used here: 2 reserved bytes, then a
                // 4-byte length. UI and IS take a 2-byte length.
                if (vr == "OB" || vr == "SQ")
                {
                    writer.Write((ushort)0);
                    writer.Write(length);
                }
                else
                {
                    writer.Write((ushort)length);
                }
            }
            void Element(ushort group, ushort element, string vr, string value)
            {
                // Values must have even length, so odd strings get a trailing NUL. For example,
                // "1.2.3" (5 bytes) is written as 6, and ReadTags trims the NUL back off.
                var bytes = Encoding.ASCII.GetBytes(value.Length % 2 == 0 ? value : value + "\0");
                Tag(group, element, vr, (uint)bytes.Length);
                writer.Write(bytes);
            }

            writer.Write(new byte[128]);
            writer.Write(Encoding.ASCII.GetBytes("DICM"));
            Element(0x0002, 0x0001, "OB", "\0\x01");
            Element(0x0002, 0x0010, "UI", implicitVr ? "1.2.840.10008.1.2" : "1.2.840.10008.1.2.1");
            Element(0x0008, 0x0018, "UI", sopInstance);
            // uint.MaxValue is the undefined length. ReadTags must step into the sequence and its
            // item and past the delimiters, and must not take 1.2.9 as the SOP Instance UID.
            Tag(0x0008, 0x1115, "SQ", uint.MaxValue);
            Tag(0xFFFE, 0xE000, null, uint.MaxValue);
            Element(0x0008, 0x1155, "UI", "1.2.9");
            Tag(0xFFFE, 0xE00D, null, 0);
            Tag(0xFFFE, 0xE0DD, null, 0);
            if (frames > 0)
            {
                Element(0x0028, 0x0008, "IS", frames.ToString());
            }
            Element(0x7FE0, 0x0010, "OB", "pixels");
            Element(0x0028, 0x0008, "IS", "99");
            return path;
        }
    }
}

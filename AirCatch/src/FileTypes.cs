/*
 * Finds a file's extension from its first bytes instead of its name. GetExtension reads up to four
 * bytes and returns the extension paired with the first matching entry in Signatures, or "" when
 * nothing matches or the file can't be read.
 */
using System;
using System.IO;
using System.Linq;

namespace AirCatch
{
    public static class FileTypes
    {
        // The first bytes of each known file type, and its extension.
        private static readonly Tuple<byte[], string>[] Signatures =
        {
            Tuple.Create(new byte[] { 0x25, 0x50, 0x44, 0x46 }, ".pdf"),
            Tuple.Create(new byte[] { 0xFF, 0xD8, 0xFF }, ".jpg"),
            Tuple.Create(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, ".png"),
            Tuple.Create(new byte[] { 0x47, 0x49, 0x46, 0x38 }, ".gif"),
            Tuple.Create(new byte[] { 0x49, 0x49, 0x2A, 0x00 }, ".tif"),
            Tuple.Create(new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, ".tif")
        };

        // The extension that a file's first bytes show, "" when they are not known.
        public static string GetExtension(string FileName)
        {
            try
            {
                byte[] head = new byte[4];
                using (var stream = File.OpenRead(FileName))
                    stream.Read(head, 0, head.Length);
                foreach (var signature in Signatures)
                {
                    if (head.Take(signature.Item1.Length).SequenceEqual(signature.Item1))
                        return signature.Item2;
                }
            }
            catch (Exception ex)
            {
                // A missing or locked file is logged here and gives "".
                SupportFunctions.ErrorLog("FileTypes:GetExtension : " + ex.Message);
            }
            return "";
        }
    }
}

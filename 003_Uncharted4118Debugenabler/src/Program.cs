/*
 * Backs up each file named on the command line to a ".bak" copy, then overwrites it with every
 * occurrence of a fixed 26-byte pattern replaced by a same-length pattern. Main drives the loop,
 * Unchated4PatchFile loads the whole file and scans it, and Unchated4Detectretail tests one
 * offset.
 */
using System;
using System.IO;

namespace Uncharted_4_1._18_Debug_enabler
{
    internal class Program
    {
        public static readonly byte[] Unchated4Find =
        {
            0x80, 0xB8, 0x88, 0x2E, 0x00, 0x00, 0x00, 0x0F, 0x85, 0xD7, 0x22, 0x00, 0x00, 0x80, 0xB8, 0x79, 0x2E,
            0x00, 0x00, 0x00, 0x0F, 0x84, 0xCA, 0x22, 0x00, 0x00
        };

        /// <summary>
        /// Must be exactly as long as Unchated4Find, because the patch loop copies
        /// Unchated4Find.Length bytes from this array.
        /// </summary>
        public static readonly byte[] Unchated4Replaces =
        {
            0x80, 0xB8, 0x88, 0x2E, 0x00, 0x00, 0x00, 0x0F, 0x85, 0xD7, 0x22, 0x00, 0x00, 0xC6, 0x80, 0x79, 0x2E,
            0x00, 0x00, 0x01, 0xEB, 0x04, 0xCA, 0x22, 0x00, 0x00
        };

        private static bool Unchated4Detectretail(byte[] sequence, int position)
        {
            // A match starting within 25 bytes of the end cannot fit, so it is rejected before
            // indexing past the array.
            if (position + Unchated4Find.Length > sequence.Length)
                return false;

            for (var i = 0; i < Unchated4Find.Length; i++)
                if (Unchated4Find[i] != sequence[position + i])
                    return false;

            return true;
        }

        private static void Unchated4PatchFile(string originalFile, string patchedFile)
        {
            // GetDirectoryName returns null for a root path, so nothing is written then.
            if (Path.GetDirectoryName(patchedFile) == null)
                return;

            var contents = File.ReadAllBytes(originalFile);

            for (var i = 0; i < contents.Length; i++)
                if (Unchated4Detectretail(contents, i))
                    for (var j = 0; j < Unchated4Find.Length; j++)
                        contents[i + j] = Unchated4Replaces[j];

            File.WriteAllBytes(patchedFile, contents);
        }

        private static void Main(string[] args)
        {
            Console.WriteLine("Usage: Uncharted_4_1.18_Debug_enabler.exe `eboot.bin`");
            foreach (var param in args)
            {
                // File.Copy throws if the backup already exists, so a rerun stops before patching.
                // Every ".bin" in the path is replaced, so "eboot.bin" becomes "eboot.bak".
                File.Copy(param, param.Replace(".bin", ".bak"));
                // The same path is both source and target, which works because the file is fully
                // read into memory before it is written back.
                Unchated4PatchFile(param, param);
            }
        }
    }
}

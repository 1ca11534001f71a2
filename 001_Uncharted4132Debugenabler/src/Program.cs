/*
 * Patches each binary file named on the command line in place: it copies it to a backup, scans its
 * bytes for a fixed pattern, overwrites every match with an equal-length replacement and writes
 * the whole buffer back.
 */
using System;
using System.IO;

namespace Uncharted_4_1._32_Debug_enabler
{
    class Program
    {
        public static readonly byte[] Unchated4Find = { 128, 184, 136, 46, 0, 0, 0, 0x0F, 133, 215, 34, 0, 0, 128, 184, 121, 46, 0, 0, 0, 0x0F, 132, 202, 34, 0, 0, 197, 250, 16, 68, 36, 120 };
        /// <summary>
        /// Must match the search pattern's length, since the patch loop indexes both arrays with
        /// one counter.
        /// </summary>
        public static readonly byte[] Unchated4Replaces = { 128, 184, 136, 46, 0, 0, 0, 0x0F, 133, 215, 34, 0, 0, 198, 128, 121, 46, 0, 0, 1, 0xEB, 04, 0xCA, 34, 0, 0, 197, 250, 16, 68, 36, 120 };

        private static bool Unchated4Detectretail(byte[] sequence, int position)
        {
            // Rejects positions where the pattern would run past the buffer's end, so the
            // comparison never reads out of range.
            if (position + Unchated4Find.Length > sequence.Length)
            {
                return false;
            }
            for (int i = 0; i < Unchated4Find.Length; i++)
            {
                if (Unchated4Find[i] != sequence[position + i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void Unchated4PatchFile(string originalFile, string patchedFile)
        {
            if (Path.GetDirectoryName(patchedFile) == null)
            {
                return;
            }
            var sequence = File.ReadAllBytes(originalFile);
            // Scanning continues after a match, so every occurrence is replaced.
            for (int x = 0; x < sequence.Length; x++)
            {
                if (Unchated4Detectretail(sequence, x))
                {
                    for (int i = 0; i < Unchated4Find.Length; i++)
                    {
                        sequence[x + i] = Unchated4Replaces[i];
                    }
                }
            }
            // Writes even when nothing matched, leaving the content unchanged.
            File.WriteAllBytes(patchedFile, sequence);
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Usage: Uncharted_4_1.32_Debug_enabler.exe `eboot.bin`");
            foreach (var file in args)
            {
                // Every ".bin" in the path becomes ".bak"; File.Copy throws if that name already
                // exists, stopping before patching.
                File.Copy(file, file.Replace(".bin", ".bak"));
                // Output overwrites the input path, so the backup above holds the only unpatched
                // copy.
                Unchated4PatchFile(file, file);
            }

        }
    }
}

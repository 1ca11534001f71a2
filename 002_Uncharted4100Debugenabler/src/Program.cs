/*
 * Patches files in place: main reads each path given on the command line, overwrites every
 * occurrence of a fixed 35-byte pattern with a same-length replacement, and writes the bytes back.
 */
using System;
using System.IO;

namespace Uncharted_4_1._00_Debug_enabler
{
    class Program
    {
        /// <summary>
        /// Byte pattern to search for, 35 bytes in total.
        /// </summary>
        public static readonly byte[] Unchated4Find = 
        {
          0xC5, 0xFA, 0x11, 0x84, 0x24, 0x30, 0x07, 0x00, 0x00, 0x80, 0xB8, 0x9D, 0x2E, 0x00, 0x00, 0x00, // "vmovss  dword ptr [rsp+730h], xmm0"
          0x0F, 0x85, 0x15, 0x0E, 0x00, 0x00,                                                             //   "jne     0x0eeb8aa6616"
          0x80, 0xB8, 0x95, 0x2E, 0x00, 0x00, 0x00,                                                       //    "cmp     	byte ptr [rax + 0x2e95], 0"
          0x0F, 0x84, 0x08, 0x0E, 0x00, 0x00,                                                             //  "je      0xeeb8aa6616"
        };

        /// <summary>
        /// Replacement bytes, also 35 long, so they overwrite a match exactly without changing the
        /// file size.
        /// </summary>
        public static readonly byte[] Unchated4Replaces = 
        {
          0xC5, 0xFA, 0x11, 0x84, 0x24, 0x30, 0x07, 0x00, 0x00, 0x80, 0xB8, 0x9D, 0x2E, 0x00, 0x00, 0x00, // "vmovss  dword ptr [rsp+730h], xmm0"
          0x0F, 0x85, 0x15, 0x0E, 0x00, 0x00,                                                             //   "jne     0x0eeb8aa6616"
          0xC6, 0x80, 0x95, 0x2E, 0x00, 0x00, 0x01,                                                       // "mov     	byte ptr [rax + 0x2e95], 0x1"
          0xEB, 0x04,                                                                                     //  "jmp     	0x20d23e7c"
          0x08, 0x0E, 0x00, 0x00,
        };

        /// <summary>
        /// Reports whether the whole search pattern appears starting at the given offset.
        /// </summary>
        private static bool Unchated4Detectretail(byte[] sequence, int position)
        {
            // Stops a match from reading past the end; e.g. in a 100-byte file, offset 70 needs
            // bytes up to 104, so it returns false.
            if (position + Unchated4Find.Length > sequence.Length)
                return false;

            for (int i = 0; i < Unchated4Find.Length; i++)
            {
                if (Unchated4Find[i] != sequence[position + i])
                    return false;
            }

            return true;
        }

        private static void Unchated4PatchFile(string originalFile, string patchedFile)
        {
            if (Path.GetDirectoryName(patchedFile) == null)
                return;

            byte[] data = File.ReadAllBytes(originalFile);
            
            // Tests every offset, so all matches in the file are replaced, not just the first.
            for (int i = 0; i < data.Length; i++)
            {
                if (Unchated4Detectretail(data, i))
                {
                    for (int p = 0; p < Unchated4Find.Length; p++)
                    {
                        // Indexing the replacement by the search length works because both arrays
                        // hold 35 bytes.
                        data[i+p] = Unchated4Replaces[p];
                    }
                }
            }

            // Writes the whole buffer even when nothing matched.
            File.WriteAllBytes(patchedFile, data);
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Usage: Uncharted_4_1.00_Debug_enabler.exe `eboot.bin`");
            
            foreach (string path in args)
            {
                // The same path is used for input and output, so each file is overwritten in
                // place.
                Unchated4PatchFile(path, path);
            }
        }
    }
}

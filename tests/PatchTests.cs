/*
 * Tests for three patcher programs, loaded by assembly name: each test writes a built eboot.bin
 * into its own temp folder, runs the program's Main on it by reflection, then checks the file's
 * bytes and whether an eboot.bak copy exists. xUnit makes a new instance for each test, so the
 * constructor and Dispose give every test a fresh, empty folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class PatchTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each instance gets its own folder
        /// name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public PatchTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the eboot.bak that some programs write beside the
            // file.
            Directory.Delete(folder, true);
        }

        // Each program's class is internal and its Main private, so they are reached by reflection.
        private static Type Program(string assembly)
        {
            return Assembly.Load(assembly).GetTypes().Single(type => type.Name == "Program");
        }

        private static byte[] Bytes(Type program, string field)
        {
            // With no binding flags, GetField finds only public fields; the null target works
            // because the field is static.
            return (byte[])program.GetField(field).GetValue(null);
        }

        private static void Run(Type program, string path)
        {
            var main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // DoNotWrapExceptions lets an exception from Main arrive as itself, not inside a
            // TargetInvocationException, which is what Assert.Throws<IOException> below relies on.
            main.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { new[] { path } }, null);
        }

        private string Write(byte[] contents)
        {
            var path = Path.Combine(folder, "eboot.bin");
            File.WriteAllBytes(path, contents);
            return path;
        }

        private static byte[] Filler(int length)
        {
            // Values are i*7 cut to a byte, so Filler(5) is 7, 14, 21, 28, 35.
            return Enumerable.Range(1, length).Select(i => (byte)(i * 7)).ToArray();
        }

        [Theory]
        [InlineData("001_Uncharted4132Debugenabler", true)]
        [InlineData("002_Uncharted4100Debugenabler", false)]
        [InlineData("003_Uncharted4118Debugenabler", true)]
        public void PatchesBothMatchesInPlace(string assembly, bool takesBackup)
        {
            var program = Program(assembly);
            var find = Bytes(program, "Unchated4Find");
            var replace = Bytes(program, "Unchated4Replaces");
            // Between the matches stands the pattern with its last byte changed, which must stay.
            var nearMiss = find.Take(find.Length - 1).Append((byte)~find[^1]).ToArray();
            // The layout is 5 filler bytes, a match, the near miss, a second match, then 9 filler
            // bytes.
            byte[] Around(byte[] match) => Filler(5).Concat(match).Concat(nearMiss).Concat(match).Concat(Filler(9)).ToArray();
            var original = Around(find);
            var path = Write(original);

            Run(program, path);

            Assert.Equal(Around(replace), File.ReadAllBytes(path));
            var backup = Path.Combine(folder, "eboot.bak");
            // Only 001 and 003 are expected to keep a copy of the unpatched file.
            if (takesBackup)
                Assert.Equal(original, File.ReadAllBytes(backup));
            else
                Assert.False(File.Exists(backup));
        }

        [Theory]
        [InlineData("001_Uncharted4132Debugenabler")]
        [InlineData("002_Uncharted4100Debugenabler")]
        [InlineData("003_Uncharted4118Debugenabler")]
        public void LeavesAMatchCutOffByTheEndUnchanged(string assembly)
        {
            var program = Program(assembly);
            var find = Bytes(program, "Unchated4Find");
            // The file ends one byte short of a full match, so nothing may be replaced.
            var original = Filler(4).Concat(find.Take(find.Length - 1)).ToArray();
            var path = Write(original);

            Run(program, path);

            Assert.Equal(original, File.ReadAllBytes(path));
        }

        [Theory]
        [InlineData("001_Uncharted4132Debugenabler")]
        [InlineData("003_Uncharted4118Debugenabler")]
        public void SecondRunStopsAtTheExistingBackup(string assembly)
        {
            var program = Program(assembly);
            // The file holds exactly one match and nothing else.
            var original = Bytes(program, "Unchated4Find");
            var path = Write(original);
            Run(program, path);
            var patched = File.ReadAllBytes(path);

            // The second run fails with an IOException, and the asserts below check that the
            // patched file and the first backup stay as they were.
            Assert.Throws<IOException>(() => Run(program, path));

            Assert.Equal(patched, File.ReadAllBytes(path));
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(folder, "eboot.bak")));
        }
    }
}

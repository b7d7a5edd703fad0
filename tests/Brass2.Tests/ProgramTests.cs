/*
 * Runs the command-line entry point end to end. Each test writes source.asm into its own temporary
 * directory and calls Program.Main with the source, the output path, an assembler identifier, the
 * raw output and the Z80.dll plug-in file. It then checks the exit code, the text on standard
 * error and the bytes of out.bin.
 */
using System;
using System.IO;
using Brass2.Compiler;
using Xunit;

namespace Brass2.Tests
{
    public class ProgramTests
    {
        private readonly StringWriter error = new StringWriter ();
        private readonly string directory = Directory.CreateTempSubdirectory ().FullName;

        public ProgramTests ()
        {
            Overseer.ClearAllLabels ();
            // An empty captured string means nothing at all was reported. Two Main calls in one
            // test add to the same text.
            Console.SetError (error);
        }

        private int Main (string source, string assembler = "z80")
        {
            File.WriteAllText (Path.Combine (directory, "source.asm"), source);
            return Program.Main (new string[] {
                Path.Combine (directory, "source.asm"), Path.Combine (directory, "out.bin"),
                assembler, "raw", Path.Combine (AppContext.BaseDirectory, "Z80.dll")
            });
        }

        [Fact]
        public void SourceIsAssembledIntoABinary ()
        {
            // start is 16. The jp, the ld hl and the three .db bytes take 9, so end is 25 (0x19),
            // and ld hl gets 19 (0x13). jr start gives 16 - (25 + 2) = -11, which is 0xF5. The
            // file starts at address 16.
            Assert.Equal (0, Main (".org $10\nstart:\n  jp end\n  ld hl, $\n  .db \"Hi\", 1\nend:\n  jr start\n  call (start)\n  .db (2)"));
            Assert.Equal ("", error.ToString ());
            Assert.Equal (new byte[] { 0xC3, 0x19, 0x00, 0x21, 0x13, 0x00, 0x48, 0x69, 0x01, 0x18, 0xF5, 0xCD, 0x10, 0x00, 0x02 },
                File.ReadAllBytes (Path.Combine (directory, "out.bin")));
        }

        [Fact]
        public void MistakesAreReported ()
        {
            Assert.Equal (1, Main ("  jp nowhere\n  bogus 1"));
            Assert.Contains ("Error: Cannot match assembly code", error.ToString ());
            Assert.Contains ("Error: Label 'nowhere' not found.", error.ToString ());
            // A failed build leaves no out.bin.
            Assert.False (File.Exists (Path.Combine (directory, "out.bin")));

            Assert.Equal (1, Main ("  nop", "z81"));
            Assert.Contains ("Invalid identifier", error.ToString ());
        }

        [Fact]
        public void LabelAndInstructionShareALine ()
        {
            // here is 5, so ld a gets 05; the raw file holds just the two bytes from address 5.
            Assert.Equal (0, Main (".org 5\nhere: ld a, here"));
            Assert.Equal (new byte[] { 0x3E, 0x05 }, File.ReadAllBytes (Path.Combine (directory, "out.bin")));
        }
    }
}

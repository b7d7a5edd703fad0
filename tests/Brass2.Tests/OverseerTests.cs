/*
 * Runs the Overseer on short sources written to temporary files, using this test assembly's
 * plug-ins, and checks the labels, reported errors and captured pages that result. Each test gets
 * a fresh instance. Its constructor clears the static labels and collects every AssemblerError
 * into a list. Build loads the plug-ins only when none are loaded, then sets the start file and
 * builds. Save reads the pages back from the keep output's field, so a test must choose that
 * output before calling it.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Brass2.Compiler;
using Brass2.Plugins;
using Xunit;

// Overseer keeps its labels and itself in static fields: one test at a time.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Brass2.Tests
{
    public class OverseerTests
    {
        private readonly Overseer overseer = new Overseer ();
        /// <summary>
        /// Holds every error and warning raised during the test. Build clears it right after it
        /// loads the plug-ins itself, so load-time warnings stay in the list only where a test
        /// loads plug-ins on its own.
        /// </summary>
        private readonly List<Overseer.AssemblerErrorEventArgs> errors = new List<Overseer.AssemblerErrorEventArgs> ();

        public OverseerTests ()
        {
            // Labels outlive the instance, so without this a label from an earlier test would
            // still exist, and defining it again would add an 'already exists' error.
            Overseer.ClearAllLabels ();
            overseer.AssemblerError += (sender, e) => errors.Add (e);
        }

        private void Build (string source)
        {
            // Plug-ins load at most once here. After RemovePlugin has emptied the list, the next
            // Build loads the test assembly again, which is why the last Build of the plug-in test
            // still knows .dw.
            if (overseer.LoadedPlugins.Length == 0) {
                overseer.AddPlugin (typeof(OverseerTests).Assembly.Location);
                errors.Clear ();
            }
            // GetTempFileName already creates the empty file, and WriteAllText overwrites it with
            // the source.
            var filename = Path.GetTempFileName ();
            File.WriteAllText (filename, source);
            overseer.SetStartFile (filename);
            overseer.BuildAll ();
        }

        private double Label (string name)
        {
            Overseer.Label label;
            // A missing label fails the test with the label's name, rather than yielding a default
            // value.
            Assert.True (overseer.TryGetLabel (name, out label), "no label " + name);
            return label.Value;
        }

        private Dictionary<int, Overseer.BinaryPage> Save ()
        {
            // The file written here is never read. Keep only stores the page dictionary, and
            // dynamic reads its public Pages field, so keep must be the chosen output.
            overseer.Save (Path.GetTempFileName ());
            return ((dynamic)overseer.OutputPlugin).Pages;
        }

        [Fact]
        public void PluginsLoadFromPluginDirectoriesAndUnload ()
        {
            var directory = Directory.CreateTempSubdirectory ().FullName;
            var filename = Path.Combine (directory, "TestPlugins.dll");
            // The DLL is copied under another name into a fresh directory. AddPlugin, given only
            // that file name, must find it through the plug-in directory, as the Location check
            // shows.
            File.Copy (typeof(OverseerTests).Assembly.Location, filename);
            overseer.AddPluginDirectory (directory);

            Assert.Equal (filename, overseer.AddPlugin ("TestPlugins.dll").Location);
            // Word and SecondWord both answer to word, so loading the file raises this warning.
            Assert.Contains (errors, e => e.Type == Overseer.ErrorType.Warning && e.Message == "Directive plugin .word overridden.");
            Build (".dw 1\nafter");
            // .dw reaches Word through its alias, and Word moves $ on by four, so after is 4.
            Assert.Equal (4, Label ("after"));

            overseer.RemovePlugin (filename);
            // Removing by the copied file's path leaves no plug-in of any kind loaded.
            Assert.Empty (overseer.GetPlugins<Plugin> ());
            Assert.Empty (overseer.LoadedPlugins);
            Build (".dw 1");
            overseer.SetOutputFromIdentifier ("keep");
            // .dw 1 is written as 01 00 then 00 01; the expected bytes are each one higher, as
            // Increment's TransformByte makes them, hence 2, 1, 1, 2.
            Assert.Equal (new byte[] { 2, 1, 1, 2 }, Save () [0].Data.Take (4));
        }

        [Fact]
        public void OutputIsChosenByIdentifierInAnyCase ()
        {
            Build ("$ = 1\n.word 0");
            Assert.Equal ("keep", overseer.SetOutputFromIdentifier ("KEEP").Identifier);
            // $ = 1 puts the only written bytes at addresses 1 to 4, so the page's lowest written
            // address is 1.
            Assert.Equal (1, Save () [0].LowestAddress);
            // Assert.Throws passes only for an exception of exactly type Exception, not a
            // subclass, so this pins the type an unknown identifier gives.
            Assert.Throws<Exception> (() => overseer.SetOutputFromIdentifier ("nothing"));
        }

        [Fact]
        public void LabelsAreDefinedAndSet ()
        {
            // With $ = 5, first: and the bare second both take 5. Then :first = 3 sets what :first
            // reads, so page is 3, and value is 5 + 5 * 2 = 15. The repeated first: is the single
            // error. The inner set inside module m is found as minner, while the outer inner keeps
            // 2.
            Build ("$ = 5\nfirst:\nsecond\n:first = 3\npage = :first\nvalue = first + second * 2\nfirst:\n" +
                "inner = 2\n.module m\ninner = 1\n.endmodule");
            Assert.Equal (5, Label ("first"));
            Assert.Equal (5, Label ("second"));
            Assert.Equal (3, Label ("page"));
            Assert.Equal (15, Label ("value"));
            Assert.Single (errors);
            Assert.Equal ("Label 'first' already exists", errors [0].Message);
            Assert.Equal (2, Label ("inner"));
            Assert.Equal (1, Label ("minner"));
        }

        [Fact]
        public void ExpressionsAreEvaluated ()
        {
            overseer.RegisterUserFunction (new Twice ());
            // a adds 255 twice (hex), 5 twice (binary), 15 twice (octal) and 10 (decimal) for 560.
            // b is 2 + 3 * 3 = 11, doubled to 22, then incremented to 23. c puts the first
            // character in the high byte, giving 0x4142. sum skips the comma group, so d is 3 + 8
            // = 11.
            Build ("a = $FF + 0FFh + %101 + 101b + @17 + 17o + 10d\nb = 2 + 3 * (4 - 1)\nb *= 2\n++b\n" +
                "c = \"AB\"\nd = sum(3, 4 * 2)\ne = twice(5)");
            Assert.Empty (errors);
            Assert.Equal (560, Label ("a"));
            Assert.Equal (23, Label ("b"));
            Assert.Equal (0x4142, Label ("c"));
            Assert.Equal (11, Label ("d"));
            Assert.Equal (10, Label ("e"));
            // A second function with the identifier twice is refused with an exception.
            Assert.Throws<Exception> (() => overseer.RegisterUserFunction (new Twice ()));
        }

        [Fact]
        public void DataIsWrittenAtTheInstructionPointer ()
        {
            double afterFirstPass = double.NaN;
            // The handler reads the label as the first pass ends, showing $ was advanced there
            // although nothing was written yet.
            overseer.EndFirstPass += (sender, e) => afterFirstPass = Label ("after");
            Build ("$ = 16\n.word $1234\nafter");
            overseer.SetOutputFromIdentifier ("keep");

            Assert.Equal (20, afterFirstPass);
            Assert.Equal (20, Label ("after"));
            var page = Save () [0];
            // $1234 goes out as 34 12 then 12 34 from address 16, each byte one higher.
            Assert.Equal (new byte[] { 0x35, 0x13, 0x13, 0x35 }, page.Data.Skip (16).Take (4));
            Assert.Equal (16, page.LowestAddress);
            Assert.Equal (19, page.HighestAddress);
        }

        [Fact]
        public void SwitchedOffPartIsSkippedUntilItsReactivator ()
        {
            // .if 0 switches off every line up to .endif, so x = 2 and the .word there have no
            // effect, and y is 1 + 1.
            Build ("x = 1\n.if 0\nx = 2\n.word 0\n.endif\ny = x + 1");
            Assert.Equal (1, Label ("x"));
            Assert.Equal (2, Label ("y"));
        }

        [Fact]
        public void PartIsRepeatedFromABookmark ()
        {
            // .endr moves Count from 3 to 2, 1 and 0, jumping back to the bookmark twice, so n +=
            // 1 runs three times.
            Build ("n = 0\n.rept 3\nn += 1\n.endr");
            Assert.Equal (3, Label ("n"));
        }

        [Fact]
        public void RecordedCommandsAreBuiltAgain ()
        {
            double afterFirstPass = double.NaN;
            overseer.EndFirstPass += (sender, e) => afterFirstPass = Label ("after");
            // n ends at 32: 1 from the recorded line, 1 more when .replay builds it alongside, 10,
            // then 10 in each of the two passes of the .external build. after is 24 because the
            // main .word and the external build's .word each move $ on by four from 16.
            Build ("n = 0\n.record\nn += 1\n.replay\n$ = 16\n.record\nn += 10\n.word $\n.external\nafter");
            overseer.SetOutputFromIdentifier ("keep");

            Assert.Empty (errors);
            Assert.Equal (32, Label ("n"));
            Assert.Equal (24, afterFirstPass);
            Assert.Equal (24, Label ("after"));
            // The first .word stores 16 (0x10) at address 16 and the external one stores 20 (0x14)
            // at 20, each byte plus one, giving 0x11 and 0x15.
            Assert.Equal (new byte[] { 0x11, 1, 1, 0x11, 0x15, 1, 1, 0x15 }, Save () [0].Data.Skip (16).Take (8));
        }

        [Fact]
        public void PassEventsComeInOrder ()
        {
            var seen = new List<string> ();
            // One handler serves both begin events, so the pass number and output flag tell the
            // first pass from the second.
            EventHandler handler = (sender, e) => seen.Add (overseer.PassNumber + " " + overseer.IsWritingOutput);
            overseer.BeginFirstPass += handler;
            overseer.EndFirstPass += (sender, e) => seen.Add ("end");
            overseer.BeginSecondPass += handler;
            overseer.EndSecondPass += (sender, e) => seen.Add ("end " + overseer.PassNumber + " " + overseer.IsWritingOutput);
            Build ("x = 1");
            // Pass 1 writes no output and pass 2 does, and each pass ends before the next one
            // begins.
            Assert.Equal (new[] { "1 False", "end", "2 True", "end 2 True" }, seen);
        }
    }
}

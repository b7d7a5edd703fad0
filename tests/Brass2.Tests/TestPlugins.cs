/*
 * Supplies directives, functions, a byte transformer and an output for the Overseer tests. Most
 * directives derive from TestDirective, which runs one Execute in both passes: the first pass
 * returns the expression array, and the second casts it back, so their side effects happen twice.
 * Rept and EndR share a bookmark and a count through static fields. Word flips the Overseer's
 * endianness around its second write. Keep holds on to the page dictionary so the tests can
 * inspect it instead of a stream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Brass2.Compiler;
using Brass2.Plugins;

// The tests' own plug-ins, loaded by AddPlugin from this assembly's DLL file.
namespace Brass2.Tests
{
    public abstract class TestDirective : Directive
    {
        protected readonly Overseer overseer;

        public TestDirective (Assembly assembly, Overseer overseer)
        {
            this.overseer = overseer;
        }

        /// <summary>
        /// The name comes from the class name, so EndIf answers to endif and EndModule to
        /// endmodule.
        /// </summary>
        public override string Identifier { get { return GetType ().Name.ToLowerInvariant (); } }

        public override object ExecuteFirstPass (Overseer.ExpressionGroup[] expressions)
        {
            return Execute (expressions);
        }

        public override void ExecuteSecondPass (object data)
        {
            // The cast holds only because every Execute returns the expressions it was given.
            Execute ((Overseer.ExpressionGroup[])data);
        }

        protected abstract object Execute (Overseer.ExpressionGroup[] expressions);
    }

    /// <summary>
    /// .word value: moves $ on by four in pass 1; writes the value little then big endian in pass 2.
    /// </summary>
    public class Word : Directive
    {
        private readonly Overseer overseer;

        public Word (Assembly assembly, Overseer overseer)
        {
            this.overseer = overseer;
        }

        public override string Identifier { get { return "word"; } }
        public override string[] Aliases { get { return new string[] { "dw" }; } }

        public override object ExecuteFirstPass (Overseer.ExpressionGroup[] expressions)
        {
            // $ moves on by four, two bytes in each order, whatever the value. The group is handed
            // on so that its value is read only in the second pass.
            overseer.AdvanceInstructionPointer (4);
            return expressions [1];
        }

        public override void ExecuteSecondPass (object data)
        {
            var value = ((Overseer.ExpressionGroup)data).ValueLong;
            overseer.WriteData (overseer.GetBytesForValue (value, 2));
            // Endian is Overseer state seen by every later write, so it goes back to Little at
            // once. The value 1 thus becomes 01 00 00 01.
            overseer.Endian = Assembler.Endianness.Big;
            overseer.WriteData (overseer.GetBytesForValue (value, 2));
            overseer.Endian = Assembler.Endianness.Little;
        }
    }

    /// <summary>
    /// A second directive of the name "word", for the "overridden" warning.
    /// </summary>
    public class SecondWord : Word
    {
        public SecondWord (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }
    }

    public class If : TestDirective
    {
        public If (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            // A false condition switches off the following lines until an EndIf directive. A true
            // one leaves them on, and EndIf's SwitchOn still runs.
            if (!expressions [1].ValueBool)
                overseer.SwitchOff (new Type[] { typeof(EndIf) });
            return expressions;
        }
    }

    public class EndIf : TestDirective
    {
        public EndIf (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            overseer.SwitchOn ();
            return expressions;
        }
    }

    public class Rept : TestDirective
    {
        /// <summary>
        /// Shared with EndR, so a nested .rept overwrites both, and only one repeat can be open at
        /// a time.
        /// </summary>
        internal static int Bookmark, Count;

        public Rept (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            // The bookmark is taken after this line, so a recall resumes with the body and does
            // not run .rept again, which would reset Count.
            Bookmark = overseer.StoreBookmarkAfter ();
            Count = (int)expressions [1].ValueLong;
            return expressions;
        }
    }

    public class EndR : TestDirective
    {
        public EndR (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            // .rept 3 jumps back at 2 and 1 and falls through at 0, three runs in all. A count of
            // 0 or less still runs the body once.
            if (--Rept.Count > 0)
                overseer.RecallBookmark (Rept.Bookmark);
            return expressions;
        }
    }

    public class Record : TestDirective
    {
        public Record (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            overseer.StartRecording ();
            return expressions;
        }
    }

    /// <summary>
    /// .replay: builds what was recorded since .record alongside the main file;
    /// .external builds it externally, in two passes of its own.
    /// </summary>
    public class Replay : TestDirective
    {
        public Replay (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        public override string[] Aliases { get { return new string[] { "external" }; } }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            // Runs only on the main file; while the segment itself is being built, this does
            // nothing, so a build starts no further build.
            if (overseer.IsWorkingOnMainFile) {
                var segment = new Overseer.SourceSegment (overseer, overseer.StopRecording ());
                // Chooses by the directive's own token, which is the name or the alias it was
                // called by.
                if (expressions [0].Tokens [0].StringValue == ".external")
                    overseer.BuildExternally (segment);
                else
                    overseer.BuildAlongside (segment);
            }
            return expressions;
        }
    }

    public class Module : TestDirective
    {
        public Module (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            // Module state is static on Overseer. In the tests, inner set after .module m is then
            // found as minner.
            Overseer.EnterModule (expressions [1].ValueEscapedString);
            return expressions;
        }
    }

    public class EndModule : TestDirective
    {
        public EndModule (Assembly assembly, Overseer overseer) : base (assembly, overseer)
        {
        }

        protected override object Execute (Overseer.ExpressionGroup[] expressions)
        {
            Overseer.ExitModule ();
            return expressions;
        }
    }

    /// <summary>
    /// sum(a, b, ...): the sum of its arguments.
    /// </summary>
    public class Sum : Function
    {
        public Sum (Assembly assembly, Overseer overseer)
        {
        }

        public override string Identifier { get { return "sum"; } }

        public override double Execute (Overseer.ExpressionGroup[] arguments)
        {
            double sum = 0;
            // Comma groups between arguments are skipped. With no arguments the sum is 0, and
            // sum(3, 4 * 2) gives 11.
            foreach (var argument in arguments)
                if (!argument.IsComma)
                    sum += argument.ValueDouble;
            return sum;
        }
    }

    /// <summary>
    /// twice(a): given to RegisterUserFunction, not loaded as a plug-in.
    /// </summary>
    public class Twice : Function
    {
        public override string Identifier { get { return "twice"; } }

        public override double Execute (Overseer.ExpressionGroup[] arguments)
        {
            // Only the first group is used; any further arguments are ignored.
            return arguments [0].ValueDouble * 2;
        }
    }

    public class Increment : ByteTransformer
    {
        public Increment (Assembly assembly, Overseer overseer)
        {
        }

        public override string Identifier { get { return "increment"; } }

        public override byte[] TransformByte (byte data)
        {
            // The byte cast wraps 255 to 0, since C# arithmetic is unchecked by default. Each
            // input byte gives exactly one output byte.
            return new byte[] { (byte)(data + 1) };
        }
    }

    public class Keep : Output
    {
        public Dictionary<int, Overseer.BinaryPage> Pages;

        public Keep (Assembly assembly, Overseer overseer)
        {
        }

        public override string Identifier { get { return "keep"; } }

        public override void WriteOutput (Stream stream, Dictionary<int, Overseer.BinaryPage> pages)
        {
            // Nothing is written to the stream; the tests read Pages through a dynamic call
            // instead.
            Pages = pages;
        }
    }
}

// Stand-in for the .db directive of the plug-ins that Brass 2 loads: a number is one byte,
// a string one byte a character; pass 1 moves $ on by their count, pass 2 writes them.
using System;
using System.Reflection;
using Brass2.Compiler;
using Brass2.Plugins;

namespace Z80
{
    public class Db : Directive
    {
        private readonly Overseer overseer;

        public Db (Assembly assembly, Overseer overseer)
        {
            this.overseer = overseer;
        }

        public override string Identifier { get { return "db"; } }

        public override object ExecuteFirstPass (Overseer.ExpressionGroup[] expressions)
        {
            var count = 0;
            for (int i = 1; i < expressions.Length; i++) {
                if (expressions [i].IsString)
                    count += expressions [i].ValueEscapedString.Length;
                else if (!expressions [i].IsComma)
                    ++count;
            }
            overseer.AdvanceInstructionPointer (count);
            return expressions;
        }

        public override void ExecuteSecondPass (object data)
        {
            var expressions = (Overseer.ExpressionGroup[])data;
            for (int i = 1; i < expressions.Length; i++) {
                if (expressions [i].IsString) {
                    foreach (var c in expressions [i].ValueEscapedString)
                        overseer.WriteData ((byte)c);
                } else if (!expressions [i].IsComma) {
                    overseer.WriteData ((byte)expressions [i].ValueLong);
                }
            }
        }
    }
}

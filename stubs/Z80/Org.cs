// Stand-in for the .org directive of the plug-ins that Brass 2 loads: sets $ in both passes.
using System;
using System.Reflection;
using Brass2.Compiler;
using Brass2.Plugins;

namespace Z80
{
    public class Org : Directive
    {
        private readonly Overseer overseer;

        public Org (Assembly assembly, Overseer overseer)
        {
            this.overseer = overseer;
        }

        public override string Identifier { get { return "org"; } }

        public override object ExecuteFirstPass (Overseer.ExpressionGroup[] expressions)
        {
            var address = expressions [1].ValueDouble;
            overseer.SetLabel (overseer.CurrentInstructionPointer, address);
            return address;
        }

        public override void ExecuteSecondPass (object data)
        {
            overseer.SetLabel (overseer.CurrentInstructionPointer, (double)data);
        }
    }
}

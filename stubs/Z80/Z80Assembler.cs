// Stand-in for the Z80 assembler plug-in that Brass 2 loads: it knows only
// nop, halt, ret, inc a, ld a,n, ld hl,nn, jp nn, call nn and jr e.
using System;
using System.Collections.Generic;
using System.Reflection;
using Brass2.Compiler;
using Brass2.Plugins;

namespace Z80
{
    public class Z80Assembler : Assembler
    {
        private enum Operand { None, Byte, Word, Relative }

        private class Z80Instruction : Instruction
        {
            public readonly byte Opcode;
            public readonly Operand Operand;

            public Z80Instruction (byte opcode, Operand operand)
            {
                Opcode = opcode;
                Operand = operand;
            }
        }

        private static readonly Dictionary<string, Z80Instruction> instructions = new Dictionary<string, Z80Instruction> {
            { "nop", new Z80Instruction (0x00, Operand.None) },
            { "halt", new Z80Instruction (0x76, Operand.None) },
            { "ret", new Z80Instruction (0xC9, Operand.None) },
            { "inc a", new Z80Instruction (0x3C, Operand.None) },
            { "ld a,n", new Z80Instruction (0x3E, Operand.Byte) },
            { "ld hl,n", new Z80Instruction (0x21, Operand.Word) },
            { "jp n", new Z80Instruction (0xC3, Operand.Word) },
            { "call n", new Z80Instruction (0xCD, Operand.Word) },
            { "jr n", new Z80Instruction (0x18, Operand.Relative) }
        };

        /// <summary>
        /// Only a and hl count as registers in this stub, so any other register name falls through
        /// to operand n and is evaluated as an expression, unlike the Z80 plug-in Brass 2 loads,
        /// which knows the full Z80 register set.
        /// </summary>
        private static readonly string[] registers = { "a", "hl" };

        private readonly Overseer overseer;

        public Z80Assembler (Assembly assembly, Overseer overseer)
        {
            this.overseer = overseer;
        }

        public override string Identifier { get { return "z80"; } }

        public override bool TryMatchSource (ref Overseer.ExpressionGroup[] source, out Instruction instruction, out int[] evaluatedIndices, out int size)
        {
            instruction = null;
            evaluatedIndices = null;
            size = 0;

            if (!source [0].IsConstant)
                return false;

            var signature = source [0].Tokens [0].StringValue.ToLowerInvariant ();
            var indices = new List<int> ();

            for (int i = 1; i < source.Length; i++) {
                if (i % 2 == 0) {
                    if (!source [i].IsComma)
                        return false;
                    signature += ",";
                } else if (source [i].IsConstant && Array.IndexOf (registers, source [i].Tokens [0].StringValue.ToLowerInvariant ()) != -1) {
                    signature += (i == 1 ? " " : "") + source [i].Tokens [0].StringValue.ToLowerInvariant ();
                } else {
                    signature += (i == 1 ? " " : "") + "n";
                    indices.Add (i);
                }
            }

            Z80Instruction match;
            if (!instructions.TryGetValue (signature, out match))
                return false;

            instruction = match;
            evaluatedIndices = indices.ToArray ();
            size = match.Operand == Operand.None ? 1 : match.Operand == Operand.Word ? 3 : 2;
            return true;
        }

        public override byte[] AssembleSource (Instruction instruction, long[] arguments, Overseer.AssemblerCommand command)
        {
            var match = (Z80Instruction)instruction;
            var bytes = new List<byte> { match.Opcode };

            switch (match.Operand) {
                case Operand.Byte:
                    bytes.Add ((byte)arguments [0]);
                    break;
                case Operand.Word:
                    bytes.AddRange (overseer.GetBytesForValue (arguments [0], 2));
                    break;
                case Operand.Relative:
                    bytes.Add ((byte)(arguments [0] - ((long)overseer.CurrentInstructionPointer.Value + 2)));
                    break;
            }
            return bytes.ToArray ();
        }
    }
}

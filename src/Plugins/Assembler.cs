using System;
using Brass2.Compiler;

namespace Brass2.Plugins
{
    /// <summary>
    /// Matching and assembling are split: TryMatchSource gives the size and the groups to evaluate,
    /// and AssembleSource gets those groups' values as arguments, in the order of evaluatedIndices.
    /// </summary>
    public abstract class Assembler : Plugin
    {
        /// <summary>
        /// This is the byte order Overseer.GetBytesForValue follows; the Word test plug-in switches
        /// it to Big and back to write both orders.
        /// </summary>
        public enum Endianness { Little, Big }

        /// <summary>
        /// An instruction that the assembler matched; an assembler fills or derives from it.
        /// </summary>
        public class Instruction
        {
        }

        /// <summary>
        /// Attempts to match the expression groups of a line to an instruction.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="instruction"></param>
        /// <param name="evaluatedIndices">The indices of the groups to evaluate for AssembleSource</param>
        /// <param name="size">The number of bytes the instruction takes</param>
        /// <returns></returns>
        /// 
        public abstract bool TryMatchSource (ref Overseer.ExpressionGroup[] source, out Instruction instruction, out int[] evaluatedIndices, out int size);

        /// <summary>
        /// Returns the bytes of a matched instruction, given the values of its evaluated groups.
        /// </summary>
        /// <param name="instruction"></param>
        /// <param name="arguments"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        /// 
        public abstract byte[] AssembleSource (Instruction instruction, long[] arguments, Overseer.AssemblerCommand command);
    }
}

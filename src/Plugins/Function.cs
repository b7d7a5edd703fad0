using System;
using Brass2.Compiler;

namespace Brass2.Plugins
{
    /// <summary>
    /// The arguments arrive as expression groups with the commas among them: Sum skips IsComma
    /// groups, and Twice reads index 0.
    /// </summary>
    public abstract class Function : Plugin
    {
        /// <summary>
        /// Returns the value of the function for the specified arguments.
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        /// 
        public abstract double Execute (Overseer.ExpressionGroup[] arguments);

        /// <summary>
        /// Gets whether a call of the function counts as an assignment on a line of its own.
        /// </summary>
        public virtual bool SatisfiesAssignmentRequirement { get { return false; } }
    }
}

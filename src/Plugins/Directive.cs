using System;
using Brass2.Compiler;

namespace Brass2.Plugins
{
    /// <summary>
    /// What ExecuteFirstPass returns is all that the second pass gets. The test directives return
    /// the groups, so pass 2 can evaluate them again once every label is known.
    /// </summary>
    public abstract class Directive : Plugin
    {
        /// <summary>
        /// Gets the other names of the directive, or null where there are none.
        /// </summary>
        public virtual string[] Aliases { get { return null; } }

        /// <summary>
        /// Runs the directive in the first pass; what it returns is handed to the second pass.
        /// </summary>
        /// <param name="expressions"></param>
        /// <returns></returns>
        /// 
        public abstract object ExecuteFirstPass (Overseer.ExpressionGroup[] expressions);

        /// <summary>
        /// Runs the directive in the second pass with what the first pass returned.
        /// </summary>
        /// <param name="data"></param>
        /// 
        public abstract void ExecuteSecondPass (object data);
    }
}

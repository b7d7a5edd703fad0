using System;
using System.IO;
using System.Collections.Generic;
using Brass2.Compiler;

namespace Brass2.Plugins
{
    /// <summary>
    /// Pages are keyed by page number. The Keep test plug-in only stores the dictionary and writes
    /// nothing to the stream.
    /// </summary>
    public abstract class Output : Plugin
    {
        /// <summary>
        /// Writes the assembled pages to the stream.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="pages"></param>
        /// 
        public abstract void WriteOutput (Stream stream, Dictionary<int, Overseer.BinaryPage> pages);
    }
}

// Stand-in for the raw binary output plug-in that Brass 2 loads: each page's bytes
// from its lowest to its highest address written, pages in ascending order.
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Brass2.Compiler;
using Brass2.Plugins;

namespace Z80
{
    public class RawOutput : Output
    {
        public RawOutput (Assembly assembly, Overseer overseer)
        {
        }

        public override string Identifier { get { return "raw"; } }

        public override void WriteOutput (Stream stream, Dictionary<int, Overseer.BinaryPage> pages)
        {
            foreach (var page in pages.Values.OrderBy (p => p.Page)) {
                if (page.HighestAddress != -1)
                    stream.Write (page.Data, page.LowestAddress, page.HighestAddress - page.LowestAddress + 1);
            }
        }
    }
}

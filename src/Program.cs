/*
 * Parses the command line and drives an Overseer through a build: it adds plug-ins, selects the
 * assembler and output format by identifier, sets the start file, builds, and saves only when no
 * errors were counted.
 */
using System;
using Brass2.Compiler;

namespace Brass2
{
    public static class Program
    {
        /// <summary>
        /// Assembles a source file into a binary: Brass2 source output assembler output-format plugin-file...
        /// </summary>
        /// <param name="args"></param>
        /// <returns>0 where the build raised no error, else 1</returns>
        /// 
        public static int Main (string[] args)
        {
            // Four fixed arguments plus at least one plug-in file are required, so fewer than five
            // is rejected.
            if (args.Length < 5) {
                Console.Error.WriteLine ("Brass2 <source> <output> <assembler> <output format> <plug-in file>...");
                return 1;
            }

            var errors = 0;
            var overseer = new Overseer ();
            // Every report is printed, but only Error-type reports are counted and block saving.
            overseer.AssemblerError += (sender, e) => {
                Console.Error.WriteLine (e.ToString ());
                if (e.Type == Overseer.ErrorType.Error)
                    ++errors;
            };

            try {
                for (int i = 4; i < args.Length; i++)
                    overseer.AddPlugin (args [i]);
                overseer.SetAssemblerFromIdentifier (args [2]);
                overseer.SetOutputFromIdentifier (args [3]);
                overseer.SetStartFile (args [0]);
                overseer.BuildAll ();
                if (errors != 0)
                    return 1;
                overseer.Save (args [1]);
            } catch (Exception ex) {
                Console.Error.WriteLine (ex.Message);
                return 1;
            }
            return 0;
        }
    }
}

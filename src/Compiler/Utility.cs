using System;
using System.IO;
using System.Reflection;

namespace Brass2.Compiler
{
    public static class Utility
    {
        /// <summary>
        /// Brings a path written with '\' or '/' to this platform's directory separator.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        /// 
        public static string FixFilename (string filename)
        {
            return filename.Replace ('\\', Path.DirectorySeparatorChar).Replace ('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Creates the named type of the assembly with the specified constructor arguments.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assembly"></param>
        /// <param name="typeName"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        /// 
        public static T LoadPluginFromAssembly<T> (Assembly assembly, string typeName, object[] arguments)
        {
            return (T)Activator.CreateInstance (assembly.GetType (typeName, true), arguments);
        }

        public static bool DoubleIsInteger (double value)
        {
            return Math.Floor (value) == value;
        }
    }
}

using System;

namespace Brass2.Plugins
{
    /// <summary>
    /// The base of every plugin. A concrete plugin has a public constructor (Assembly, Overseer).
    /// </summary>
    public abstract class Plugin
    {
        /// <summary>
        /// Gets the name by which the plugin is chosen or called.
        /// </summary>
        public abstract string Identifier { get; }
    }
}

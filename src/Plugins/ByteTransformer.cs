using System;

namespace Brass2.Plugins
{
    /// <summary>
    /// An array is returned, so one byte in may become several out.
    /// </summary>
    public abstract class ByteTransformer : Plugin
    {
        /// <summary>
        /// Returns the bytes to write in place of the specified byte.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        /// 
        public abstract byte[] TransformByte (byte data);
    }
}

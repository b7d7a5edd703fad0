using System;

namespace Brass2.Compiler
{
    public partial class Overseer
    {
        /// <summary>
        /// A page of output, written at the address that $ holds.
        /// </summary>
        public class BinaryPage
        {
            private readonly int page;
            private readonly byte[] data;
            private int lowestAddress = -1;
            private int highestAddress = -1;

            public BinaryPage (int page, int size)
            {
                this.page = page;
                data = new byte[size];
            }

            public int Page { get { return page; } }
            public byte[] Data { get { return data; } }
            /// <summary>
            /// Gets the lowest address written, or -1 where nothing was.
            /// </summary>
            public int LowestAddress { get { return lowestAddress; } }
            /// <summary>
            /// Gets the highest address written, or -1 where nothing was.
            /// </summary>
            public int HighestAddress { get { return highestAddress; } }

            /// <summary>
            /// Writes the byte at $ and moves $ on by one.
            /// </summary>
            /// <param name="datum"></param>
            /// 
            public void Write (byte datum)
            {
                var address = (int)currentInstructionPointer.Value;
                data [address] = datum;
                if (lowestAddress == -1 || address < lowestAddress)
                    lowestAddress = address;
                if (address > highestAddress)
                    highestAddress = address;
                currentInstructionPointer.Value += 1;
            }
        }
    }
}

using System;

namespace LaddieCon
{
    /// <summary>
    /// Request and return buffers shared by every link.
    /// </summary>
    abstract class LaddieIoBase
    {
        public byte[] Req { get; protected set; }
        public byte[] Resp { get; protected set; }
        public uint RespLen { get; set; }

        /// <summary>
        /// Print the prefix and the first length bytes of buffer in hex on one line.
        /// </summary>
        public void DumpBuffer(string prefix, byte[] buffer, uint length)
        {
            Console.WriteLine("{0}: {1}", prefix, BitConverter.ToString(buffer, 0, (int) length).Replace('-', ' '));
        }

        public abstract int Read(byte[] buffer, int offset, int count);
    }
}

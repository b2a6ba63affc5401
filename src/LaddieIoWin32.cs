/*
 * Serves the drive over a serial port through kernel32 calls. The constructor sizes the shared
 * buffers from ClassMain.Config. OpenComm opens the port by name and sets its line format, and it
 * must run first because every later call uses the handle it stores. Read supplies request bytes
 * to the caller, WriteResponse sends the first RespLen bytes of Resp, and CloseComm releases the
 * handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LaddieCon
{
    /// <summary>
    /// The serial link through the native Win32 serial API.
    /// </summary>
    class LaddieIoWin32 : LaddieIoBase, ILaddieIo
    {
        /// <summary>
        /// Mirrors the Win32 DCB layout field for field, with all the bitfield flags packed into
        /// Flags, so the field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Dcb
        {
            public uint DCBlength, BaudRate, Flags;
            public ushort wReserved, XonLim, XoffLim;
            public byte ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
            public ushort wReserved1;
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileA", CharSet = CharSet.Ansi)]
        static extern IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll")]
        static extern bool GetCommState(IntPtr handle, ref Dcb dcb);
        [DllImport("kernel32.dll")]
        static extern bool SetCommState(IntPtr handle, ref Dcb dcb);
        [DllImport("kernel32.dll")]
        static extern bool ReadFile(IntPtr handle, ref byte buffer, uint count, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll")]
        static extern bool WriteFile(IntPtr handle, byte[] buffer, uint count, out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        IntPtr _handle;
        public string ComPort = ClassMain.Config.ComPort;

        public LaddieIoWin32()
        {
            // The five extra request bytes hold the two sync bytes, the type, the length and the
            // checksum; the three extra return bytes hold the type, the length and the checksum.
            Req = new byte[ClassMain.Config.ReqSz + 5];
            Resp = new byte[ClassMain.Config.RespSz + 3];
        }

        /// <summary>
        /// Open the serial port: 8 data bits, no parity, one stop bit.
        /// </summary>
        public int OpenComm()
        {
            Console.WriteLine("Opening {0}", ComPort);
            // GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING
            _handle = CreateFile(@"\\.\" + ComPort, 0xC0000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // A value of -1 is INVALID_HANDLE_VALUE, which CreateFile returns on failure.
            if (_handle == new IntPtr(-1))
                throw new IOException("Cannot open " + ComPort);
            // DCBlength must be set before GetCommState fills in the rest, so any setting not
            // touched below keeps the port's current value.
            Dcb dcb = new Dcb { DCBlength = (uint) Marshal.SizeOf<Dcb>() };
            GetCommState(_handle, ref dcb);
            dcb.BaudRate = (uint) ClassMain.Config.BaudRate;
            dcb.Flags |= 1; // fBinary
            dcb.ByteSize = 8;
            dcb.Parity = 0;
            // In the DCB, 0 for Parity means no parity and 0 for StopBits means one stop bit.
            dcb.StopBits = 0;
            SetCommState(_handle, ref dcb);
            return 0;
        }

        /// <summary>
        /// Close the serial port.
        /// </summary>
        public int CloseComm()
        {
            CloseHandle(_handle);
            return 0;
        }

        /// <summary>
        /// Write the return block to the serial port.
        /// </summary>
        public void WriteResponse()
        {
            DumpBuffer("O", Resp, RespLen);
            WriteFile(_handle, Resp, RespLen, out _, IntPtr.Zero);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Passing buffer[offset] by reference hands Win32 the address of that element, so the
            // bytes land at offset. The count read is returned, and a count of 0 makes
            // Tpdd.ReadFull end the session.
            ReadFile(_handle, ref buffer[offset], (uint) count, out uint read, IntPtr.Zero);
            return (int) read;
        }
    }
}

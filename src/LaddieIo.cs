/*
 * Serial transport that opens the configured port with 8 data bits, no parity, one stop bit and no
 * handshaking. It reads with no timeout and writes the inherited Resp buffer. Its settings and
 * buffer sizes come from ClassMain.Config, so Config must exist before an instance is created.
 */
using System;
using System.IO.Ports;

namespace LaddieCon
{
    class LaddieIo : LaddieIoBase, ILaddieIo
    {
        SerialPort _conn;
        /// <summary>
        /// Copied when the object is built, so later changes to Config.ComPort do not affect an
        /// existing instance.
        /// </summary>
        public string ComPort = ClassMain.Config.ComPort;

        public LaddieIo ()
        {
            // Sized from the request and response limits plus fixed margins; with the defaults of
            // 130 and 128 they hold 135 and 131 bytes.
            Req = new byte[ClassMain.Config.ReqSz + 5];
            Resp = new byte[ClassMain.Config.RespSz + 3];
        }
        
        /// <summary>
        /// Open the Serial port.
        /// </summary>
        public int OpenComm()
        {
            Console.WriteLine("Opening {0}", ComPort);
            _conn = new SerialPort(ComPort, 
                ClassMain.Config.BaudRate,
                Parity.None,
                8,
                StopBits.One
                ) {
                    Handshake = Handshake.None,
                    DtrEnable = true,
                    RtsEnable = true,
            };
            _conn.Open();
            // With an infinite timeout, Read blocks until at least one byte arrives.
            _conn.ReadTimeout = SerialPort.InfiniteTimeout;
            return 0;
        }

        /// <summary>
        /// Close the serial port.
        /// </summary>
        public int CloseComm()
        {
            _conn.Close();
            return 0;
        }

        /// <summary>
        /// Write buffer to le Serial port.
        /// </summary>
        public void WriteResponse()
        {
            DumpBuffer("O", Resp, RespLen);
            // Only the first RespLen bytes of Resp are sent, after being dumped under the 'O'
            // label.
            _conn.Write(Resp, 0, (int) RespLen);
        }
        
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns the number of bytes actually read, which may be fewer than count.
            return _conn.Read(buffer, offset, count);
        }

    }
}

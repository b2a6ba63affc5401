using System;
using System.Net.Sockets;

namespace LaddieCon
{
    /// <summary>
    /// The link over TCP: serves one client.
    /// </summary>
    class LaddieTcpSvc : LaddieIoBase, ILaddieIo
    {
        readonly TcpListener _listener;
        NetworkStream _stream;

        public LaddieTcpSvc(Config config)
        {
            _listener = new TcpListener(config.IPAddress, config.TcpPort);
            Req = new byte[config.ReqSz + 5];
            Resp = new byte[config.RespSz + 3];
        }

        /// <summary>
        /// Listen on the configured address and port and accept one client.
        /// </summary>
        public int OpenComm()
        {
            _listener.Start();
            Console.WriteLine("Listening on {0}", _listener.LocalEndpoint);
            _stream = _listener.AcceptTcpClient().GetStream();
            return 0;
        }

        /// <summary>
        /// Close the client and the listener.
        /// </summary>
        public int CloseComm()
        {
            _stream.Close();
            _listener.Stop();
            return 0;
        }

        /// <summary>
        /// Write the return block to the client.
        /// </summary>
        public void WriteResponse()
        {
            DumpBuffer("O", Resp, RespLen);
            _stream.Write(Resp, 0, (int) RespLen);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }
    }
}

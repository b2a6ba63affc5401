/*
 * Holds the settings that Main fills from the command line, with defaults for absent options;
 * TcpPort starts at 0 and IPAddress at null.
 */
using System.Net;

namespace LaddieCon
{
    public class Config
    {
        public string ComPort = "COM1";
        public uint ExtOfs = 6;
        public uint ExtLen = 2;
        public bool Win32Mode = false;
        public CommMode CommMode = CommMode.SerialMode;
        public IPAddress IPAddress;
        public int TcpPort;
        public int BaudRate = 19200;
        public int RespSz = 128;
        public int ReqSz = 130;
    }
}

namespace LaddieCon
{
    /// <summary>
    /// The link that the drive talks through.
    /// </summary>
    interface ILaddieIo
    {
        byte[] Req { get; }
        byte[] Resp { get; }
        uint RespLen { get; set; }
        int OpenComm();
        int CloseComm();
        void WriteResponse();
        int Read(byte[] buffer, int offset, int count);
        void DumpBuffer(string prefix, byte[] buffer, uint length);
    }
}

namespace LaddieCon
{
    /// <summary>
    /// The kind of link the drive is served on.
    /// </summary>
    public enum CommMode
    {
        SerialMode,
        TcpMode
    }
}

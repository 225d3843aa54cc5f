namespace RDPFileLib
{
    /// <summary>
    /// The base of the terminal server's COM classes; RDPFile calls nothing of it.
    /// </summary>
    public class TerminalNative
    {
    }
}

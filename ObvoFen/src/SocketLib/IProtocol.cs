namespace ObvoFen.SocketLib {
    /// <summary>
    /// Result of checking a buffer: Incomplete means wait for more bytes before parsing.
    /// </summary>
    public enum enErrCode {
        /// <summary>
        /// syntactically valid message
        /// </summary>
        Ok,

        /// <summary>
        /// Waiting for more data for current message
        /// </summary>
        Incomplete,

        /// <summary>
        /// Invalid message
        /// </summary>
        Invalid
    }

    public interface IProtocol {

        string ParseError { get; }

        /// <summary>
        /// Only the first length bytes of buffer are examined.
        /// </summary>
        enErrCode Validate(byte[] buffer, int length);

        bool Parse(byte[] buffer, int length, out GenericMessage msg);

        byte[] ComposeMessage(GenericMessage msg);
    }
}

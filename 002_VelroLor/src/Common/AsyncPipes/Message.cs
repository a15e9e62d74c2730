namespace Common.AsyncPipes
{
    /// <summary>
    /// Signature for handlers that receive pipe messages; the payload comes in MessageEventArgs.
    /// </summary>
    public delegate void MessageEventHandler(object sender, MessageEventArgs args);

    public class MessageEventArgs : System.EventArgs
    {
        public MessageEventArgs(byte[] message)
        {
            Message = message;
        }

        /// <summary>
        /// The bytes of one message, as the other end of the pipe wrote them.
        /// </summary>
        public byte[] Message { get; }
    }
}

namespace Common.AsyncPipes
{
    /// <summary>
    /// Signature for handlers that receive pipe messages; the payload comes in MessageEventArgs.
    /// </summary>
    public delegate void MessageEventHandler(object sender, MessageEventArgs args);
}

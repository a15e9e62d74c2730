using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace Common.AsyncPipes
{
    /// <summary>
    /// Connects to a named pipe on this machine and reads it on its own thread. Each message that
    /// the other end writes raises MessageReceived with its bytes, and the end of the pipe raises
    /// OnDisconnect. A message-type pipe is read in message mode, a message a read; every message
    /// fits the buffer. Elsewhere, as on Linux where pipes are byte streams, a read takes what has
    /// arrived, so messages written back to back can come as one.
    /// </summary>
    public class NamedPipeStreamClient
    {
        const int BufferSize = 64 * 1024;

        readonly string _pipeName;
        readonly PipeDirection _direction;

        public event MessageEventHandler MessageReceived;
        public event EventHandler OnDisconnect;

        public NamedPipeStreamClient(string pipeName, PipeDirection direction)
        {
            _pipeName = pipeName;
            _direction = direction;
        }

        /// <summary>
        /// Starts the reading thread, which waits until the pipe exists and connects.
        /// </summary>
        public void Start()
        {
            new Thread(Read) { IsBackground = true, Name = _pipeName }.Start();
        }

        void Read()
        {
            try
            {
                // On Windows a read-only client needs write-attributes access to set its read mode.
                using (var pipe = _direction == PipeDirection.In && Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? new NamedPipeClientStream(".", _pipeName, PipeAccessRights.ReadData | PipeAccessRights.WriteAttributes,
                        PipeOptions.None, TokenImpersonationLevel.None, HandleInheritability.None)
                    : new NamedPipeClientStream(".", _pipeName, _direction))
                {
                    pipe.Connect();
                    if (pipe.TransmissionMode == PipeTransmissionMode.Message)
                        pipe.ReadMode = PipeTransmissionMode.Message;
                    var buffer = new byte[BufferSize];
                    int read;
                    while ((read = pipe.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        var message = new byte[read];
                        Buffer.BlockCopy(buffer, 0, message, 0, read);
                        MessageReceived?.Invoke(this, new MessageEventArgs(message));
                    }
                }
            }
            catch (IOException)
            {
                // A broken pipe ends the reading as its end does.
            }

            OnDisconnect?.Invoke(this, EventArgs.Empty);
        }
    }
}

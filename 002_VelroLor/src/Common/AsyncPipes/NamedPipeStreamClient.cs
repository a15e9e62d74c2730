using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Common.AsyncPipes
{
    /// <summary>
    /// Connects to a named pipe on this machine and reads it on its own thread. Each message that
    /// the other end writes raises MessageReceived with its bytes, and the end of the pipe raises
    /// OnDisconnect. Message-mode pipes are not supported everywhere this runs, so it reads in
    /// byte mode, a message a read; every message fits the buffer.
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
                using (var pipe = new NamedPipeClientStream(".", _pipeName, _direction))
                {
                    pipe.Connect();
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

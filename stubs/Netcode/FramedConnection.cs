// Stand-in part of Netcode (Unity.Netcode): one TCP connection on 127.0.0.1 carrying length-framed messages
// (4-byte length, 1-byte kind, body), read on its own thread.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    internal sealed class FramedConnection
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object writeLock = new object();

        internal FramedConnection(TcpClient client, Action<byte, byte[]> received, Action closed)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            new Thread(() => ReadLoop(received, closed)) { IsBackground = true, Name = "Netcode stand-in reader" }.Start();
        }

        internal void Send(byte kind, byte[] body)
        {
            var frame = new byte[5 + body.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), 1 + body.Length);
            frame[4] = kind;
            body.CopyTo(frame, 5);
            lock (writeLock)
            {
                try
                {
                    stream.Write(frame, 0, frame.Length);
                }
                catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
                {
                    // The reader reports the closed connection.
                }
            }
        }

        internal void Close()
        {
            client.Close();
        }

        private void ReadLoop(Action<byte, byte[]> received, Action closed)
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header, 0, 4);
                    var frame = new byte[BitConverter.ToInt32(header, 0)];
                    stream.ReadExactly(frame, 0, frame.Length);
                    received(frame[0], frame.AsSpan(1).ToArray());
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is EndOfStreamException)
            {
            }

            closed();
        }
    }
}

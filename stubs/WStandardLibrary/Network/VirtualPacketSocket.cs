// Stand-in for the maker's WStandardLibrary, which can't be had: packets of an identifier and data
// framed on a TCP stream, each as the identifier (a length-prefixed string), the data's length and the data.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WStandardLibrary.Network.Socket.TCP;

namespace WStandardLibrary.Network.VirtualPacket
{
    public class VirtualReceivedPacket
    {
        public string Identifier { get; }
        public byte[] Data { get; }

        public VirtualReceivedPacket(string identifier, byte[] data)
        {
            Identifier = identifier;
            Data = data;
        }
    }

    public class VirtualPacketSocket : IDisposable
    {
        public delegate void OnPacketRecievedDelegate(VirtualReceivedPacket packet, VirtualPacketSocket sender);
        public delegate void OnDisconnectedDelegate(bool locally, string message, VirtualPacketSocket sender);
        public event OnPacketRecievedDelegate OnPacketReceived;
        public event OnDisconnectedDelegate OnDisconnected;

        private readonly NetworkStream stream;
        private readonly BinaryReader reader;
        private int closed;

        public VirtualPacketSocket(SocketBase socket)
        {
            stream = new NetworkStream(socket.Socket, true);
            reader = new BinaryReader(stream, Encoding.UTF8);
        }

        public bool IsConnected
        {
            get { return Volatile.Read(ref closed) == 0; }
        }

        public void Send(byte[] data, string identifier)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8);
            writer.Write(identifier);
            writer.Write(data.Length);
            writer.Write(data);
            try
            {
                lock (stream) stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close(false, e.Message);
            }
        }

        public void BeginReceiving()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string identifier = reader.ReadString();
                        int length = reader.ReadInt32();
                        byte[] data = reader.ReadBytes(length);
                        if (data.Length < length) throw new EndOfStreamException();
                        OnPacketReceived?.Invoke(new VirtualReceivedPacket(identifier, data), this);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Close(false, e.Message);
                }
            }) { IsBackground = true }.Start();
        }

        private void Close(bool locally, string message)
        {
            if (Interlocked.Exchange(ref closed, 1) == 1) return;
            stream.Dispose();
            OnDisconnected?.Invoke(locally, message, this);
        }

        public void Dispose()
        {
            Close(true, "Disconnected.");
        }
    }
}

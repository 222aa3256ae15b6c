// Stand-in for the maker's WStandardLibrary, which can't be had: a TCP socket and a client that
// connects it in the background.
using System;
using System.Net.Sockets;
using System.Threading;

namespace WStandardLibrary.Network.Socket.TCP
{
    public class SocketBase
    {
        public System.Net.Sockets.Socket Socket { get; protected set; }

        protected SocketBase() { }

        public SocketBase(System.Net.Sockets.Socket socket)
        {
            Socket = socket;
        }
    }

    public class SocketClient : SocketBase
    {
        public enum ConnectionAttemptResult { Success, Failure }
        public delegate void ConnectionAttemptResultDelegate(ConnectionAttemptResult result, string message, SocketBase sender);
        public event ConnectionAttemptResultDelegate OnConnectionAttemptResult;

        public void Connect(string hostname, ushort port)
        {
            new Thread(() =>
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(hostname, port);
                }
                catch (Exception e)
                {
                    client.Close();
                    OnConnectionAttemptResult?.Invoke(ConnectionAttemptResult.Failure, e.Message, this);
                    return;
                }
                Socket = client.Client;
                OnConnectionAttemptResult?.Invoke(ConnectionAttemptResult.Success, "Connected.", this);
            }) { IsBackground = true }.Start();
        }
    }
}

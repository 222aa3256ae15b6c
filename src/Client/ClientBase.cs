/*
 * Connects to a chat and tunnelling server over TCP, wraps the socket in a VirtualPacketSocket and
 * turns each incoming tagged packet into a typed event. Connect only starts the attempt. The
 * result arrives in client_OnConnectionAttemptResult, which sets Client, wires the disconnect and
 * packet handlers, raises the success event and only then starts receiving. Outgoing calls send a
 * payload under a fixed string identifier and do nothing while not connected. Text payloads,
 * including names, messages and IP addresses, are encoded as UTF-16 through Encoding.Unicode on
 * both sides.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WStandardLibrary.Network.Socket.TCP;
using WStandardLibrary.Network.VirtualPacket;

namespace Client
{
    public class ClientBase
    {
        #region Delegates
        public delegate void UserLeavesDelegate(string user);
        public delegate void UserJoinsDelegate(string user);
        public delegate void UserChangesName(string user, string newName);
        public delegate void UserMessageDelegate(string user, string message);
        public delegate void DisconnectedDelegate();
        public delegate void ConnectionAttemptSucceedsDelegate();
        public delegate void ConnectionAttemptFailsDelegate();
        public delegate void RemotePacketReceivedDelegate(WStandardLibrary.Network.Socket.UDP.UdpIp4Packet packet);
        public delegate void SourceAddressUpdatedConfirmation(System.Net.IPAddress newAddress);
        public delegate void BroadcastAddressUpdatedConfirmation(System.Net.IPAddress newAddress);
        #endregion

        #region Events
        public event UserMessageDelegate OnUserMessage;
        public event UserJoinsDelegate OnUserJoin;
        public event UserLeavesDelegate OnUserLeave;
        public event UserChangesName OnUserChangesName;
        public event ConnectionAttemptSucceedsDelegate OnConnectionAttemptSucceeds;
        public event ConnectionAttemptFailsDelegate OnConnectionAttemptFails;
        public event DisconnectedDelegate OnDisconnected;
        public event RemotePacketReceivedDelegate OnRemoteUserBroadcastsPacket;
        public event RemotePacketReceivedDelegate OnRemoteUserSendsTargetedPacket;
        public event SourceAddressUpdatedConfirmation OnSourceAddressUpdated;
        public event BroadcastAddressUpdatedConfirmation OnBroadcastAddressUpdated;
        #endregion

        #region Private Members
        /// <summary>
        /// Stays null until a connection attempt succeeds, so every sender checks IsConnected
        /// before touching it.
        /// </summary>
        private VirtualPacketSocket _client;
        #endregion

        #region Public Members
        public VirtualPacketSocket Client
        {
            get { return _client; }
            private set { _client = value; }
        }
        /// <summary>
        /// False before the first successful connection, because Client is still null, and
        /// otherwise whatever the wrapped socket reports.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if(Client == null) return false;
                return Client.IsConnected;
            }
        }
        #endregion

        public ClientBase()
        {
        }

        #region Connection Methods

        /// <summary>
        /// Returns without a result; success or failure is reported only through the
        /// OnConnectionAttemptSucceeds or OnConnectionAttemptFails events.
        /// </summary>
        public void Connect(string hostname, ushort port)
        {
            SocketClient client = new SocketClient();
            client.OnConnectionAttemptResult += new SocketClient.ConnectionAttemptResultDelegate(client_OnConnectionAttemptResult);
            client.Connect(hostname, port);
        }

        void client_OnConnectionAttemptResult(SocketClient.ConnectionAttemptResult result, string message, SocketBase sender)
        {
            if (result == SocketClient.ConnectionAttemptResult.Success)
            {
                // The socket that reported success is the one that is now connected, so it is
                // wrapped instead of the local created in Connect.
                Client = new VirtualPacketSocket(sender);
                // The disconnect details (i, m, s) are discarded; subscribers only learn that the
                // connection ended.
                Client.OnDisconnected += (i, m, s) => OnDisconnected();
                Client.OnPacketReceived += new VirtualPacketSocket.OnPacketRecievedDelegate(Client_OnPacketReceived);
                OnConnectionAttemptSucceeds();
                // Receiving starts after both handlers are attached, so no packet arrives before
                // Client_OnPacketReceived is subscribed.
                Client.BeginReceiving();
            }
            else
            {
                OnConnectionAttemptFails();
            }
        }

        /// <summary>
        /// Dispatches on the exact identifier string; any identifier not listed here is ignored
        /// without error.
        /// </summary>
        void Client_OnPacketReceived(WStandardLibrary.Network.VirtualPacket.VirtualReceivedPacket packet, VirtualPacketSocket sender)
        {
            switch (packet.Identifier)
            {
                case "user joins": OnUserJoin(Encoding.Unicode.GetString(packet.Data)); break;
                case "user leaves": OnUserLeave(Encoding.Unicode.GetString(packet.Data)); break;
                case "user changes name":
                    string newNameData = Encoding.Unicode.GetString(packet.Data);
                    // Payload is old and new name joined by a newline, e.g. "ann\nbob" gives
                    // ["ann","bob"]; with no newline the packet is dropped, and parts after the
                    // second are ignored.
                    string[] newNames = newNameData.Split('\n');
                    if (newNames.Length < 2) break;
                    OnUserChangesName(newNames[0], newNames[1]);
                    break;
                case "user sends message":
                    string messageData = Encoding.Unicode.GetString(packet.Data);
                    // The split limit of 2 lets the message itself contain newlines:
                    // "ann\nhi\nthere" gives ["ann","hi\nthere"].
                    string[] messageNames = messageData.Split(new[] { '\n' }, 2);
                    if (messageNames.Length < 2) break;
                    OnUserMessage(messageNames[0], messageNames[1]);
                    break;
                case "user sends broadcast packet":
                    // The raw payload is rebuilt into a UDP packet marked as incoming, so handlers
                    // receive it in the same form that BroadcastPacket sends.
                    OnRemoteUserBroadcastsPacket(new WStandardLibrary.Network.Socket.UDP.UdpIp4Packet(packet.Data, WStandardLibrary.Network.Socket.UDP.UdpIp4Packet.PacketDirection.Incoming));
                    break;
                case "user sends targeted packet":
                    OnRemoteUserSendsTargetedPacket(new WStandardLibrary.Network.Socket.UDP.UdpIp4Packet(packet.Data, WStandardLibrary.Network.Socket.UDP.UdpIp4Packet.PacketDirection.Incoming));
                    break;

                case "update source address confirmation":
                    System.Net.IPAddress sourceAddress;
                    // Payload is the address as UTF-16 text; if it does not parse, the
                    // confirmation is silently dropped.
                    if (System.Net.IPAddress.TryParse(Encoding.Unicode.GetString(packet.Data), out sourceAddress))
                    {
                        OnSourceAddressUpdated(sourceAddress);
                    }
                    break;
                case "update broadcast address confirmation":
                    System.Net.IPAddress broadcastAddress;
                    if (System.Net.IPAddress.TryParse(Encoding.Unicode.GetString(packet.Data), out broadcastAddress))
                    {
                        OnBroadcastAddressUpdated(broadcastAddress);
                    }
                    break;
            }
        }
        /// <summary>
        /// Sends only the new name; the "user changes name" packets that come back carry two names
        /// separated by a newline.
        /// </summary>
        public void ChangeName(string newName)
        {
            if (IsConnected)
            {
                Client.Send(Encoding.Unicode.GetBytes(newName), "user changes name");
            }
        }
        /// <summary>
        /// Only the packet's Data bytes are sent.
        /// </summary>
        public void BroadcastPacket(WStandardLibrary.Network.Socket.UDP.UdpIp4Packet packet)
        {
            if (IsConnected)
            {
                Client.Send(packet.Data, "user sends broadcast packet");
            }
        }
        public void SendTargetedPacket(WStandardLibrary.Network.Socket.UDP.UdpIp4Packet packet)
        {
            if (IsConnected)
            {
                Client.Send(packet.Data, "user sends targeted packet");
            }
        }
        public void SendUserMessage(string message)
        {
            if (IsConnected)
            {
                Client.Send(Encoding.Unicode.GetBytes(message), "user sends message");
            }
        }
        public void SendCustomIPAddress(IPAddress ipAddress)
        {
            if (IsConnected)
            {
                // The address goes out as its ToString text in UTF-16, the same format the
                // confirmation handlers parse.
                Client.Send(Encoding.Unicode.GetBytes(ipAddress.ToString()), "user sends custom ipaddress");
            }
        }
        public void SendBroadcastAddress(IPAddress ipAddress)
        {
            if (IsConnected)
            {
                Client.Send(Encoding.Unicode.GetBytes(ipAddress.ToString()), "user sends broadcast ipaddress");
            }
        }
        public void Disconnect()
        {
            Client.Dispose();
        }
        #endregion
    }
}

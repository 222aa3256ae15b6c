// Stand-in for the Lan Games Over Internet server, which is not here: it keeps one
// VirtualPacketSocket for each client, passes on names, messages and the UDP packets that the
// clients tunnel, and confirms each client's source and broadcast addresses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PacketDotNet;
using WStandardLibrary.Network.Socket.TCP;
using WStandardLibrary.Network.VirtualPacket;

namespace Server
{
    public class Server
    {
        private class User
        {
            public VirtualPacketSocket Socket;
            public string Name;
            public IPAddress CustomSource = IPAddress.Any;
            public IPAddress LastSource = IPAddress.Any;
            public IPAddress Broadcast = IPAddress.Broadcast;
            public IPAddress Source { get { return CustomSource.Equals(IPAddress.Any) ? LastSource : CustomSource; } }
        }

        private readonly TcpListener listener;
        private readonly List<User> users = new List<User>();

        public Server(ushort port)
        {
            listener = new TcpListener(IPAddress.Any, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            Server server = new Server(args.Length > 0 ? ushort.Parse(args[0]) : (ushort)8500);
            server.Start();
            Console.WriteLine("Lan Games Over Internet server listening on port " + server.Port + ".");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    User user = new User { Socket = new VirtualPacketSocket(new SocketBase(listener.AcceptSocket())) };
                    user.Socket.OnPacketReceived += (packet, s) => { lock (users) Receive(user, packet); };
                    user.Socket.OnDisconnected += (l, m, s) => { lock (users) Leave(user); };
                    lock (users) users.Add(user);
                    user.Socket.BeginReceiving();
                }
            }) { IsBackground = true }.Start();
        }

        private void Receive(User user, VirtualReceivedPacket packet)
        {
            string text = Encoding.Unicode.GetString(packet.Data);
            switch (packet.Identifier)
            {
                case "user changes name":
                    if (user.Name == null)
                    {
                        foreach (User other in users.Where(u => u.Name != null)) Send(user, "user joins", other.Name);
                        user.Name = text;
                        SendToAll("user joins", text);
                        Console.WriteLine(text + " joins.");
                    }
                    else
                    {
                        SendToAll("user changes name", user.Name + "\n" + text);
                        user.Name = text;
                    }
                    break;
                case "user sends message":
                    SendToAll("user sends message", user.Name + "\n" + text);
                    break;
                case "user sends custom ipaddress":
                    if (IPAddress.TryParse(text, out IPAddress source)) user.CustomSource = source;
                    Send(user, "update source address confirmation", user.CustomSource.ToString());
                    break;
                case "user sends broadcast ipaddress":
                    if (IPAddress.TryParse(text, out IPAddress broadcast)) user.Broadcast = broadcast;
                    Send(user, "update broadcast address confirmation", user.Broadcast.ToString());
                    break;
                case "user sends broadcast packet":
                case "user sends targeted packet":
                    IPv4Packet ip = Packet.ParsePacket(LinkLayers.Ethernet, packet.Data).Extract<IPv4Packet>();
                    user.LastSource = ip.SourceAddress;
                    foreach (User other in users.ToArray())
                    {
                        if (other == user) continue;
                        if (packet.Identifier == "user sends broadcast packet") Forward(user, other, packet, other.Broadcast);
                        else if (other.Source.Equals(ip.DestinationAddress)) Forward(user, other, packet, ip.DestinationAddress);
                    }
                    break;
            }
        }

        private void Forward(User sender, User receiver, VirtualReceivedPacket packet, IPAddress destination)
        {
            byte[] frame = (byte[])packet.Data.Clone();
            IPv4Packet ip = Packet.ParsePacket(LinkLayers.Ethernet, frame).Extract<IPv4Packet>();
            if (!sender.CustomSource.Equals(IPAddress.Any)) ip.SourceAddress = sender.CustomSource;
            ip.DestinationAddress = destination;
            ip.Extract<UdpPacket>().UpdateUdpChecksum();
            ip.UpdateIPChecksum();
            receiver.Socket.Send(frame, packet.Identifier);
        }

        private void Leave(User user)
        {
            users.Remove(user);
            if (user.Name == null) return;
            SendToAll("user leaves", user.Name);
            Console.WriteLine(user.Name + " leaves.");
        }

        private void SendToAll(string identifier, string text)
        {
            foreach (User user in users.Where(u => u.Name != null).ToArray()) Send(user, identifier, text);
        }

        private void Send(User user, string identifier, string text)
        {
            user.Socket.Send(Encoding.Unicode.GetBytes(text), identifier);
        }
    }
}

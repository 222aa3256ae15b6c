/*
 * Gives the tests their shared pieces. EventLog gathers one line per event from any thread and
 * lets a test poll for a line. Peer wires every ClientBase event into such a log, joins the stub
 * server the way the app does, and can attach a LocalUdpHandler that captures on the "lo" adapter.
 * Sniffer records every loopback frame that matches a capture filter. A typical test calls
 * StartServer, Joins the peers, calls Capture, sends from a Game socket and waits on log lines or
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using WStandardLibrary.Network.Socket.UDP;
using Xunit;

// The capture tests share the loopback adapter.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>What happened, a line each; a test waits for the line it expects.</summary>
    public class EventLog
    {
        /// <summary>
        /// Add can run on socket-receive or capture threads while a test thread polls Saw, so every
        /// access takes this lock.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public void Add(string line) { lock (lines) lines.Add(line); }

        /// <summary>
        /// Matches whole lines exactly, not substrings.
        /// </summary>
        public bool Saw(string line) { lock (lines) return lines.Contains(line); }

        public void Expect(string line)
        {
            // Polls for up to 5000 ms. On timeout the failure message lists every line seen so
            // far, joined by " | ", to show what arrived instead.
            if (!SpinWait.SpinUntil(() => Saw(line), 5000))
                lock (lines) Assert.Fail("Expected \"" + line + "\", saw: " + string.Join(" | ", lines));
        }
    }

    /// <summary>A player: ClientBase and LocalUdpHandler joined as MainClientWindow joins them, their events logged.</summary>
    public class Peer : IDisposable
    {
        public static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");
        public readonly ClientBase Client = new ClientBase();
        public readonly EventLog Log = new EventLog();
        /// <summary>
        /// Tunnelled packets are kept as well as logged, so a test can read their payload with
        /// GetDetails.
        /// </summary>
        public readonly List<UdpIp4Packet> Packets = new List<UdpIp4Packet>();
        public LocalUdpHandler Handler;

        public Peer()
        {
            Client.OnConnectionAttemptSucceeds += () => Log.Add("connected");
            Client.OnConnectionAttemptFails += () => Log.Add("failed");
            Client.OnDisconnected += () => Log.Add("disconnected");
            Client.OnUserJoin += user => Log.Add(user + " joins");
            Client.OnUserLeave += user => Log.Add(user + " leaves");
            Client.OnUserChangesName += (user, newName) => Log.Add(user + " is now " + newName);
            Client.OnUserMessage += (user, message) => Log.Add(user + ": " + message);
            Client.OnSourceAddressUpdated += address => Log.Add("source " + address);
            Client.OnBroadcastAddressUpdated += address => Log.Add("broadcast address " + address);
            Client.OnRemoteUserBroadcastsPacket += packet => { Log.Add("broadcast " + packet); Packets.Add(packet); };
            Client.OnRemoteUserSendsTargetedPacket += packet => { Log.Add("targeted " + packet); Packets.Add(packet); };
        }

        /// <summary>Connects, then sends the name and addresses as client_OnConnectionAttemptSucceeds does.</summary>
        public static Peer Join(Server.Server server, string name, string sourceAddress)
        {
            Peer peer = new Peer();
            peer.Client.Connect("localhost", (ushort)server.Port);
            // The name and addresses are sent only after "connected" is logged.
            peer.Log.Expect("connected");
            peer.Client.ChangeName(name);
            peer.Client.SendCustomIPAddress(IPAddress.Parse(sourceAddress));
            peer.Client.SendBroadcastAddress(LoopbackBroadcast);
            peer.Log.Expect("source " + sourceAddress);
            peer.Log.Expect("broadcast address " + LoopbackBroadcast);
            return peer;
        }

        /// <summary>Captures on the loopback adapter, the handler joined to the client as Window_Loaded joins them.</summary>
        public void Capture(LocalUdpHandler.CaptureFilterElements filter)
        {
            Handler = new LocalUdpHandler { CaptureFilter = filter, BroadcastCaptureAddress = LoopbackBroadcast };
            // Remote broadcasts are injected locally, and local broadcasts the handler captures go
            // out through the client. Targeted packets get OptimizeTargetedPacket before
            // EmulateTargetedPacket.
            Client.OnRemoteUserBroadcastsPacket += Handler.EmulateBroadcastPacket;
            Handler.UdpBroadcastPacketArrived += Client.BroadcastPacket;
            Client.OnRemoteUserSendsTargetedPacket += packet =>
            {
                Handler.OptimizeTargetedPacket(packet);
                Handler.EmulateTargetedPacket(packet);
            };
            Handler.UdpTargetedPacketArrived += Client.SendTargetedPacket;
            // The "captured" prefix separates packets this peer's handler caught locally from
            // packets the server tunnelled in, which are logged as plain "broadcast" or
            // "targeted".
            Handler.UdpBroadcastPacketArrived += packet => Log.Add("captured broadcast " + packet);
            Handler.UdpTargetedPacketArrived += packet => Log.Add("captured targeted " + packet);
            // Capture starts only after all handlers are attached, so the log misses no captured
            // packet.
            Handler.Capture(Loopback());
        }

        public void Dispose()
        {
            // Handler stays null when Capture was never called.
            Handler?.StopCapture();
            // A test that has already disconnected its client skips the second Disconnect.
            if (Client.IsConnected) Client.Disconnect();
        }

        public static Server.Server StartServer()
        {
            // Port 0 lets the system choose a free port. Server.Port reads the bound port back
            // from the listener, which Join uses.
            Server.Server server = new Server.Server(0);
            server.Start();
            return server;
        }

        public static LibPcapLiveDevice Loopback()
        {
            // First throws when no adapter is named "lo", the usual loopback name on Linux.
            return LibPcapLiveDeviceList.New().First(d => d.Name == "lo");
        }

        /// <summary>A LAN game's UDP socket on this PC.</summary>
        public static UdpClient Game()
        {
            return new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { EnableBroadcast = true };
        }

        /// <summary>The frame of a UDP packet from another player.</summary>
        public static UdpIp4Packet Frame(string source, string destination, ushort port, byte[] payload)
        {
            UdpPacket udp = new UdpPacket(port, port) { PayloadData = payload };
            IPv4Packet ip = new IPv4Packet(IPAddress.Parse(source), IPAddress.Parse(destination)) { PayloadPacket = udp };
            // Both hardware addresses are the loopback adapter's own, so the frame looks addressed
            // to this machine.
            EthernetPacket frame = new EthernetPacket(Loopback().MacAddress, Loopback().MacAddress, EthernetType.IPv4) { PayloadPacket = ip };
            // The UDP checksum covers a pseudo-header taken from the IPv4 packet, so it is
            // computed only after the IPv4 packet holds the UDP packet.
            udp.UpdateUdpChecksum();
            ip.UpdateIPChecksum();
            // Marked Incoming because it stands for a packet that arrives from the server.
            return new UdpIp4Packet(frame.Bytes, UdpIp4Packet.PacketDirection.Incoming);
        }
    }

    /// <summary>Every frame that crosses the loopback adapter and matches a capture filter.</summary>
    public class Sniffer : IDisposable
    {
        private readonly LibPcapLiveDevice device = Peer.Loopback();
        public readonly List<EthernetPacket> Frames = new List<EthernetPacket>();

        public Sniffer(string filter)
        {
            // DeviceModes.None opens without promiscuous mode. 100 is the read timeout in
            // milliseconds.
            device.Open(DeviceModes.None, 100);
            device.Filter = filter;
            // Frames keeps every match from the moment capture starts, so Expect also finds frames
            // that arrived before it was called.
            device.OnPacketArrival += (s, e) => { lock (Frames) Frames.Add((EthernetPacket)e.GetPacket().GetPacket()); };
            device.StartCapture();
        }

        public EthernetPacket Expect(Func<EthernetPacket, bool> match)
        {
            EthernetPacket found = null;
            // found is set inside the locked lambda, so the frame returned is the one that
            // satisfied the match. After 5000 ms without a match the assert fails.
            Assert.True(SpinWait.SpinUntil(() => { lock (Frames) return (found = Frames.FirstOrDefault(match)) != null; }, 5000));
            return found;
        }

        public void Dispose()
        {
            device.StopCapture();
            device.Close();
        }
    }
}

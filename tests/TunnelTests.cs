/*
 * Runs LocalUdpHandler against real traffic on the "lo" adapter. One test starts and stops a
 * capture. One tunnels a broadcast and a reply between two peers through the stub server. One
 * checks how the CaptureFilterElements flags Broadcast, Replies, Other and None choose which
 * captured packets reach the client. A packet goes from a game socket to one handler's capture,
 * through that client, the server and the other client, and is then injected by the other handler;
 * each step is checked by waiting on a log line.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Client;
using PacketDotNet;
using SharpPcap.LibPcap;
using Xunit;
using static Client.LocalUdpHandler.CaptureFilterElements;

namespace Tests
{
    public class TunnelTests
    {
        [Fact]
        public void StartCapturesTheChosenAdapterUntilStopped()
        {
            LocalUdpHandler handler = new LocalUdpHandler();
            NATUPnP upnp = new NATUPnP();
            // StopCapture is called before any capture, and the test passes only if that does not
            // throw.
            handler.StopCapture();

            // Instance is SharpPcap's shared device list. The test checks that stopping affects
            // this very adapter object.
            LibPcapLiveDevice adapter = LibPcapLiveDeviceList.Instance.First(d => d.Name == "lo");
            handler.Capture(adapter);
            upnp.LocalIPAddress = handler.LocalIPAddress;
            // For "lo" the handler's local address is expected to be 127.0.0.1.
            Assert.Equal(IPAddress.Loopback, upnp.LocalIPAddress);
            Assert.True(handler.CurrentAdapter.Started);

            handler.StopCapture();
            Assert.Null(handler.CurrentAdapter);
            Assert.False(adapter.Started);
        }

        [Fact]
        public void BroadcastsAndRepliesAreTunnelledThroughTheServer()
        {
            Server.Server server = Peer.StartServer();
            using Peer anna = Peer.Join(server, "Anna", "127.0.0.2");
            using Peer ben = Peer.Join(server, "Ben", "127.0.0.3");
            // Both handlers capture the same loopback adapter. With None, Ben's handler passes
            // nothing on, so only Anna's handler tunnels the game's broadcast.
            anna.Capture(Broadcast | Replies);
            ben.Capture(None);
            using UdpClient game = Peer.Game();
            int port = ((IPEndPoint)game.Client.LocalEndPoint).Port;
            byte[] payload = { 1, 2, 3 };

            // A game on Anna's PC broadcasts: Ben's PC gets it from Anna's source address, to Ben's broadcast address.
            game.Send(payload, payload.Length, new IPEndPoint(Peer.LoopbackBroadcast, 47624));
            anna.Log.Expect("captured broadcast Outgoing 127.0.0.1:" + port + " -> 127.255.255.255:47624");
            ben.Log.Expect("broadcast Incoming 127.0.0.2:" + port + " -> 127.255.255.255:47624");
            // GetDetails prints the payload { 1, 2, 3 } with BitConverter as "01-02-03".
            Assert.Contains("01-02-03", ben.Packets.Single().GetDetails());
            Assert.False(ben.Log.Saw("captured broadcast Outgoing 127.0.0.1:" + port + " -> 127.255.255.255:47624"));

            // A game on Ben's PC replies to Anna's: Anna's PC gets it addressed to itself.
            ben.Handler.CaptureFilter = Broadcast | Replies;
            using Sniffer sniffer = new Sniffer("udp and port 47625");
            game.Send(payload, payload.Length, new IPEndPoint(IPAddress.Parse("127.0.0.2"), 47625));
            ben.Log.Expect("captured targeted Outgoing 127.0.0.1:" + port + " -> 127.0.0.2:47625");
            anna.Log.Expect("targeted Incoming 127.0.0.3:" + port + " -> 127.0.0.2:47625");
            EthernetPacket frame = sniffer.Expect(f => f.Extract<IPv4Packet>().SourceAddress.ToString() == "127.0.0.3");
            Assert.Equal(IPAddress.Loopback, frame.Extract<IPv4Packet>().DestinationAddress);
            Assert.Equal(anna.Handler.CurrentAdapter.MacAddress, frame.DestinationHardwareAddress);
            Assert.True(frame.Extract<IPv4Packet>().ValidIPChecksum);
            Assert.True(frame.Extract<UdpPacket>().ValidUdpChecksum);
        }

        [Fact]
        public void TheTunnelTypeChoosesWhichCapturedPacketsAreTunnelled()
        {
            using Peer peer = new Peer();
            peer.Capture(Broadcast);
            peer.Handler.EmulateTargetedPacket(Peer.Frame("127.0.0.5", "127.0.0.1", 47626, new byte[] { 1 }));
            using UdpClient game = Peer.Game();
            string from = "captured targeted Outgoing 127.0.0.1:" + ((IPEndPoint)game.Client.LocalEndPoint).Port;
            // Each phase uses its own destination port (1, 2, 3), so a line from one phase cannot
            // match another.
            void send(string address, int port) => game.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Parse(address), port));

            // The packet each phase expects is sent last, so waiting for its line gives the
            // earlier sends time to appear if they were captured.
            send("127.0.0.5", 1);
            send("127.0.0.6", 1);
            send("127.255.255.255", 1);
            peer.Log.Expect(from.Replace("targeted", "broadcast") + " -> 127.255.255.255:1");
            Assert.False(peer.Log.Saw(from + " -> 127.0.0.5:1"));
            Assert.False(peer.Log.Saw(from + " -> 127.0.0.6:1"));

            peer.Handler.CaptureFilter = Replies;
            send("127.255.255.255", 2);
            send("127.0.0.6", 2);
            send("127.0.0.5", 2);
            peer.Log.Expect(from + " -> 127.0.0.5:2");
            Assert.False(peer.Log.Saw(from.Replace("targeted", "broadcast") + " -> 127.255.255.255:2"));
            Assert.False(peer.Log.Saw(from + " -> 127.0.0.6:2"));

            // Packets that the handler injects come from other players and are never sent back.
            peer.Handler.CaptureFilter = Other;
            peer.Handler.EmulateBroadcastPacket(Peer.Frame("127.0.0.7", "127.0.0.1", 3, new byte[] { 1 }));
            send("127.0.0.5", 3);
            send("127.0.0.6", 3);
            peer.Log.Expect(from + " -> 127.0.0.6:3");
            Assert.False(peer.Log.Saw(from + " -> 127.0.0.5:3"));
            Assert.False(peer.Log.Saw("captured targeted Outgoing 127.0.0.7:3 -> 127.0.0.1:3"));
        }
    }
}

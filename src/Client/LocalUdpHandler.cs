/*
 * Listens on one pcap adapter for IPv4 UDP frames whose source is the adapter's own IPv4 address,
 * and raises one of two events for them. It also writes frames from other players onto the same
 * adapter. Capture must run first, since it sets LocalIPAddress and CurrentAdapter; the emulate
 * and readdress methods do nothing while CurrentAdapter is null. Each emulated frame records its
 * source address in remotePlayers, so a later local packet to that address counts as a reply under
 * CaptureFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using WStandardLibrary.Network.Socket.UDP;

namespace Client
{
    /// <summary>
    /// Captures the UDP packets that this PC sends on the chosen adapter, and injects the packets of the other players into it.
    /// </summary>
    public class LocalUdpHandler
    {
        /// <summary>
        /// The bits combine: the default Broadcast | Replies (value 3) passes broadcasts and
        /// replies to emulated players but drops other targeted packets.
        /// </summary>
        [Flags]
        public enum CaptureFilterElements
        {
            None = 0,
            Broadcast = 1,
            Replies = 2,
            Other = 4,
        }

        public delegate void UdpPacketArrivedDelegate(UdpIp4Packet packet);
        public event UdpPacketArrivedDelegate UdpBroadcastPacketArrived;
        public event UdpPacketArrivedDelegate UdpTargetedPacketArrived;

        // The source addresses of the packets emulated for other players: packets sent to them are replies.
        private readonly HashSet<IPAddress> remotePlayers = new HashSet<IPAddress>();

        public LibPcapLiveDevice CurrentAdapter { get; private set; }
        public IPAddress LocalIPAddress { get; private set; } = IPAddress.None;
        public IPAddress BroadcastCaptureAddress { get; set; } = IPAddress.Broadcast;
        public CaptureFilterElements CaptureFilter { get; set; } = CaptureFilterElements.Broadcast | CaptureFilterElements.Replies;

        public void Capture(LibPcapLiveDevice device)
        {
            device.Open(DeviceModes.None, 100);
            device.Filter = "udp and ip";
            device.OnPacketArrival += device_OnPacketArrival;
            // This takes the adapter's first IPv4 address; with none, LocalIPAddress stays
            // IPAddress.None, so ordinary captured packets fail the source check and are dropped.
            LocalIPAddress = device.Addresses.Select(a => a.Addr.ipAddress).FirstOrDefault(a => a != null && a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.None;
            // Both values are set before StartCapture so the arrival handler already sees them.
            CurrentAdapter = device;
            device.StartCapture();
        }

        public void StopCapture()
        {
            LibPcapLiveDevice device = CurrentAdapter;
            if (device == null) return;
            // CurrentAdapter is cleared first so emulate and OptimizeTargetedPacket return early
            // instead of using a device that is being closed.
            CurrentAdapter = null;
            device.StopCapture();
            device.OnPacketArrival -= device_OnPacketArrival;
            device.Close();
        }

        private void device_OnPacketArrival(object sender, PacketCapture e)
        {
            byte[] data = e.GetPacket().Data;
            IPv4Packet ip = Packet.ParsePacket(LinkLayers.Ethernet, data).Extract<IPv4Packet>();
            // Only frames sent by this PC pass; frames this class injects carry another player's
            // source address, so they are dropped here and not echoed back out.
            if (ip == null || !ip.SourceAddress.Equals(LocalIPAddress)) return;

            UdpIp4Packet packet = new UdpIp4Packet(data, UdpIp4Packet.PacketDirection.Outgoing);
            // A broadcast raises at most the broadcast event and never reaches the reply test.
            if (ip.DestinationAddress.Equals(BroadcastCaptureAddress))
            {
                if (CaptureFilter.HasFlag(CaptureFilterElements.Broadcast)) UdpBroadcastPacketArrived?.Invoke(packet);
                return;
            }
            bool isReply;
            // The capture thread reads the set while emulate may add to it from another thread.
            lock (remotePlayers) isReply = remotePlayers.Contains(ip.DestinationAddress);
            if (CaptureFilter.HasFlag(isReply ? CaptureFilterElements.Replies : CaptureFilterElements.Other)) UdpTargetedPacketArrived?.Invoke(packet);
        }

        public void EmulateBroadcastPacket(UdpIp4Packet packet)
        {
            emulate(packet);
        }

        public void EmulateTargetedPacket(UdpIp4Packet packet)
        {
            emulate(packet);
        }

        private void emulate(UdpIp4Packet packet)
        {
            LibPcapLiveDevice device = CurrentAdapter;
            if (device == null) return;
            IPv4Packet ip = Packet.ParsePacket(LinkLayers.Ethernet, packet.Data).Extract<IPv4Packet>();
            // The source is recorded before sending, so a local answer to this player is classed
            // as a reply.
            lock (remotePlayers) remotePlayers.Add(ip.SourceAddress);
            device.SendPacket(packet.Data);
        }

        /// <summary>
        /// Readdresses a packet from another player to this PC: the adapter's MAC address and LocalIPAddress.
        /// </summary>
        public void OptimizeTargetedPacket(UdpIp4Packet packet)
        {
            LibPcapLiveDevice device = CurrentAdapter;
            if (device == null) return;
            EthernetPacket frame = (EthernetPacket)Packet.ParsePacket(LinkLayers.Ethernet, packet.Data);
            IPv4Packet ip = frame.Extract<IPv4Packet>();
            frame.DestinationHardwareAddress = device.MacAddress;
            ip.DestinationAddress = LocalIPAddress;
            // The UDP checksum is recomputed first because it covers a pseudo-header that includes
            // the new destination IP; the IP header checksum follows.
            ip.Extract<UdpPacket>().UpdateUdpChecksum();
            ip.UpdateIPChecksum();
        }
    }
}

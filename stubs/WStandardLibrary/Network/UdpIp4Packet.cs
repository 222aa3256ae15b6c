// Stand-in for the maker's WStandardLibrary, which can't be had: the raw Ethernet frame of an IPv4
// UDP packet, read with PacketDotNet.
using System;
using PacketDotNet;

namespace WStandardLibrary.Network.Socket.UDP
{
    public class UdpIp4Packet
    {
        public enum PacketDirection { Incoming, Outgoing }

        public byte[] Data { get; }
        public PacketDirection Direction { get; }

        public UdpIp4Packet(byte[] data, PacketDirection direction)
        {
            Data = data;
            Direction = direction;
        }

        public override string ToString()
        {
            Packet frame = Packet.ParsePacket(LinkLayers.Ethernet, Data);
            IPv4Packet ip = frame.Extract<IPv4Packet>();
            UdpPacket udp = frame.Extract<UdpPacket>();
            return string.Format("{0} {1}:{2} -> {3}:{4}", Direction, ip.SourceAddress, udp.SourcePort, ip.DestinationAddress, udp.DestinationPort);
        }

        public string GetDetails()
        {
            EthernetPacket frame = (EthernetPacket)Packet.ParsePacket(LinkLayers.Ethernet, Data);
            IPv4Packet ip = frame.Extract<IPv4Packet>();
            UdpPacket udp = frame.Extract<UdpPacket>();
            return string.Format("Direction: {0}\nSource: {1}:{2} ({3})\nDestination: {4}:{5} ({6})\nLength: {7} bytes, {8} bytes of UDP data\nData: {9}\n",
                Direction, ip.SourceAddress, udp.SourcePort, frame.SourceHardwareAddress,
                ip.DestinationAddress, udp.DestinationPort, frame.DestinationHardwareAddress,
                Data.Length, udp.PayloadData.Length, BitConverter.ToString(udp.PayloadData));
        }
    }
}

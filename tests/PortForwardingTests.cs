/*
 * Checks how PortForwardInformationHandler lists listening ports and marks their UPnP mappings.
 * Each test gets its own TCP IPv4 listener, TCP IPv6 listener and UDP socket on free ports, plus a
 * handler capturing on "lo" whose local address is given to NATUPnP. Refresh runs in the
 * background and signals the end through OnFilteredListeningPortsDone, which releases a semaphore.
 * Refresh below waits for one release per call and keeps only this process's entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client;
using SharpPcap.LibPcap;
using Xunit;

namespace Tests
{
    public class PortForwardingTests : IDisposable
    {
        /// <summary>
        /// Port 0 gives free ports. xUnit builds a new instance for every test, so each test has
        /// fresh sockets and a fresh semaphore.
        /// </summary>
        private readonly TcpListener tcp = new TcpListener(IPAddress.Any, 0);
        private readonly TcpListener tcp6 = new TcpListener(IPAddress.IPv6Any, 0);
        private readonly UdpClient udp = new UdpClient(0);
        private readonly LocalUdpHandler localUdpHandler = new LocalUdpHandler();
        private readonly NATUPnP upnp = new NATUPnP();
        private readonly PortForwardInformationHandler portInformation;
        /// <summary>
        /// Starts at zero and is released once for each finished refresh.
        /// </summary>
        private readonly SemaphoreSlim done = new SemaphoreSlim(0);

        public PortForwardingTests()
        {
            // stubs/netstat answers `netstat -ano` in Windows' layout.
            string netstat = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/netstat"));
            // ":" is the Unix PATH separator. Putting the folder first makes its netstat be found
            // before any other.
            Environment.SetEnvironmentVariable("PATH", netstat + ":" + Environment.GetEnvironmentVariable("PATH"));
            tcp.Start();
            tcp6.Start();
            // Capturing on "lo" sets the handler's LocalIPAddress, which NATUPnP then uses as this
            // PC's address.
            localUdpHandler.Capture(LibPcapLiveDeviceList.New().First(d => d.Name == "lo"));
            upnp.LocalIPAddress = localUdpHandler.LocalIPAddress;
            portInformation = new PortForwardInformationHandler(upnp);
            portInformation.OnFilteredListeningPortsApplicationsDone += () => { };
            portInformation.OnFilteredListeningPortsRefreshed += () => { };
            portInformation.OnFilteredListeningPortsDone += () => done.Release();
        }

        public void Dispose()
        {
            localUdpHandler.StopCapture();
            tcp.Stop();
            tcp6.Stop();
            udp.Close();
        }

        private PortInformation[] Refresh(string filter, int times = 1)
        {
            for (int i = 0; i < times; i++) portInformation.Refresh(filter);
            // Waits once per Refresh call, so with times 2 both runs must finish; each wait fails
            // the test after 10 seconds.
            for (int i = 0; i < times; i++) Assert.True(done.Wait(10000));
            // Only this process's ports are checked, since other processes' ports differ from
            // machine to machine.
            return portInformation.FilteredListeningPorts.Where(p => p.ProcessID == Environment.ProcessId).ToArray();
        }

        [Fact]
        public void RefreshListsThisProcessesPortsFilteredByProcessName()
        {
            int tcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port, udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            // The filter is the process name in upper case, so the test expects matching that
            // ignores case. Unmapped IPv4 ports are expected to read "no" and the IPv6 listener
            // "IPv6".
            PortInformation[] ports = Refresh(Process.GetCurrentProcess().ProcessName.ToUpper());
            Assert.Contains(ports, p => p.Protocol == PortInformation.ProtocolType.TcpIp4 && p.Port == tcpPort && p.IsPortForwarded == "no");
            Assert.Contains(ports, p => p.Protocol == PortInformation.ProtocolType.UdpIp4 && p.Port == udpPort && p.IsPortForwarded == "no");
            Assert.Contains(ports, p => p.Protocol == PortInformation.ProtocolType.TcpIp6 && p.Port == ((IPEndPoint)tcp6.LocalEndpoint).Port && p.IsPortForwarded == "IPv6");

            // A filter that matches no process should leave the whole list empty, not just this
            // process's part.
            Refresh("no process is called this");
            Assert.Empty(portInformation.FilteredListeningPorts);
        }

        [Fact]
        public void PortMappingsAreAddedAndRemoved()
        {
            int tcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port, udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            upnp.Forward(tcpPort, "TCP");
            new NATUPnP { LocalIPAddress = IPAddress.Parse("127.0.0.2") }.Forward(udpPort, "UDP");
            // Refresh again while the first refresh still runs: each port is listed once, and marked.
            PortInformation[] ports = Refresh("", 2);
            Assert.Equal("yes", ports.Single(p => p.Protocol == PortInformation.ProtocolType.TcpIp4 && p.Port == tcpPort).IsPortForwarded);
            Assert.Equal("Other PC", ports.Single(p => p.Protocol == PortInformation.ProtocolType.UdpIp4 && p.Port == udpPort).IsPortForwarded);

            // After both mappings are removed, a single refresh is expected to show the TCP port
            // as "no" again.
            upnp.RemoveForward(tcpPort, "TCP");
            upnp.RemoveForward(udpPort, "UDP");
            Assert.Equal("no", Refresh("").Single(p => p.Protocol == PortInformation.ProtocolType.TcpIp4 && p.Port == tcpPort).IsPortForwarded);
        }
    }
}

/*
 * Holds one netstat row: protocol, local endpoint, owning process ID and a forwarding-status
 * string that the handler updates. Process name and window title are not stored; each read asks
 * the OS for the process by its ID.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Diagnostics;

namespace Client
{
    public class PortInformation
    {
        public IPEndPoint IPEndpoint { get; set; }

        public enum ProtocolType
        {
            TcpIp4 = 0,
            TcpIp6 = 1,
            UdpIp4 = 2,
            UdpIp6 = 3,
            Undefined = 4,
        }

        private ProtocolType protocol;
        public ProtocolType Protocol
        {
            get { return protocol; }
            private set { protocol = value; }
        }

        public int Port { get { return IPEndpoint.Port; } }
        public String IPAddress { get { return IPEndpoint.Address.Equals(System.Net.IPAddress.Any) ? "" : IPEndpoint.Address.ToString(); } }

        private int processID;
        public int ProcessID
        {
            get { return processID; }
            private set { processID = value; }
        }

        /// <summary>
        /// Process.GetProcessById throws if no process with this ID is running any more.
        /// </summary>
        public String ProcessName { get { return Process.GetProcessById(ProcessID).ProcessName; } }
        public String WindowTitle { get { return Process.GetProcessById(ProcessID).MainWindowTitle; } }

        private String isPortForwarded;
        public String IsPortForwarded
        {
            get { return isPortForwarded; }
            set { isPortForwarded = value; }
        }

        public PortInformation(ProtocolType protocol, IPEndPoint iPEndpoint, int processID, String isPortForwarded)
        {
            this.Protocol = protocol;
            this.IPEndpoint = iPEndpoint;
            this.ProcessID = processID;
            this.IsPortForwarded = isPortForwarded;
        }

        public override String ToString()
        {
            // Format indices are not in argument order: {2} is the port and {0} the protocol.
            return String.Format("Port: {2} Protocol: {0} Address: {1} Process ID: {3}", Protocol.ToString(), IPEndpoint.Address.ToString(), IPEndpoint.Port, ProcessID);
        }
    }
}

/*
 * Lists this machine's listening TCP ports and bound UDP ports by running netstat -ano on a
 * background thread, then marks which IPv4 entries the router forwards through UPnP. Refresh
 * stores the filter and starts doRefresh, which parses each output line into a PortInformation,
 * sorts the list, copies matching entries into FilteredListeningPorts, and then asks the NATUPnP
 * object for its mappings. The mapping callbacks update entries in the filtered list, and the done
 * callback turns any leftover "maybe" into "no". Every stage locks FilteredListeningPorts and
 * raises its own event without a null check, so each event needs a subscriber before Refresh is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading;
using System.Diagnostics;

using NATUPNPLib;

namespace Client
{
    public class PortForwardInformationHandler
    {
        /// <summary>
        /// ApplicationsDone follows the netstat pass, Refreshed follows each received mapping, and
        /// Done follows the end of the mappings; none is raised on the thread that called Refresh.
        /// </summary>
        public delegate void FilteredListeningPortsUpdatedDelegate();
        public event FilteredListeningPortsUpdatedDelegate OnFilteredListeningPortsApplicationsDone;
        public event FilteredListeningPortsUpdatedDelegate OnFilteredListeningPortsRefreshed;
        public event FilteredListeningPortsUpdatedDelegate OnFilteredListeningPortsDone;

        private NATUPnP upnp;

        /// <summary>
        /// Unfiltered result of the last netstat run, cleared and rebuilt under the lock on every
        /// refresh.
        /// </summary>
        private List<PortInformation> listeningPorts;
        public List<PortInformation> ListeningPorts
        {
            get { return listeningPorts; }
            private set { listeningPorts = value; }
        }

        /// <summary>
        /// The list object doubles as the lock for all three stages, which is why only the
        /// constructor ever assigns it.
        /// </summary>
        private List<PortInformation> filteredListeningPorts;
        public List<PortInformation> FilteredListeningPorts
        {
            get { return filteredListeningPorts; }
            private set { filteredListeningPorts = value; }
        }

        public PortForwardInformationHandler(NATUPnP upnp)
        {
            this.ListeningPorts = new List<PortInformation>();
            this.FilteredListeningPorts = new List<PortInformation>();
            this.upnp = upnp;
        }

        private String filterString;
        public String FilterString
        {
            get { return filterString; }
            private set { filterString = value; }
        }

        /// <summary>
        /// Compares p2 to p1, so the order is descending: process IDs 4 and 1200 sort as 1200, then
        /// 4.
        /// </summary>
        private static Comparison<PortInformation> comPID =
            delegate(PortInformation p1, PortInformation p2)
        {
            return p2.ProcessID.CompareTo(p1.ProcessID);
        };

        /// <summary>
        /// Case-insensitive substring match on process name or window title; each entry's name and
        /// title are looked up live from the running process.
        /// </summary>
        private void filter(String s)
        {
            FilteredListeningPorts.Clear();
            s = s.ToLower();
            foreach (PortInformation portInfo in ListeningPorts)
            {
                // An empty filter keeps every entry.
                if (s == "")
                {
                    FilteredListeningPorts.Add(portInfo);
                }
                else if ((portInfo.ProcessName.ToLower().Contains(s))
                     || (portInfo.WindowTitle.ToLower().Contains(s)))
                {
                    FilteredListeningPorts.Add(portInfo);
                }
            }
        }

        /// <summary>
        /// Returns at once; results arrive only through the events. A second call while a refresh
        /// runs starts another thread that waits on the lock.
        /// </summary>
        public void Refresh(String filter)
        {
            FilterString = filter;
            Thread t = new Thread(new ThreadStart(doRefresh));
            t.Start();
        }

        private void doRefresh() 
        {
            lock (FilteredListeningPorts)
            {
                ListeningPorts.Clear();
                ProcessStartInfo start = new ProcessStartInfo("netstat", "-ano");
                start.RedirectStandardOutput = true;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                Process p = Process.Start(start);
                // ReadLine returns null at the end of netstat's output, which ends the loop.
                string line = p.StandardOutput.ReadLine();
                while (line != null)
                {
                    ParseLine(line);
                    line = p.StandardOutput.ReadLine();
                }

                // Sorting before filtering keeps the filtered list in the same order.
                ListeningPorts.Sort(comPID);

                filter(FilterString);
            }

            // Called after the lock is released; the callbacks take the same lock themselves.
            upnp.GetPortMappings(new NATUPnP.PortMappingReceivedDelegate(portMappingReceived), new NATUPnP.PortMappingsDoneDelegate(portMappingsDone));

            OnFilteredListeningPortsApplicationsDone();
        }

        private void portMappingReceived(IStaticPortMapping mapping)
        {
            lock (FilteredListeningPorts)
            {
                foreach (PortInformation portInfo in FilteredListeningPorts)
                {
                    // A mapping matches only when it is enabled, its external port equals the
                    // entry's port, and its protocol string agrees with an IPv4 entry, so IPv6
                    // entries never match.
                    if ((portInfo.Port == mapping.ExternalPort)
                        && (mapping.Enabled 
                        && ((portInfo.Protocol == PortInformation.ProtocolType.TcpIp4 && mapping.Protocol == "TCP")
                        || (portInfo.Protocol == PortInformation.ProtocolType.UdpIp4 && mapping.Protocol == "UDP"))))
                    {
                        // The break marks only the first matching entry. A mapping whose internal
                        // client is another address is reported as belonging to another PC.
                        if (mapping.InternalClient == upnp.LocalIPAddress.ToString())
                        {
                            portInfo.IsPortForwarded = "yes";
                            break;
                        }
                        else
                        {
                            portInfo.IsPortForwarded = "Other PC";
                            break;
                        }
                    }
                }
            }
            OnFilteredListeningPortsRefreshed();
        }

        private void portMappingsDone()
        {
            lock (FilteredListeningPorts)
            {
                foreach (PortInformation portInfo in FilteredListeningPorts)
                {
                    // Only IPv4 entries created while UPnP was supported start as "maybe", so any
                    // such entry that no mapping matched ends as "no".
                    if (portInfo.IsPortForwarded == "maybe")
                        portInfo.IsPortForwarded = "no";
                }
            }
            OnFilteredListeningPortsDone();
        }

        private void ParseLine(String line)
        {
            // netstat columns are protocol, local address, foreign address, state and PID. UDP
            // rows have no state, so their PID is token 3. Header rows have a first token that is
            // neither TCP nor UDP, and any parse error drops the line.
            String[] tokens = Split(line);

            if (tokens.Length > 3)
            {
                try
                {
                    bool ipv6 = tokens[1].Contains("[");
                    IPEndPoint ipEndpoint = new IPEndPoint(0, 0);
                    PortInformation.ProtocolType protocol = PortInformation.ProtocolType.Undefined;
                    int processID = -1;

                    if (tokens[0] == "TCP")
                    {
                        // Only listening TCP sockets are kept; established and other states are
                        // skipped.
                        if (tokens[3] == "LISTENING")
                        {
                            protocol = ipv6 ? PortInformation.ProtocolType.TcpIp6 : PortInformation.ProtocolType.TcpIp4;
                            ipEndpoint = ParseIPEndpoint(tokens[1]);
                            processID = int.Parse(tokens[4]);
                        }
                    }

                    else if (tokens[0] == "UDP")
                    {
                        protocol = ipv6 ? PortInformation.ProtocolType.UdpIp6 : PortInformation.ProtocolType.UdpIp4;
                        ipEndpoint = ParseIPEndpoint(tokens[1]);
                        processID = int.Parse(tokens[3]);
                    }

                    if (protocol != PortInformation.ProtocolType.Undefined)
                    {
                        // Initial status: "IPv6" for IPv6 entries, "N/A" for IPv4 without UPnP,
                        // and "maybe" for IPv4 waiting on the mapping callbacks.
                        String isPortForwarded = "IPv6";
                        if (!upnp.IsSupported)
                        {
                            if (protocol == PortInformation.ProtocolType.TcpIp4 ||
                                protocol == PortInformation.ProtocolType.UdpIp4)
                            {
                                isPortForwarded = "N/A";
                            }
                        }
                        else if (protocol == PortInformation.ProtocolType.TcpIp4 ||
                                 protocol == PortInformation.ProtocolType.UdpIp4)
                        {
                            isPortForwarded = "maybe";
                        }

                        ListeningPorts.Add(new PortInformation(protocol, ipEndpoint, processID, isPortForwarded));
                    }
                }
                catch (Exception) { }
            }
        }

        private String[] Split(String line)
        {
            List<String> tokens = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == ' ')
                {
                    if (sb.Length > 0)
                    {
                        tokens.Add(sb.ToString());
                        sb = new StringBuilder();
                    }
                }
                else
                {
                    sb.Append(line[i]);
                }
            }
            if (sb.Length > 0)
            {
                tokens.Add(sb.ToString());
            }

            return tokens.ToArray();
        }

        private IPEndPoint ParseIPEndpoint(String ipEndpoint)
        {
            IPAddress ipAddress;
            int port;
            int index = ipEndpoint.IndexOf("]");
            if (index == -1)
            {
                String[] endpoints = ipEndpoint.Split(':');
                ipAddress = IPAddress.Parse(endpoints[0]);
                port = int.Parse(endpoints[1]);
            }
            else
            {
                ipAddress = IPAddress.Parse(ipEndpoint.Substring(0, index + 1));
                port = int.Parse(ipEndpoint.Substring(index + 2));
            }

            return new IPEndPoint(ipAddress, port);
        }
    }
}

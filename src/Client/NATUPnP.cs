/*
 * Lists, adds and removes static port mappings on the local NAT router through the UPnP NAT COM
 * library. The mapping collection is captured once in the constructor. IsSupported queries the
 * router again each time it is read. Listing runs on a new thread and reports each mapping and
 * then completion through the caller's callbacks on that thread. Forward does nothing until
 * LocalIPAddress is set to something other than IPAddress.None.
 */
using System;
using System.Collections.Generic;
using NATUPNPLib;
using System.Net;

namespace Client
{
    public class NATUPnP
    {
        public delegate void PortMappingReceivedDelegate(IStaticPortMapping mapping);
        public delegate void PortMappingsDoneDelegate();
        private UPnPNATClass upnpnat;
        private IStaticPortMappingCollection mappings;
        private IPAddress _localIPAddress;
        public IPAddress LocalIPAddress
        {
            get { return _localIPAddress; }
            set { _localIPAddress = value; }
        }
        public NATUPnP()
        {
            upnpnat = new UPnPNATClass();
            mappings = upnpnat.StaticPortMappingCollection;
            // IPAddress.None marks the address as not set; Forward checks for it.
            LocalIPAddress = IPAddress.None;
        }
        public bool IsSupported
        {
            get
            {
                // Reads the collection from the router each time instead of using the cached
                // field.
                return upnpnat.StaticPortMappingCollection != null;
            }
        }
        public void GetPortMappings(PortMappingReceivedDelegate portMappingReceived, PortMappingsDoneDelegate portMappingsDone)
        {
            // Both callbacks run on this new thread, so callers that update a UI must marshal back
            // themselves.
            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(doGetPortMappings));
            PortMappingParameters p;
            p.portMappingReceived = portMappingReceived;
            p.portMappingsDone = portMappingsDone;
            t.Start(p);
        }
        /// <summary>
        /// Bundles both callbacks because ParameterizedThreadStart passes a single object.
        /// </summary>
        private struct PortMappingParameters
        {
            public PortMappingReceivedDelegate portMappingReceived;
            public PortMappingsDoneDelegate portMappingsDone;
        }
        private void doGetPortMappings(object o)
        {
            // When UPnP is unsupported, neither callback is invoked, including the done callback.
            if (!IsSupported) return;
            PortMappingParameters p = (PortMappingParameters)o;
            foreach (IStaticPortMapping mapping in mappings)
            {
                p.portMappingReceived(mapping);
            }
            p.portMappingsDone();
        }
        public void Forward(int port, string protocol)
        {
            if (!IsSupported || LocalIPAddress.Equals(IPAddress.None)) return;
            // Maps the external port to the same internal port on LocalIPAddress, enabled, under a
            // fixed description.
            mappings.Add(port, protocol, port, LocalIPAddress.ToString(), true, "Lan Games Over Internet Forwarding");
        }
        public void RemoveForward(int port, string protocol)
        {
            if (!IsSupported) return;
            mappings.Remove(port, protocol);
        }
    }
}

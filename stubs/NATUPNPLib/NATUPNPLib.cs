// Stand-in for the Windows NAT UPnP COM library (NATUPNPLib) and the router behind it: the router's
// table of static port mappings is one list in memory, shared by every UPnPNATClass of the process.
using System.Collections;
using System.Collections.Generic;

namespace NATUPNPLib
{
    public interface IStaticPortMapping
    {
        int ExternalPort { get; }
        string Protocol { get; }
        string InternalClient { get; }
        bool Enabled { get; }
    }

    public interface IStaticPortMappingCollection : IEnumerable
    {
        void Add(int externalPort, string protocol, int internalPort, string internalClient, bool enabled, string description);
        void Remove(int externalPort, string protocol);
    }

    public class UPnPNATClass
    {
        public IStaticPortMappingCollection StaticPortMappingCollection { get; } = new StaticPortMappingCollection();
    }

    internal class StaticPortMapping : IStaticPortMapping
    {
        public int ExternalPort { get; set; }
        public string Protocol { get; set; }
        public string InternalClient { get; set; }
        public bool Enabled { get; set; }
    }

    internal class StaticPortMappingCollection : IStaticPortMappingCollection
    {
        private static readonly List<StaticPortMapping> router = new List<StaticPortMapping>();

        public void Add(int externalPort, string protocol, int internalPort, string internalClient, bool enabled, string description)
        {
            lock (router)
            {
                Remove(externalPort, protocol);
                // internalPort and description are dropped here, while mappings in the real
                // library keep them as InternalPort and Description; the real Add also returns the
                // new IStaticPortMapping.
                router.Add(new StaticPortMapping { ExternalPort = externalPort, Protocol = protocol, InternalClient = internalClient, Enabled = enabled });
            }
        }

        public void Remove(int externalPort, string protocol)
        {
            lock (router) router.RemoveAll(m => m.ExternalPort == externalPort && m.Protocol == protocol);
        }

        public IEnumerator GetEnumerator()
        {
            lock (router) return router.ToArray().GetEnumerator();
        }
    }
}

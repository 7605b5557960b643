// Stand-in for the Windows API Code Pack's network list (Microsoft.WindowsAPICodePack.Net).
// The network list is a service of Windows that Linux does not have, so here it lists no
// connected networks, and MelteNix shows every category as Unknown.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Net
{
    public enum NetworkCategory
    {
        Public,
        Private,
        Authenticated
    }

    public enum NetworkConnectivityLevels
    {
        Connected = 1
    }

    public static class NetworkListManager
    {
        public static IEnumerable<Network> GetNetworks(NetworkConnectivityLevels level) => Enumerable.Empty<Network>();
    }

    public class Network
    {
        public NetworkCategory Category { get; }

        public IEnumerable<NetworkConnection> Connections { get; } = Enumerable.Empty<NetworkConnection>();
    }

    public class NetworkConnection
    {
        public Guid AdapterId { get; }
    }
}

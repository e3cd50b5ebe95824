using System.Linq;
using System.Net.NetworkInformation;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    public static class NetworkHelper
    {
        // Return the MAC of the control network adapter, e.g. "02:FC:00:00:00:01": the first
        // adapter that is up, is neither loopback nor tunnel, and has a physical address.
        // An empty string means no such adapter was found.
        public static string GetControlMacAddr()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length > 0)
                    return string.Join(":", mac.Select(b => b.ToString("X2")));
            }

            return string.Empty;
        }
    }
}

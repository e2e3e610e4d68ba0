/*
 * Finds an IPv4 address for this machine by walking the network interfaces in the order the system
 * reports them and returning the first match as text. It returns null when none is found or
 * discovery throws.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MarketExplorerWinForms.Helpers
{
    public static class NetworkUtils
    {
        public static string? TryGetLocalIPv4()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    var ipProperties = nic.GetIPProperties();
                    foreach (var ip in ipProperties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        {
                            return ip.Address.ToString();
                        }
                    }
                }
            }
            catch
            {
                // Swallow network discovery errors and let the caller decide what to do.
            }

            return null;
        }
    }
}

using System.Net;
using System.Net.Sockets;

namespace Garrodex.Commerce.Clients.Licensing;

/// <summary>
/// Finds license servers by resolving host names through DNS. A host name may carry a port
/// ("host:port"); without one the server is reached on 443.
/// </summary>
public class DnsLicenseServerProvider(IEnumerable<string> hostNames) : ILicenseServerProvider
{
    private const int DefaultPort = 443;

    /// <summary>
    /// The servers of every configured host name, in list order.
    /// </summary>
    public async Task<IEnumerable<Uri>> GetLicenseServer(CancellationToken cancellationToken)
    {
        var servers = new List<Uri>();
        foreach (var hostName in hostNames)
            servers.AddRange(await GetLicenseServer(hostName, cancellationToken));
        return servers;
    }

    /// <summary>
    /// One server for each address of the name, in DNS order; an unresolvable name yields none.
    /// </summary>
    public async Task<IEnumerable<Uri>> GetLicenseServer(string domain, CancellationToken cancellationToken)
    {
        var separator = domain.LastIndexOf(':');
        var host = separator < 0 ? domain : domain[..separator];
        var port = separator < 0 ? DefaultPort : int.Parse(domain[(separator + 1)..]);

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
            return addresses.Select(address => new UriBuilder(Uri.UriSchemeHttps, address.ToString(), port).Uri).ToList();
        }
        catch (SocketException)
        {
            return [];
        }
    }
}

/*
 * Returns candidate license server URIs, either a default set or the set for a named domain.
 */
namespace Garrodex.Commerce.Clients.Licensing;

public interface ILicenseServerProvider
{
    Task<IEnumerable<Uri>> GetLicenseServer(CancellationToken cancellationToken);
    Task<IEnumerable<Uri>> GetLicenseServer(string domain, CancellationToken cancellationToken);
}

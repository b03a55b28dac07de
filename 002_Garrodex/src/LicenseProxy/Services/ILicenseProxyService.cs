/*
 * Forwards a raw request body and its content type, returning a ProxyResponse.
 */
namespace Garrodex.LicenseProxy.Services;

public interface ILicenseProxyService
{
    Task<ProxyResponse> ForwardAsync(Stream requestBody, string? contentType, CancellationToken cancellationToken);
}

namespace Garrodex.LicenseProxy.Services;

/// <summary>
/// An upstream answer as the client gets it: status code, raw body and content type.
/// </summary>
public record ProxyResponse(int StatusCode, byte[] Body, string? ContentType);

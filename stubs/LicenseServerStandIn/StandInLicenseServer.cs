// STAND-IN for the upstream license server, which cannot be had here. It is not the real server:
// it serves HTTPS with a self-signed certificate that it makes at start (localhost, 127.0.0.1, ::1),
// writes that certificate as PEM to the --pem file (for the proxy's UpstreamCaCertificateFile),
// and refuses every license request with 403.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrodex.Stubs.LicenseServerStandIn;

public static class StandInLicenseServer
{
    public const string RefusalText = "License request refused by the stand-in license server";

    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>
    /// Takes --urls (https) and --pem (where the certificate's PEM is written).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Only the command line configures the stand-in, not an appsettings.json lying beside it.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddCommandLine(args);
        var certificate = CreateSelfSignedCertificate();
        File.WriteAllText(builder.Configuration["pem"] ?? "standin-ca.pem", certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

        var app = builder.Build();
        app.MapPost("/api/licensing", () => Results.Text(RefusalText, statusCode: StatusCodes.Status403Forbidden));
        return app;
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));

        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        // A PKCS#12 round trip gives a key that every platform's TLS stack accepts.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}

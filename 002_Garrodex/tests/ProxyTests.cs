/*
 * End-to-end tests that run the proxy in-process through WebApplicationFactory against a
 * StandInLicenseServer shared by the class through StandInFixture. Proxy builds a factory from
 * "key=value" settings. The helpers find a refusing local port, post a license request, read the
 * health JSON's upstream object and make a short-lived certificate.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Garrodex.Commerce.Clients.Licensing;
using Garrodex.LicenseProxy.Services;
using Garrodex.Stubs.LicenseServerStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Environment variables are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garrodex.LicenseProxy.Tests;

/// <summary>
/// Starts one StandInLicenseServer on a system-chosen port for all tests of the class and deletes
/// its PEM file afterwards; the tests pass PemPath as the upstream CA file.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public string PemPath { get; } = Path.Combine(Path.GetTempPath(), $"standin-{Guid.NewGuid():N}.pem");
    private WebApplication _app = null!;

    /// <summary>
    /// Valid only after InitializeAsync; the port is the one actually bound, read from the app's
    /// first URL.
    /// </summary>
    public string HostName => $"localhost:{new Uri(_app.Urls.First()).Port}";

    public async Task InitializeAsync()
    {
        _app = StandInLicenseServer.Create(["--urls", "https://127.0.0.1:0", "--pem", PemPath]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        File.Delete(PemPath);
    }
}

public class ProxyTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private const string Hostnames = "DnsSettings:ConcurrencyVolumeLicenseHostname";

    /// <summary>
    /// Each setting is split at its first '=', so values may contain '='; for example "A=b=c" gives
    /// key "A" and value "b=c". A repeated key makes ToDictionary throw.
    /// </summary>
    private static WebApplicationFactory<Program> Proxy(params string[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(web => web.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(settings.Select(s => s.Split('=', 2))
                .ToDictionary(pair => pair[0], pair => (string?)pair[1]))));

    /// <summary>
    /// Points the proxy at the fixture's PEM so that upstream TLS to the StandInLicenseServer can
    /// validate.
    /// </summary>
    private string CaFile => $"LicenseProxy:Ssl:UpstreamCaCertificateFile={standIn.PemPath}";

    /// <summary>
    /// Gets a free port from the system and releases it, so a connection to it is normally refused.
    /// </summary>
    private static string ClosedHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"localhost:{port}";
    }

    private static Task<HttpResponseMessage> PostLicense(WebApplicationFactory<Program> proxy) =>
        proxy.CreateClient().PostAsync("/api/licensing",
            new StringContent("{\"seat\":1}", Encoding.UTF8, "application/json"));

    private static async Task<JsonElement> Upstream(HttpResponseMessage health) =>
        JsonDocument.Parse(await health.Content.ReadAsStringAsync()).RootElement.GetProperty("upstream");

    /// <summary>
    /// The certificate is valid from a day ago until a day from now, so it is valid while the test
    /// runs.
    /// </summary>
    private static X509Certificate2 SelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest("CN=proxy-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Variables are cleared in finally, also when the test fails, so later tests do not see them.
    /// </summary>
    private static async Task WithEnvironment(Dictionary<string, string> variables, Func<Task> test)
    {
        foreach (var (name, value) in variables)
            Environment.SetEnvironmentVariable(name, value);
        try { await test(); }
        finally
        {
            foreach (var name in variables.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public async Task Forward_ReturnsTheUpstreamAnswerAsIs()
    {
        using var proxy = Proxy($"{Hostnames}:0={standIn.HostName}", CaFile);

        var response = await PostLicense(proxy);

        // The 403, its body and its content type reach the client unchanged.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal(StandInLicenseServer.RefusalText, await response.Content.ReadAsStringAsync());
        Assert.Equal("text/plain; charset=utf-8", response.Content.Headers.ContentType?.ToString());
    }

    [Fact]
    public async Task Forward_TriesTheNextServerOnlyWhenOneIsUnreachable()
    {
        // Index 0 refuses connections and index 1 answers, so the 403 proves that the proxy moved
        // on to the second server.
        using var failover = Proxy($"{Hostnames}:0={ClosedHost()}", $"{Hostnames}:1={standIn.HostName}", CaFile);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostLicense(failover)).StatusCode);

        // With only the refusing host, and below with a name DNS cannot resolve, the proxy answers
        // 502 with messages that tell the two cases apart.
        using var unreachable = Proxy($"{Hostnames}:0={ClosedHost()}");
        var allFailed = await PostLicense(unreachable);
        Assert.Equal(HttpStatusCode.BadGateway, allFailed.StatusCode);
        Assert.Contains("all upstream license servers unreachable", await allFailed.Content.ReadAsStringAsync());

        using var unresolvable = Proxy($"{Hostnames}:0=no-such-license-server.invalid");
        var noneFound = await PostLicense(unresolvable);
        Assert.Equal(HttpStatusCode.BadGateway, noneFound.StatusCode);
        Assert.Contains("no upstream license servers found via DNS", await noneFound.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Health_CountsRequestsAndReportsTheUpstream()
    {
        using var proxy = Proxy($"{Hostnames}:0={standIn.HostName}", CaFile);
        // One forwarded request makes the counts below 1, 0 and 1.
        await PostLicense(proxy);

        var health = await proxy.CreateClient().GetAsync("/health");
        var upstream = await Upstream(health);

        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Equal("Healthy", upstream.GetProperty("status").GetString());
        Assert.Equal(1, upstream.GetProperty("totalRequests").GetInt64());
        // The stand-in's 403 is passed on, and counted as a failure.
        Assert.Equal(0, upstream.GetProperty("successfulRequests").GetInt64());
        Assert.Equal(1, upstream.GetProperty("failedRequests").GetInt64());

        // A refused connection turns the health check into a 503 with an error.
        using var down = Proxy($"{Hostnames}:0={ClosedHost()}");
        var unhealthy = await down.CreateClient().GetAsync("/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unhealthy.StatusCode);
        Assert.NotNull((await Upstream(unhealthy)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task UpstreamTls_FailsWithoutTheCaAndReportsTheSslError()
    {
        // Without CaFile, the StandInLicenseServer's certificate fails validation, and the chain
        // error text reaches sslError.
        using var proxy = Proxy($"{Hostnames}:0={standIn.HostName}");

        var health = await proxy.CreateClient().GetAsync("/health");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, health.StatusCode);
        Assert.Contains("UntrustedRoot", (await Upstream(health)).GetProperty("sslError").GetString());
    }

    [Fact]
    public async Task UpstreamProxyAddress_CarriesTheForwardedRequest()
    {
        // The upstream itself is reachable, but the configured proxy port refuses connections, so
        // the 502 shows that the forwarded request went through the proxy.
        using var proxy = Proxy($"{Hostnames}:0={standIn.HostName}", CaFile,
            $"LicenseProxy:ProxyAddress=http://{ClosedHost()}");

        Assert.Equal(HttpStatusCode.BadGateway, (await PostLicense(proxy)).StatusCode);
    }

    [Fact]
    public Task EnvironmentVariable_OverridesTheJsonFiles() =>
        // The shipped appsettings.json sets DangerousAcceptAnyServerCertificate to false.
        WithEnvironment(new() { ["LICENSE_PROXY_ACCEPT_ANY_CERT"] = "true" }, async () =>
        {
            // CaFile is left out, so without the variable this setup fails like
            // UpstreamTls_FailsWithoutTheCaAndReportsTheSslError; the OK shows that the variable
            // took effect.
            using var proxy = Proxy($"{Hostnames}:0={standIn.HostName}");
            Assert.Equal(HttpStatusCode.OK, (await proxy.CreateClient().GetAsync("/health")).StatusCode);
        });

    [Fact]
    public async Task HttpsEndpoint_UsesTheConfiguredPfx()
    {
        using var certificate = SelfSignedCertificate();
        var pfxPath = Path.GetTempFileName();
        // The PFX goes to a temp file and reaches the proxy only through the two
        // LICENSE_PROXY_CERT_* variables.
        await File.WriteAllBytesAsync(pfxPath, certificate.Export(X509ContentType.Pfx, "secret"));

        await WithEnvironment(new() { ["LICENSE_PROXY_CERT_FILE"] = pfxPath, ["LICENSE_PROXY_CERT_PASSWORD"] = "secret" }, async () =>
        {
            using var proxy = Proxy($"{Hostnames}:0={standIn.HostName}", CaFile,
                "Kestrel:Endpoints:Http:Url=http://127.0.0.1:0", "Kestrel:Endpoints:Https:Url=https://127.0.0.1:0");
            // Switches the factory to Kestrel so that the Https endpoint listens on a real port.
            proxy.UseKestrel();
            proxy.StartServer();
            // The https address is read from the server's bound addresses, since port 0 was
            // requested.
            var httpsAddress = proxy.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()!.Addresses.Single(a => a.StartsWith("https"));

            string? presented = null;
            // The callback records the presented certificate's thumbprint and accepts the
            // connection whenever one was presented, since the self-signed certificate has no
            // trusted chain.
            using var client = new HttpClient(new SocketsHttpHandler
            {
                SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => (presented = (cert as X509Certificate2)?.Thumbprint) != null }
            });
            var health = await client.GetAsync($"{httpsAddress}/health");

            Assert.Equal(HttpStatusCode.OK, health.StatusCode);
            Assert.Equal(certificate.Thumbprint, presented);
        });
        File.Delete(pfxPath);
    }

    [Fact]
    public async Task CertificateLoader_ReadsPfxAndPemOrDer()
    {
        using var certificate = SelfSignedCertificate();
        var path = Path.GetTempFileName();
        try
        {
            // One temp path is reused: first a PFX with its private key, then the same certificate
            // as PEM and as DER without a key, each matched by thumbprint.
            await File.WriteAllBytesAsync(path, certificate.Export(X509ContentType.Pfx, "pw"));
            using (var pfx = CertificateLoader.LoadFromFile(path, "pw"))
                Assert.True(pfx.HasPrivateKey);

            await File.WriteAllTextAsync(path, certificate.ExportCertificatePem());
            using (var pem = CertificateLoader.LoadCaCertificate(path))
                Assert.Equal(certificate.Thumbprint, pem.Thumbprint);

            await File.WriteAllBytesAsync(path, certificate.Export(X509ContentType.Cert));
            using (var der = CertificateLoader.LoadCaCertificate(path))
                Assert.Equal(certificate.Thumbprint, der.Thumbprint);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DnsProvider_KeepsListOrderAndPorts()
    {
        // The unresolvable name yields nothing, followed by localhost:8443 and localhost on the
        // default port 443.
        var provider = new DnsLicenseServerProvider(["no-such-license-server.invalid", "localhost:8443", "localhost"]);

        var servers = (await provider.GetLicenseServer(CancellationToken.None)).ToList();

        Assert.NotEmpty(servers);
        Assert.All(servers, server => Assert.Equal(Uri.UriSchemeHttps, server.Scheme));
        var ports = servers.Select(server => server.Port).ToList();
        // OrderByDescending is stable, so it equals the original only if every 8443 comes before
        // every 443; for example, [8443, 8443, 443, 443] passes and [443, 8443] fails.
        Assert.Equal(ports.OrderByDescending(port => port == 8443), ports);
        Assert.Contains(443, ports);
        Assert.Contains(8443, ports);
    }
}

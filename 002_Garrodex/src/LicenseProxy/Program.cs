/*
 * Hosts the license proxy as a web app that can also run as a Windows service. The LicenseProxy
 * and Ssl configuration sections are bound to options, which feed both the upstream HttpClient
 * handler and the Kestrel Https certificate. POST /api/licensing hands the request to
 * ILicenseProxyService and copies its answer back. GET /health probes the servers found through
 * DNS with the same named client and reports ProxyMetrics.
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Garrodex.Commerce.Clients.Licensing;
using Garrodex.LicenseProxy.Configuration;
using Garrodex.LicenseProxy.Services;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

// As a Windows service the working folder is System32, so the content root is the program's own.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null
});

// The data folder's file is where the configuration tool saves; LICENSE_PROXY_* variables override both files.
builder.Configuration
    .AddJsonFile(Path.Combine(LicenseProxyPaths.GetDataPath(), "appsettings.json"), optional: true)
    .AddLicenseProxyEnvironmentVariables();
// UseWindowsService has no effect when the process is not started as a service, so the same build
// also runs from a console or in tests.
builder.Host.UseWindowsService(options => options.ServiceName = LicenseProxyPaths.ServiceName);

builder.Services.Configure<LicenseProxyOptions>(builder.Configuration.GetSection(LicenseProxyOptions.SectionName));
builder.Services.Configure<SslOptions>(builder.Configuration.GetSection(SslOptions.SectionName));
builder.Services.AddSingleton<ProxyMetrics>();
builder.Services.AddSingleton<ILicenseProxyService, LicenseProxyService>();
// The list is read once, when the singleton is first resolved. Its entries come from indexed keys
// such as ConcurrencyVolumeLicenseHostname:0, and a missing key gives an empty list.
builder.Services.AddSingleton<ILicenseServerProvider>(services => new DnsLicenseServerProvider(
    services.GetRequiredService<IConfiguration>()
        .GetSection($"{LicenseProxyConfigurationCore.DnsSettingsSection}:ConcurrencyVolumeLicenseHostname")
        .Get<string[]>() ?? []));
// The health check creates clients by this same name, so its probes use this handler's upstream
// proxy and certificate rules.
builder.Services.AddHttpClient(LicenseProxyService.HttpClientName)
    .ConfigurePrimaryHttpMessageHandler(services => CreateUpstreamHandler(
        services.GetRequiredService<IOptions<LicenseProxyOptions>>().Value,
        services.GetRequiredService<IOptions<SslOptions>>().Value));

// The HTTPS endpoint, when configured, gets its certificate from the Ssl section.
builder.WebHost.ConfigureKestrel((context, kestrel) => kestrel
    .Configure(context.Configuration.GetSection("Kestrel"))
    .Endpoint("Https", endpoint =>
    {
        // Taken from the built container, so it sees the Ssl values from every configuration
        // source; without a certificate, the endpoint's HTTPS options are left as they are.
        var ssl = kestrel.ApplicationServices.GetRequiredService<IOptions<SslOptions>>().Value;
        if (ssl.HasCertificate)
            endpoint.HttpsOptions.ServerCertificate = LoadServerCertificate(ssl);
    }));

var app = builder.Build();

app.MapPost("/api/licensing", async (HttpContext context, ILicenseProxyService proxy) =>
{
    var response = await proxy.ForwardAsync(context.Request.Body, context.Request.ContentType, context.RequestAborted);
    // Status and content type are set before the body is written, because writing the body starts
    // the response.
    context.Response.StatusCode = response.StatusCode;
    context.Response.ContentType = response.ContentType;
    await context.Response.Body.WriteAsync(response.Body, context.RequestAborted);
});

app.MapGet("/health", async (ILicenseServerProvider provider, IHttpClientFactory httpClientFactory,
    ProxyMetrics metrics, CancellationToken cancellationToken) =>
{
    var healthy = false;
    string description = "No upstream license servers found via DNS";
    // With no servers the loop never runs, and the 503 reports this text as both description and
    // error.
    string? error = description, sslError = null;

    // The upstream is healthy as soon as one server answers with any HTTP status.
    foreach (var server in await provider.GetLicenseServer(cancellationToken))
    {
        try
        {
            // Any status counts as an answer, even 403 or 500; only a failed request moves on to
            // the next server.
            using var response = await httpClientFactory.CreateClient(LicenseProxyService.HttpClientName)
                .GetAsync(server, cancellationToken);
            (healthy, description, error, sslError) = (true, $"Upstream {server} answered {(int)response.StatusCode}", null, null);
            break;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            description = "All upstream license servers unreachable";
            error = ex.Message;
            // A rejected upstream certificate arrives as an HttpRequestException wrapping an
            // AuthenticationException, whose message the tests check for UntrustedRoot.
            sslError = ex.InnerException is AuthenticationException tlsFailure ? tlsFailure.Message : null;
        }
    }

    return Results.Json(new
    {
        upstream = new
        {
            status = healthy ? "Healthy" : "Unhealthy",
            description,
            error,
            sslError,
            totalRequests = metrics.TotalRequests,
            successfulRequests = metrics.SuccessfulRequests,
            failedRequests = metrics.FailedRequests
        }
    }, statusCode: healthy ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable);
});

app.Run();

// A certificate file wins over the store. In the store, a thumbprint wins over the subject name,
// and validOnly false lets certificates that fail chain validation be chosen too.
static X509Certificate2 LoadServerCertificate(SslOptions ssl)
{
    if (!string.IsNullOrEmpty(ssl.CertificateFile))
        return CertificateLoader.LoadFromFile(ssl.CertificateFile, ssl.CertificatePassword);

    using var store = new X509Store(ssl.CertificateStoreName, ssl.CertificateStoreLocation);
    store.Open(OpenFlags.ReadOnly);
    var found = string.IsNullOrEmpty(ssl.CertificateStoreThumbprint)
        ? store.Certificates.Find(X509FindType.FindBySubjectName, ssl.CertificateStoreSubject!, validOnly: false)
        : store.Certificates.Find(X509FindType.FindByThumbprint, ssl.CertificateStoreThumbprint, validOnly: false);
    // The first match is used; no match throws, naming the store location and name that were
    // searched.
    return found.Count > 0
        ? found[0]
        : throw new InvalidOperationException($"No certificate found in the {ssl.CertificateStoreLocation}/{ssl.CertificateStoreName} store");
}

static SocketsHttpHandler CreateUpstreamHandler(LicenseProxyOptions options, SslOptions ssl)
{
    var handler = new SocketsHttpHandler();
    // Credentials are attached only when a proxy user name is set.
    if (!string.IsNullOrEmpty(options.ProxyAddress))
    {
        handler.Proxy = new WebProxy(options.ProxyAddress)
        {
            Credentials = options.ProxyUsername is null ? null : new NetworkCredential(options.ProxyUsername, options.ProxyPassword)
        };
    }

    if (options.DangerousAcceptAnyServerCertificate)
    {
        handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
    }
    else if (!string.IsNullOrEmpty(ssl.UpstreamCaCertificateFile))
    {
        // The upstream certificate must chain to the private CA; its name must still match.
        var caCertificate = CertificateLoader.LoadCaCertificate(ssl.UpstreamCaCertificateFile);
        // The CA is loaded once, when the handler is created, and reused by every TLS handshake
        // this callback checks.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
        {
            if (errors == SslPolicyErrors.None)
                return true;
            // Only chain problems are retried against the CA; a name mismatch, or a certificate of
            // another type, is refused outright.
            if (certificate is not X509Certificate2 serverCertificate || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                return false;

            using var chain = new X509Chain();
            // CustomRootTrust makes the given CA the only trusted root for this check, and
            // revocation is not checked.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(serverCertificate);
        };
    }

    return handler;
}

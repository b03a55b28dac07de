/*
 * Forwards a licensing request body to upstream license servers in turn and returns the first HTTP
 * response received, whatever its status. The server list comes from the provider, and each server
 * gets the buffered body POSTed to its api/licensing path with the caller's content type.
 * Connection failures and timeouts move on to the next server. An empty list or a run of failures
 * yields a plain-text 502, and metrics note a success or failure.
 */
using System.Net.Http.Headers;
using Garrodex.Commerce.Clients.Licensing;
using Microsoft.Extensions.Logging;

namespace Garrodex.LicenseProxy.Services;

public class LicenseProxyService(
    IHttpClientFactory httpClientFactory,
    ILicenseServerProvider licenseServerProvider,
    ProxyMetrics metrics,
    ILogger<LicenseProxyService> logger) : ILicenseProxyService
{
    public const string HttpClientName = "LicenseProxyUpstream";

    public async Task<ProxyResponse> ForwardAsync(Stream requestBody, string? contentType,
        CancellationToken cancellationToken)
    {
        var serverList = (await licenseServerProvider.GetLicenseServer(cancellationToken)).ToList();
        if (serverList.Count == 0)
        {
            metrics.RecordFailure();
            logger.LogError("No upstream license servers found via DNS");
            return new ProxyResponse(502,
                "Bad Gateway: no upstream license servers found via DNS"u8.ToArray(),
                "text/plain");
        }

        // The body is buffered once so every attempt can resend it in full without rewinding the
        // incoming stream.
        using var bodyMs = new MemoryStream();
        await requestBody.CopyToAsync(bodyMs, cancellationToken);
        var bodyBytes = bodyMs.ToArray();

        foreach (var server in serverList)
        {
            var requestUrl = new Uri(server, "api/licensing");
            logger.LogDebug("Forwarding license request to {Url}", requestUrl);

            var httpClient = httpClientFactory.CreateClient(HttpClientName);

            // A fresh content over the same bytes is built per attempt, because the using disposes
            // it when the attempt ends.
            using var content = new StreamContent(new MemoryStream(bodyBytes));
            if (contentType is not null)
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);

            try
            {
                using var response =
                    await httpClient.PostAsync(requestUrl, content, cancellationToken);

                var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                var responseContentType = response.Content.Headers.ContentType?.ToString();

                logger.LogDebug("Upstream {Server} responded with {StatusCode}", server, (int)response.StatusCode);

                // Error statuses are not retried: a 500 from the first server ends the loop and
                // reaches the caller.
                if (response.IsSuccessStatusCode)
                    metrics.RecordSuccess();
                else
                    metrics.RecordFailure();

                return new ProxyResponse((int)response.StatusCode, responseBody, responseContentType);
            }
            catch (HttpRequestException ex)
            {
                logger.LogWarning(ex, "Failed to reach upstream at {Url}, trying next server", requestUrl);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates timeouts from caller cancellation, which propagates with no
                // further servers tried and no metric recorded.
                logger.LogWarning(ex, "Upstream request timed out for {Url}, trying next server", requestUrl);
            }
        }

        metrics.RecordFailure();
        logger.LogError("All upstream license servers failed");
        return new ProxyResponse(502,
            "Bad Gateway: all upstream license servers unreachable"u8.ToArray(),
            "text/plain");
    }
}

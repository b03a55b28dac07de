/*
 * Checks the configuration tool's save and load path, and ConfigurationService's path rules,
 * against the real appsettings.json in the data folder. The constructor takes a snapshot of the
 * file, and Dispose restores it or deletes a file the test created. Each test writes through
 * SaveTo, SaveConfig or Save and reads back through the same service.
 */
using System.Text.Json.Nodes;
using Garrodex.LicenseProxy.ConfigTool.Services;
using Garrodex.LicenseProxy.ConfigTool.ViewModels;

namespace Garrodex.LicenseProxy.ConfigTool.Tests;

/// <summary>
/// These tests write the data folder's appsettings.json, so they run one at a time and put the
/// file back as it was.
/// </summary>
[Collection("data folder")]
public sealed class ConfigToolTests : IDisposable
{
    private readonly ConfigurationService _service = new();
    private readonly string? _original;

    public ConfigToolTests()
    {
        // xUnit creates the class anew for each test, so each test gets its own snapshot; null
        // records that no file existed.
        _original = File.Exists(_service.ConfigFilePath) ? File.ReadAllText(_service.ConfigFilePath) : null;
    }

    public void Dispose()
    {
        if (_original is not null)
            File.WriteAllText(_service.ConfigFilePath, _original);
        else if (File.Exists(_service.ConfigFilePath))
            File.Delete(_service.ConfigFilePath);
    }

    [Fact]
    public void SavePath_WritesWhatThePagesHoldAndLoadsItBack()
    {
        // "abc" is not a number, so it is saved as 60 and read back as the text "60".
        var network = new NetworkViewModel { Url = "https://licensing.test/", KeepaliveInterval = "45", DefaultProbeEnabled = true, LicenseCacheTimeoutMinutes = "abc" };
        network.AddDomainNameCommand.Execute(null);
        network.DomainNames[0].Value = "license.test:8443";
        // The second row is left blank so the reload can show that it was not written.
        network.AddDomainNameCommand.Execute(null);
        var ssl = new SslViewModel { HttpsEnabled = true, HttpsPort = 7443, CertificateStoreSubject = "CN=proxy", UpstreamCaCertificateFile = "" };

        var config = _service.LoadConfig();
        network.SaveTo(_service, config);
        ssl.SaveTo(_service, config);
        _service.SaveConfig(config);

        // These are new view models, so every asserted value must have come through the file.
        var loadedNetwork = new NetworkViewModel();
        var loadedSsl = new SslViewModel();
        var loaded = _service.LoadConfig();
        loadedNetwork.LoadFrom(_service, loaded);
        loadedSsl.LoadFrom(_service, loaded);

        Assert.Equal("https://licensing.test/", loadedNetwork.Url);
        Assert.Equal("45", loadedNetwork.KeepaliveInterval);
        Assert.True(loadedNetwork.DefaultProbeEnabled);
        Assert.Equal("60", loadedNetwork.LicenseCacheTimeoutMinutes);
        // The blank row is dropped.
        Assert.Equal(["license.test:8443"], loadedNetwork.DomainNames.Select(item => item.Value));
        Assert.True(loadedSsl.HttpsEnabled);
        Assert.Equal(7443, loadedSsl.HttpsPort);
        Assert.Equal("CN=proxy", loadedSsl.CertificateStoreSubject);
    }

    [Fact]
    public void SslSaveTo_RemovesTheHttpsEndpointWhenHttpsIsOff()
    {
        var config = JsonNode.Parse("""{"Kestrel":{"Endpoints":{"Http":{"Url":"http://+:5080"},"Https":{"Url":"https://+:5443"}}},"LicenseProxy":{"Ssl":{"CertificateFile":"a.pfx"}}}""")!;

        // With HTTPS off, the expected result keeps the Http endpoint and the upstream CA file but
        // drops the Https endpoint URL and the server certificate file.
        new SslViewModel { HttpsEnabled = false, UpstreamCaCertificateFile = "ca.pem" }.SaveTo(_service, config);

        Assert.Null(_service.GetValue(config, "Kestrel:Endpoints:Https:Url"));
        Assert.Equal("http://+:5080", _service.GetValue(config, "Kestrel:Endpoints:Http:Url"));
        Assert.Null(_service.GetValue(config, "LicenseProxy:Ssl:CertificateFile"));
        Assert.Equal("ca.pem", _service.GetValue(config, "LicenseProxy:Ssl:UpstreamCaCertificateFile"));
    }

    [Fact]
    public void SslValidate_RefusesWithoutCertificateAndWarnsOnMissingFile()
    {
        // Having no certificate source is an error, a certificate file that does not exist only
        // warns with its path, and a store thumbprint alone passes without a warning.
        Assert.False(new SslViewModel { HttpsEnabled = true }.Validate(out var error, out _));
        Assert.NotNull(error);

        Assert.True(new SslViewModel { HttpsEnabled = true, CertificateFile = "/no/such/file.pfx" }.Validate(out error, out var warning));
        Assert.Null(error);
        Assert.Contains("/no/such/file.pfx", warning);

        Assert.True(new SslViewModel { HttpsEnabled = true, CertificateStoreThumbprint = "AB12" }.Validate(out _, out warning));
        Assert.Null(warning);
    }

    [Fact]
    public void PathRules_CreateNestedRemoveAndTolerateWrongTypes()
    {
        var config = new JsonObject();

        // SetValue creates A and B along the way, removing the absent X:Y changes nothing, and
        // reading the number 5 as a bool gives null instead of throwing.
        _service.SetValue(config, "A:B:C", 5);
        _service.SetValue(config, "A:B:D", "text");
        _service.RemoveSection(config, "A:B:D");
        _service.RemoveSection(config, "X:Y");

        Assert.Equal("""{"A":{"B":{"C":5}}}""", config.ToJsonString());
        Assert.Null(_service.GetBoolValue(config, "A:B:C"));
        Assert.Null(_service.GetIntValue(config, "A:Missing"));
    }

    [Fact]
    public void Save_ReplacesSuppliedSectionsAndKeepsTheOthers()
    {
        _service.SaveConfig(JsonNode.Parse("""{"Keep":{"X":1},"DnsSettings":{"Old":true},"Dropped":null}""")!);

        // Only ConcurrencyVolumeLicenseHostname is supplied, yet DnsSettings:Old is expected to be
        // gone while Keep survives, and the null-valued Dropped key does not come back.
        _service.Save(new Dictionary<string, JsonNode?> { ["DnsSettings:ConcurrencyVolumeLicenseHostname"] = new JsonArray("a.test") });

        var saved = _service.Load();
        Assert.Equal(1, saved["Keep"]!["X"]!.GetValue<int>());
        Assert.Equal("""{"ConcurrencyVolumeLicenseHostname":["a.test"]}""", saved["DnsSettings"]!.ToJsonString());
        Assert.False(saved.ContainsKey("Dropped"));
    }
}

// Local stand-in for Google Drive, pCloud, the National Weather Service and the licence beacon, so the
// player's sync, weather and beacon jobs run on a machine that cannot reach them. start.sh makes the
// certificate, trusts it and points the real host names at 127.0.0.1; the product code is unchanged.
// Usage: Signage.Stubs <data folder> <server cert.pem> <server key.pem>, or Signage.Stubs --hosts
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Signage.Stubs;

if (args is ["--hosts"])
{
    Console.WriteLine(string.Join(' ', Beacon.AllHosts));
    return 0;
}

if (args.Length != 3 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: Signage.Stubs <data folder> <server cert.pem> <server key.pem>");
    return 2;
}

var data = new DataFolder(args[0]);
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
WebApplication app = builder.Build();

GoogleDriveStub.Map(app, data);
PCloudStub.Map(app, data);
WeatherStub.Map(app, data);

// The licence beacon never vouches for anything here: every request to its host is refused.
app.Map("/{**path}", () => Results.Text("Forbidden: local licence beacon stand-in", statusCode: 403))
    .RequireHost(Beacon.Host);

await app.RunAsync();
return 0;

/// <summary>The licence beacon host and the full host list the certificate must name.</summary>
internal static class Beacon
{
    /// <summary>The host of HttpBeaconClient.BeaconEndpoint.</summary>
    public const string Host = "licensing.vendor.example";

    /// <summary>Every host this stand-in answers for.</summary>
    public static string[] AllHosts => [.. GoogleDriveStub.Hosts, .. PCloudStub.Hosts, WeatherStub.Host, Host];
}

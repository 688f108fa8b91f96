using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZalneRex.Core.Licensing;

public sealed class DeviceLicense
{
    public string ServerUrl { get; set; } = "";
    public string LicenseToken { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>Until then the device counts as licensed when the server cannot be reached.</summary>
    public DateTimeOffset? OfflineLeaseUntil { get; set; }
}

/// <summary>
/// Keeps this device's licence in &lt;CommonApplicationData&gt;/ZalneRex/device-license.json and
/// talks to the licence server. The setting ZALNEREX_SERVER_URL (environment) replaces the
/// server address.
/// </summary>
public static class DeviceLicenseStore
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalneRex", "device-license.json");

    /// <summary>Null when no licence is stored.</summary>
    public static DeviceLicense? Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<DeviceLicense>(File.ReadAllText(FilePath)) : null;

    /// <summary>A refusal gives false with the server's message; a network failure throws.</summary>
    public static async Task<(bool, string, DeviceLicense?)> RedeemAsync(string serverUrl, string code, string deviceName)
    {
        serverUrl = ServerAddress(serverUrl);
        var (ok, message, reply) = await PostAsync(serverUrl, "redeem", new { Code = code, DeviceName = deviceName });
        if (!ok)
        {
            return (false, message, null);
        }

        var license = new DeviceLicense { ServerUrl = serverUrl, LicenseToken = reply!.LicenseToken, DeviceName = deviceName, OfflineLeaseUntil = reply.OfflineLeaseUntil };
        Save(license);
        return (true, message, license);
    }

    /// <summary>A refusal gives false with the server's message; a network failure throws.</summary>
    public static async Task<(bool, string, DeviceLicense?)> ValidateAsync(DeviceLicense license)
    {
        var (ok, message, reply) = await PostAsync(ServerAddress(license.ServerUrl), "validate", new { license.LicenseToken });
        if (!ok)
        {
            return (false, message, null);
        }

        license.OfflineLeaseUntil = reply!.OfflineLeaseUntil ?? license.OfflineLeaseUntil;
        Save(license);
        return (true, message, license);
    }

    public static bool HasOfflineLease(DeviceLicense license, DateTimeOffset now) => license.OfflineLeaseUntil > now;

    private static string ServerAddress(string serverUrl) =>
        Environment.GetEnvironmentVariable("ZALNEREX_SERVER_URL") is { Length: > 0 } setting ? setting : serverUrl;

    private static async Task<(bool, string, ServerReply?)> PostAsync(string serverUrl, string call, object body)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync($"{serverUrl.TrimEnd('/')}/api/devices/{call}", content);
        string text = await response.Content.ReadAsStringAsync();
        ServerReply? reply = null;
        try
        {
            reply = JsonSerializer.Deserialize<ServerReply>(text);
        }
        catch (JsonException)
        {
            // A reply that is not JSON is reported by its status below.
        }

        string message = string.IsNullOrWhiteSpace(reply?.Message) ? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}." : reply!.Message!;
        return (response.IsSuccessStatusCode && reply is not null, message, reply);
    }

    private static void Save(DeviceLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(license));
    }

    private sealed class ServerReply
    {
        public string? Message { get; set; }
        public string LicenseToken { get; set; } = "";
        public DateTimeOffset? OfflineLeaseUntil { get; set; }
    }
}

using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ScreenRecorder;

/// <summary>
/// Calls to the activation server: JSON with the device id and key posted to LicenseService.GetApiBaseUrl(),
/// answered with ok, error, token and url. A failed call comes back as an answer, never as an exception.
/// </summary>
internal static class ActivationApi
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static Task<ServerResponse> ActivateAsync(string deviceId, string key) => PostAsync("activate", deviceId, key, null);

    public static Task<ServerResponse> DeactivateAsync(string deviceId, string key) => PostAsync("deactivate", deviceId, key, null);

    /// <summary>Asks for the address of the renewal page in the given language ("en" or "ru").</summary>
    public static Task<ServerResponse> RenewLinkAsync(string deviceId, string key, string language) => PostAsync("renew", deviceId, key, language);

    private static async Task<ServerResponse> PostAsync(string action, string deviceId, string key, string? language)
    {
        var request = new Dictionary<string, string> { ["device"] = deviceId, ["key"] = key };
        if (language != null) request["language"] = language;
        string reply;
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Client.PostAsync(LicenseService.GetApiBaseUrl() + action, content).ConfigureAwait(false);
            reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error("Activation server unreachable (" + action + ")", ex);
            return new ServerResponse(false, "unreachable", null, null);
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(reply);
            JsonElement root = document.RootElement;
            return new ServerResponse(root.GetProperty("ok").GetBoolean(), Text(root, "error"), Text(root, "token"), Text(root, "url"));
        }
        catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
        {
            Logger.Error("Activation server gave an answer that is not one (" + action + "): " + reply, ex);
            return new ServerResponse(false, "bad_answer", null, null);
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

namespace ScreenRecorder;

/// <summary>
/// The licence as the window sees it: Free with a recording limit, or Pro with a permit from the activation
/// server; activation and deactivation of this computer.
/// </summary>
internal static class AppInfo
{
    private static event Action? LicenseChanged;

    /// <summary>"expired" once a load found the stored permit past its grace days; null after ClearError.</summary>
    public static string? LastError { get; private set; }

    public static LicenseManager CreateLicenseManager() => GetLicense();

    public static LicenseManager GetLicense()
    {
        var license = new LicenseManager();
        if (license.GetStatus() == OutputKind.Trace) LastError = "expired";
        return license;
    }

    public static LicenseManager D() => GetLicense();

    /// <summary>The handler may be called from a thread other than the UI thread.</summary>
    public static void AddLicenseChanged(Action handler) => LicenseChanged += handler;

    public static bool CanPurchase() => !IsUnlimited();

    public static bool A() => CanPurchase();

    public static void ClearError() => LastError = null;

    /// <summary>The longest recording of the Free edition.</summary>
    public static TimeSpan FreeRecordingLimit() => TimeSpan.FromSeconds(60);

    /// <summary>True only for Pro: then the Free limit does not apply.</summary>
    public static bool IsUnlimited() => new LicenseManager().IsPro();

    /// <summary>A random id made on first use and kept in the config folder; null when it cannot be read or written.</summary>
    public static string? GetDeviceId()
    {
        string path = Path.Combine(AppPaths.UserConfigDirectory, "device-id.txt");
        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(AppPaths.UserConfigDirectory);
                File.WriteAllText(path, Guid.NewGuid().ToString("N"));
            }
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Logger.Error("Could not read the device id", ex);
            return null;
        }
    }

    /// <summary>
    /// Activates this computer with a normalized key. Only an accepted answer whose permit verifies is stored
    /// (key and permit); anything else leaves the licence as it was.
    /// </summary>
    public static async Task<ServerResponse> a(string key)
    {
        string? deviceId = GetDeviceId();
        if (deviceId == null) return new ServerResponse(false, "unreachable", null, null);
        ServerResponse response = await ActivationApi.ActivateAsync(deviceId, key).ConfigureAwait(false);
        if (!response.GetOk()) return response;
        if (LicenseService.ParsePermit(response.GetToken()) == null) return new ServerResponse(false, "bad_answer", null, null);
        Directory.CreateDirectory(AppPaths.UserConfigDirectory);
        File.WriteAllText(SettingsReader.LicenseKeyPath, key);
        File.WriteAllText(LicenseManager.PermitPath, response.GetToken());
        f();
        return response;
    }

    /// <summary>Deactivates this computer; once the server agrees, the stored key and permit are removed.</summary>
    public static async Task<ServerResponse> e()
    {
        string? deviceId = GetDeviceId();
        string? key = SettingsReader.GetLicenseKey();
        if (deviceId == null || key == null) return new ServerResponse(false, "not_activated", null, null);
        ServerResponse response = await ActivationApi.DeactivateAsync(deviceId, key).ConfigureAwait(false);
        if (!response.GetOk()) return response;
        File.Delete(LicenseManager.PermitPath);
        File.Delete(SettingsReader.LicenseKeyPath);
        f();
        return response;
    }

    /// <summary>Tells the listeners that the stored licence changed.</summary>
    public static void f() => LicenseChanged?.Invoke();
}

namespace ScreenRecorder;

/// <summary>The licence on this computer: the permit stored in the config folder and its state now.</summary>
internal sealed class LicenseManager
{
    private readonly Permit? permit;

    public LicenseManager()
    {
        permit = LicenseService.ParsePermit(File.Exists(PermitPath) ? File.ReadAllText(PermitPath).Trim() : null);
    }

    internal static string PermitPath => Path.Combine(AppPaths.UserConfigDirectory, "permit.txt");

    /// <summary>The stored permit, or null when there is none or it does not verify.</summary>
    public Permit? GetPermit() => permit;

    public OutputKind GetStatus() => LicenseService.GetPermitState(permit, DateTime.UtcNow);

    /// <summary>The permit when it is due for renewal, else null.</summary>
    public Permit? GetRenewal() => permit != null && LicenseService.NeedsRenewal(permit, DateTime.UtcNow) ? permit : null;

    /// <summary>Pro while the permit is valid or in its grace days.</summary>
    public bool IsPro() => GetStatus() is OutputKind.Debug or OutputKind.File;
}

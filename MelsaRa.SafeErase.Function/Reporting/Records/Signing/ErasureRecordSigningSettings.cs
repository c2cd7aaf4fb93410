using Microsoft.Win32;

using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

/// <summary>
/// Where a certificate preference and the timestamping settings for new records live – in policy
/// or as a machine setting. The paths are relative to a registry root (HKLM on the service's
/// machine), so both are testable without touching the real registry.
/// </summary>
public sealed class ErasureRecordSigningSettings
{
    public const string CertificateValueName = "RecordSigningCertificate";

    public const string TimestampingValueName = "RecordTimestamping";

    public const string TimestampUrlValueName = "RecordTimestampUrl";

    public ErasureRecordSigningSettings(RegistryKey root, string? policyPath, string? settingsPath)
    {
        Root = root ?? throw new ArgumentNullException(nameof(root));
        PolicyPath = policyPath;
        SettingsPath = settingsPath;
    }

    /// <summary>The settings on this computer, HKLM.</summary>
    public static ErasureRecordSigningSettings ForThisComputer()
        => new(Registry.LocalMachine,
            $"Software\\Policies\\{Constants.PublisherRegistryPath}\\{Constants.MajorAssemblyVersion}.0\\Settings",
            $"Software\\{Constants.PublisherRegistryPath}\\{Constants.MajorAssemblyVersion}\\Settings");

    public RegistryKey Root { get; }

    public string? PolicyPath { get; }

    public string? SettingsPath { get; }

    /// <summary>Preferred certificate thumbprint from policy (HKLM\…\Policies\…\Settings).</summary>
    public string? PolicyCertificate => Read(PolicyPath, CertificateValueName);

    /// <summary>Preferred certificate thumbprint from a machine setting (HKLM\…\Settings).</summary>
    public string? MachineCertificate => Read(SettingsPath, CertificateValueName);

    /// <summary>The effective preference – policy first; null when neither names a valid thumbprint.</summary>
    public string? EffectiveCertificate => EnterpriseCertificateProvider.NormalizeThumbprint(PolicyCertificate)
        ?? EnterpriseCertificateProvider.NormalizeThumbprint(MachineCertificate);

    /// <summary>Whether the preference is forced by policy, so account settings may not change it.</summary>
    public bool IsCertificateSetByPolicy => !string.IsNullOrWhiteSpace(PolicyCertificate);

    public void SetMachineCertificate(string? thumbprint)
    {
        using var key = Root.CreateSubKey(SettingsPath!, true);
        var normalized = EnterpriseCertificateProvider.NormalizeThumbprint(thumbprint);
        if (normalized is not null)
            key.SetValue(CertificateValueName, normalized, RegistryValueKind.String);
        else
            key.DeleteValue(CertificateValueName, false);
    }

    /// <summary>
    /// Whether the timestamping setting is forced by policy: either value counts as an
    /// override, as with the certificate.
    /// </summary>
    public bool IsTimestampSetByPolicy
        => ReadFlag(PolicyPath, TimestampingValueName) is not null || Read(PolicyPath, TimestampUrlValueName) is not null;

    /// <summary>
    /// Signatures carry an RFC 3161 time stamp when this is on: policy first (forced, as with the
    /// certificate), then the machine setting. Off by default.
    /// </summary>
    public bool TimestampingEnabled
        => ReadFlag(PolicyPath, TimestampingValueName) ?? ReadFlag(SettingsPath, TimestampingValueName) ?? false;

    /// <summary>The effective authority URL setting, policy first; validated by EffectiveTimestampUrl.</summary>
    public string? TimestampUrlSetting => Read(PolicyPath, TimestampUrlValueName) ?? Read(SettingsPath, TimestampUrlValueName);

    /// <summary>
    /// The authority endpoint in effect, or null while timestamping is disabled. An unset URL falls
    /// back to the DigiCert endpoint.
    /// </summary>
    public Uri? EffectiveTimestampUrl
    {
        get
        {
            if (!TimestampingEnabled)
                return null;

            return RecordTimestamping.ValidateUrl(TimestampUrlSetting ?? "http://timestamp.digicert.com");
        }
    }

    /// <summary>Sets timestamping on or off; an empty/whitespace URL removes the configured one.</summary>
    public void SetMachineTimestamping(bool enabled, string? url)
    {
        Uri? uri = string.IsNullOrWhiteSpace(url)
            ? null
            : RecordTimestamping.ValidateUrl(url) ?? throw new ArgumentException("Not an http or https URL.", nameof(url));

        using var key = Root.CreateSubKey(SettingsPath!, true);
        key.SetValue(TimestampingValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
        if (uri is not null)
            key.SetValue(TimestampUrlValueName, uri.ToString(), RegistryValueKind.String);
        else
            key.DeleteValue(TimestampUrlValueName, false);
    }

    /// <summary>
    /// A flag value: either an integer (0 = off, anything else = on) or a text "0"/"1" or
    /// "true"/"false". Null when absent or invalid.
    /// </summary>
    private bool? ReadFlag(string? path, string name)
    {
        try
        {
            using var key = Root.OpenSubKey(path!, false);
            return key?.GetValue(name) switch
            {
                int number => number != 0,
                string text when int.TryParse(text, out var number) => number != 0,
                string text when bool.TryParse(text, out var boolean) => boolean,
                _ => null
            };
        } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Helper.LogException(ex);
            return null; // an unreadable setting counts as unset
        }
    }

    private string? Read(string? path, string name)
    {
        try
        {
            using var key = Root.OpenSubKey(path!, false);
            return key?.GetValue(name) is not string value || string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Helper.LogException(ex);
            return null; // an unreadable setting counts as unset
        }
    }
}

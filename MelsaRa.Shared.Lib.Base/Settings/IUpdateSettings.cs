namespace MelsaRa.Shared.Lib.Base.Settings
{
    /// <summary>
    /// The update settings a product keeps for its updater.
    /// </summary>
    public interface IUpdateSettings
    {
        /// <summary>True: the updater checks for a new version on its own.</summary>
        bool UpdateCheckEnabled { get; }

        /// <summary>When the last check was tried (found a version or not); null: never.</summary>
        DateTime? LastUpdateCheckUtc { get; set; }

        /// <summary>The version the last check offered, kept so it can be announced after a restart; null: none.</summary>
        string? UpdateAvailableVersion { get; set; }
    }
}

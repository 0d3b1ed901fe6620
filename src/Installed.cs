/*
 * Carries state through the setup: Installed holds what FindInstalled read from the Apps entry or
 * from disk, and InstallChoice holds the folder and options that Install and Register act on.
 */
#nullable disable


namespace EltaLor.Setup;

/// <summary>What the setup knows about an existing installation.</summary>
sealed class Installed
{
    /// <summary>Where it's installed.</summary>
    public string Folder { get; set; } = "";
    /// <summary>Previous version, or "" when the uninstall entry doesn't tell us.</summary>
    public string Version { get; set; } = "";
    /// <summary>Whether the desktop shortcut exists.</summary>
    public bool DesktopShortcut { get; set; }
    /// <summary>Whether the Claude integration was installed.</summary>
    public bool Claude { get; set; }
}

/// <summary>What the user chose on the options page.</summary>
sealed class InstallChoice
{
    public string Folder { get; set; } = "";
    /// <summary>
    /// Defaults to on, as FindInstalled does when the DesktopShortcut value is missing.
    /// </summary>
    public bool DesktopShortcut { get; set; } = true;
    public bool Claude { get; set; }
}

/*
 * Stores the per-user link settings as indented JSON in the local application data folder. Each
 * load repairs missing or out-of-range values and writes the result straight back. Load also ties
 * the client identity to this machine: when the stored computer identity differs from the registry
 * MachineGuid (or from the machine name when that value is absent), it issues a new client id and
 * name.
 */
using System.Text.Json;

namespace MelraRo.AudioLink;

internal sealed class AppSettings
{
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
    public string ClientName { get; set; } = Environment.MachineName;
    public string ComputerIdentity { get; set; } = string.Empty;
    public int SavedControlPort { get; set; } = LinkProtocol.ControlPort;
    public string? SavedDeviceId { get; set; }
    public string? SavedDeviceName { get; set; }
    public string? SavedAddress { get; set; }
    public string? AudioDeviceName { get; set; }
    public bool AutoConnectAndSend { get; set; }

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraRo", "AudioLink3");
    private static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            // A missing file, an unreadable file, malformed JSON or a literal null document all
            // end in default settings.
            settings = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            settings = new AppSettings();
        }

        if (string.IsNullOrWhiteSpace(settings.ClientId)) settings.ClientId = Guid.NewGuid().ToString("N");
        var computerIdentity = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            null)?.ToString() ?? Environment.MachineName;
        if (!string.Equals(settings.ComputerIdentity, computerIdentity, StringComparison.Ordinal))
        {
            // A first load on this machine has an empty stored identity and a matching machine
            // name, and keeps its audio device. Anything else means the file came from another
            // computer, so its device name is cleared.
            var clonedOrRestored = !string.IsNullOrWhiteSpace(settings.ComputerIdentity)
                || !string.Equals(settings.ClientName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            settings.ClientId = Guid.NewGuid().ToString("N");
            settings.ClientName = Environment.MachineName;
            settings.ComputerIdentity = computerIdentity;
            if (clonedOrRestored) settings.AudioDeviceName = null;
        }
        if (string.IsNullOrWhiteSpace(settings.ClientName)) settings.ClientName = Environment.MachineName;
        // Ports outside 1–65535, including 0 from a hand-edited file, revert to the protocol's
        // control port.
        if (settings.SavedControlPort is <= 0 or > 65535) settings.SavedControlPort = LinkProtocol.ControlPort;
        settings.Save();
        return settings;
    }

    /// <summary>
    /// Write errors are swallowed, so a failed save leaves the previous file in place and the
    /// in-memory values still apply.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

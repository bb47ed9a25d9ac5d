/*
 * Stores one printer's FDM process settings as JSON, as PrinterProcessSettingsStore does for resin:
 * a missing file gives the defaults, a stored file that no longer validates is refused, and an
 * invalid value is never written.
 */
using System.Text.Json;

namespace DorlaLix.Core;

public static class FdmProcessSettingsStore
{
    public static PrintSettings Load(string path)
    {
        if (!File.Exists(path)) return new PrintSettings();
        var settings = JsonSerializer.Deserialize<PrintSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Leere FDM-Einstellungen.");
        string? error = settings.Validate();
        if (error is not null) throw new InvalidDataException(error);
        return settings;
    }

    public static void Save(string path, PrintSettings settings)
    {
        string? error = settings.Validate();
        if (error is not null) throw new InvalidOperationException(error);
        PrinterProcessSettingsStore.Write(path, settings);
    }
}

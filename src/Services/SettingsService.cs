/*
 * Stores the app settings as indented JSON at one path, either the given one or settings.json
 * under a DorvoVo folder in ApplicationData. Read and write failures are printed to the console
 * instead of thrown, so Load always returns settings and Save does not throw.
 */
using System;
using System.IO;
using System.Text.Json;
using DorvoVo.Models;

namespace DorvoVo.Services;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as JSON, by default under the user's configuration
/// folder.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SettingsService(string? filePath = null)
    {
        FilePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorvoVo", "settings.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserializes to null, which also falls back
                // to the defaults.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error leyendo la configuración: {ex.Message}");
        }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        try
        {
            // Creates the settings folder on the first save; the call does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error guardando la configuración: {ex.Message}");
        }
    }
}

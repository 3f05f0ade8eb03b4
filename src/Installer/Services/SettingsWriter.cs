using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PriteVik.Installer.Services;

public static class SettingsWriter
{
    public static string SettingsPath => ProductPaths.DataFile("settings.json");

    public static void ApplyLanguage(string languageCode)
    {
        ApplyLanguageTo(SettingsPath, languageCode);
    }

    /// <summary>Targeted update: change only Visuals.Language, keeping the rest of settings.json untouched.</summary>
    public static void ApplyLanguageTo(string path, string languageCode)
    {
        try
        {
            if (File.Exists(path))
            {
                string json;
                try { json = File.ReadAllText(path); }
                catch (IOException) { return; }
                catch (UnauthorizedAccessException) { return; }

                JsonDocument doc;
                try { doc = JsonDocument.Parse(json); }
                catch (JsonException)
                {
                    BackupAndWriteDefaults(path, languageCode);
                    return;
                }
                try
                {
                    using (doc)
                    {
                        using var ms = new MemoryStream();
                        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                        {
                            writer.WriteStartObject();
                            var hasVisuals = false;
                            foreach (var prop in doc.RootElement.EnumerateObject())
                            {
                                if (prop.NameEquals("Visuals"))
                                {
                                    hasVisuals = true;
                                    writer.WritePropertyName(prop.Name);
                                    writer.WriteStartObject();
                                    var replacedLanguage = false;
                                    if (prop.Value.ValueKind == JsonValueKind.Object)
                                    {
                                        foreach (var inner in prop.Value.EnumerateObject())
                                        {
                                            if (inner.NameEquals("Language"))
                                            {
                                                writer.WriteString("Language", languageCode);
                                                replacedLanguage = true;
                                            }
                                            else
                                            {
                                                inner.WriteTo(writer);
                                            }
                                        }
                                    }
                                    if (!replacedLanguage)
                                    {
                                        writer.WriteString("Language", languageCode);
                                    }
                                    writer.WriteEndObject();
                                }
                                else
                                {
                                    prop.WriteTo(writer);
                                }
                            }
                            if (!hasVisuals)
                            {
                                writer.WritePropertyName("Visuals");
                                writer.WriteStartObject();
                                writer.WriteString("Language", languageCode);
                                writer.WriteEndObject();
                            }
                            writer.WriteEndObject();
                            writer.Flush();
                        }

                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    BackupAndWriteDefaults(path, languageCode);
                    return;
                }
                catch (IOException) { return; }
                catch (UnauthorizedAccessException) { return; }
            }
            // No user settings yet: seed a complete set of defaults
            // rather than writing a language-only file that would reset everything else.
            WriteFullDefaultsSafe(path, languageCode);
        }
        catch
        {
        }
    }

    /// <summary>Backs up the corrupted file with a .bak.{timestamp} suffix, then rewrites
    /// it with the complete default settings (including the selected language).</summary>
    private static void BackupAndWriteDefaults(string path, string languageCode)
    {
        try
        {
            if (File.Exists(path))
            {
                var backupPath = path + $".bak.{DateTime.Now:yyyyMMdd_HHmmss}";
                File.Copy(path, backupPath, overwrite: false);
            }
        }
        catch
        {
            // Non-blocking: if the backup itself can't be made, still try to write fresh defaults.
        }
        WriteFullDefaultsSafe(path, languageCode);
    }

    private static void WriteFullDefaultsSafe(string path, string languageCode)
    {
        try { WriteFullDefaults(path, languageCode); }
        catch
        {
        }
    }

    private static void WriteFullDefaults(string path, string languageCode)
    {
        // Sanitized input: keep language code free of JSON-breaking characters.
        var safeLang = languageCode.Replace("\\", "").Replace("\"", "");
        var defaults =
@"{
  ""Spam"": {
    ""ToggleKey"": ""E"",
    ""DelayUs"": 2500,
    ""DelayUnitIsUs"": true,
    ""BlockToggleKeystroke"": true,
    ""TargetFilterEnabled"": false,
    ""StabilityGuard"": true
  },
  ""Trigger"": {
    ""Trigger1Key"": ""X"",
    ""Trigger2Key"": ""C"",
    ""TargetColor"": ""#2DFF00"",
    ""ScanSize"": ""20"",
    ""Cooldown"": ""600"",
    ""ActivationMode"": 1,
    ""ColorTolerance"": 135,
    ""DarkerTolerance"": 135,
    ""BrighterTolerance"": 135,
    ""ColorDarkerRange"": null,
    ""ColorBrighterRange"": null
  },
  ""Afk"": {
    ""IntervalText"": ""9"",
    ""TargetProcess"": ""RobloxPlayerBeta.exe""
  },
  ""Visuals"": {
    ""ThemeName"": ""blue"",
    ""Language"": """ + safeLang + @""",
    ""LogoVideoEnabled"": true,
    ""MiniStatus"": {
      ""Enabled"": false,
      ""AlwaysOnTop"": true,
      ""SmartVisibility"": true,
      ""Compact"": false,
      ""Locked"": false,
      ""Opacity"": 92,
      ""HasPosition"": false,
      ""Left"": 0,
      ""Top"": 0
    }
  },
  ""SettingsPage"": {
    ""SkipCloseToTrayWarning"": false,
    ""LoggingEnabled"": true,
    ""TargetProcess"": ""RobloxPlayerBeta.exe"",
    ""TargetFilterEnabled"": false,
    ""CloseToTray"": true
  }
}";
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, defaults);
    }
}

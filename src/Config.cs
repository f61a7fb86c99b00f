/*
 * Holds user settings as a property bag and stores them as indented JSON under the local
 * application data folder. Load first copies a file from an older folder when only that one
 * exists, then deserializes and rebuilds the object so no string or list comes back null. Load and
 * Save both swallow every exception, so callers never see I/O or parse errors, and a failed load
 * yields defaults. Clone gives a copy that shares no list with the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace IxdaVia;

public class Config
{
    /// <summary>
    /// These initializers are the first-run values and also the values kept for keys absent from
    /// the JSON, since deserialization starts from the parameterless constructor.
    /// </summary>
    public int Threshold { get; set; } = 45;
    public int RestDuration { get; set; } = 10;
    public string Bedtime { get; set; } = "21:00";
    public string Scenario { get; set; } = "A";
    public bool TempEnabled { get; set; } = true;
    public bool NightMode { get; set; } = false;
    public bool Dnd { get; set; } = false;
    public bool BallVisible { get; set; } = true;
    public string AvatarPath { get; set; } = "";
    public bool AutoStart { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public bool AutoDndOnMedia { get; set; } = true;
    public List<string> AutoDndMediaExclusions { get; set; } = new();
    public string Lang { get; set; } = "zh";
    public string BedtimePromptDate { get; set; } = "";

    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AeroEye");

    private static readonly string ConfigPath = Path.Combine(
        ConfigDir, "visor_windows_settings.json");

    private static readonly string LegacyConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaVia", "visor_windows_settings.json");

    public static Config Load()
    {
        try
        {
            // Migration happens only while the new file is missing, so it runs once and never
            // overwrites current settings.
            if (!File.Exists(ConfigPath) && File.Exists(LegacyConfigPath))
            {
                Directory.CreateDirectory(ConfigDir);
                File.Copy(LegacyConfigPath, ConfigPath);
            }

            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                // Malformed JSON throws into the catch below, and the JSON literal null yields a
                // null result.
                var cfg = JsonSerializer.Deserialize<Config>(json);
                if (cfg != null)
                {
                    // An explicit JSON null would leave a string or the list null; the rebuild
                    // replaces those with defaults, while value types pass through unchanged.
                    return new Config
                    {
                        Threshold = cfg.Threshold,
                        RestDuration = cfg.RestDuration,
                        Bedtime = cfg.Bedtime ?? "21:00",
                        Scenario = cfg.Scenario ?? "A",
                        TempEnabled = cfg.TempEnabled,
                        NightMode = cfg.NightMode,
                        Dnd = cfg.Dnd,
                        BallVisible = cfg.BallVisible,
                        AvatarPath = cfg.AvatarPath ?? "",
                        AutoStart = cfg.AutoStart,
                        AutoUpdate = cfg.AutoUpdate,
                        AutoDndOnMedia = cfg.AutoDndOnMedia,
                        AutoDndMediaExclusions = cfg.AutoDndMediaExclusions ?? new List<string>(),
                        Lang = cfg.Lang ?? "zh",
                        BedtimePromptDate = cfg.BedtimePromptDate ?? ""
                    };
                }
            }
        }
        catch { }
        // Reached when no file exists, the parse gave null, or anything threw.
        return new Config();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Errors are dropped, so the caller cannot tell that a save failed.
            File.WriteAllText(ConfigPath, json);
        }
        catch { }
    }

    public Config Clone()
    {
        // The exclusion list is copied into a new list, so editing the clone's list leaves this
        // instance unchanged.
        return new Config
        {
            Threshold = Threshold,
            RestDuration = RestDuration,
            Bedtime = Bedtime,
            Scenario = Scenario,
            TempEnabled = TempEnabled,
            NightMode = NightMode,
            Dnd = Dnd,
            BallVisible = BallVisible,
            AvatarPath = AvatarPath,
            AutoStart = AutoStart,
            AutoUpdate = AutoUpdate,
            AutoDndOnMedia = AutoDndOnMedia,
            AutoDndMediaExclusions = new List<string>(AutoDndMediaExclusions),
            Lang = Lang,
            BedtimePromptDate = BedtimePromptDate
        };
    }
}

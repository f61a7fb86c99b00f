/*
 * Tests the settings file under the temporary data root set up by TestData. Values round-trip
 * through Save and Load; a missing, broken or null file, or null fields, fall back to defaults. A
 * legacy file is copied forward, and Clone copies the exclusion list.
 */
using System.IO;
using Xunit;

namespace IxdaVia.Tests;

public class ConfigTests
{
    /// <summary>
    /// The current and legacy paths differ only by folder; Clear deletes both, so each test starts
    /// with neither.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(TestData.Root, "AeroEye", "visor_windows_settings.json");
    private static readonly string LegacyPath = Path.Combine(TestData.Root, "IxdaVia", "visor_windows_settings.json");

    private static void Write(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    private static void Clear()
    {
        foreach (var path in new[] { ConfigPath, LegacyPath })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Delete(path);
        }
    }

    [Fact]
    public void SettingsPersistThroughSaveAndLoad()
    {
        Clear();
        var saved = new Config { Threshold = 30, Bedtime = "22:15", Scenario = "C", NightMode = true, Lang = "en", AvatarPath = "a.png" };
        saved.AutoDndMediaExclusions.Add("vlc");
        saved.Save();

        var loaded = Config.Load();
        Assert.Equal(30, loaded.Threshold);
        Assert.Equal("22:15", loaded.Bedtime);
        Assert.Equal("C", loaded.Scenario);
        Assert.True(loaded.NightMode);
        Assert.Equal("en", loaded.Lang);
        Assert.Equal("a.png", loaded.AvatarPath);
        Assert.Equal(new[] { "vlc" }, loaded.AutoDndMediaExclusions);
    }

    [Fact]
    public void MissingCorruptOrNullFieldFileGivesDefaults()
    {
        Clear();
        Assert.Equal(45, Config.Load().Threshold);

        Write(ConfigPath, "{ not json");
        Assert.Equal(45, Config.Load().Threshold);

        Write(ConfigPath, "null");
        Assert.Equal("21:00", Config.Load().Bedtime);

        // Null fields take their defaults, while a field that is present, such as Threshold 20, is
        // kept.
        Write(ConfigPath, """{"Threshold": 20, "Bedtime": null, "Scenario": null, "AvatarPath": null, "AutoDndMediaExclusions": null, "Lang": null, "BedtimePromptDate": null}""");
        var loaded = Config.Load();
        Assert.Equal(20, loaded.Threshold);
        Assert.Equal("21:00", loaded.Bedtime);
        Assert.Equal("A", loaded.Scenario);
        Assert.Equal("", loaded.AvatarPath);
        Assert.Empty(loaded.AutoDndMediaExclusions);
        Assert.Equal("zh", loaded.Lang);
        Assert.Equal("", loaded.BedtimePromptDate);
    }

    [Fact]
    public void LegacyFileIsCopiedOnlyWhenNoNewFileExists()
    {
        Clear();
        // With only the legacy file present, Load returns its value and writes the new file; once
        // a new file exists, it wins over the legacy one.
        Write(LegacyPath, """{"Threshold": 25}""");
        Assert.Equal(25, Config.Load().Threshold);
        Assert.True(File.Exists(ConfigPath));

        Write(ConfigPath, """{"Threshold": 50}""");
        Assert.Equal(50, Config.Load().Threshold);
    }

    [Fact]
    public void CloneHasItsOwnExclusionList()
    {
        // Clone must copy the list, or the edited clone in Save_Click would also change the live
        // settings' exclusions.
        var original = new Config();
        original.AutoDndMediaExclusions.Add("vlc");
        var clone = original.Clone();
        clone.AutoDndMediaExclusions.Add("obs");
        Assert.Equal(new[] { "vlc" }, original.AutoDndMediaExclusions);
        Assert.Equal(new[] { "vlc", "obs" }, clone.AutoDndMediaExclusions);
    }
}

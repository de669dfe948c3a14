/*
 * Round-trips AppSettings through a JSON file in a fresh temp folder, then overwrites that file
 * with a partial object to show that absent fields load with their defaults.
 */
using System.IO;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackAndMissingFieldsTakeTheirDefault()
    {
        // A Guid-named folder keeps each run's file separate.
        var path = Path.Combine(Path.GetTempPath(), "ralvedor-" + Guid.NewGuid().ToString("N"), "settings.json");
        var settings = new AppSettings { ProjectCode = "PRJ-1", CpuHigh = 55, StartWithWindows = true };
        settings.Save(path);

        var loaded = AppSettings.Load(path);
        Assert.Equal("PRJ-1", loaded.ProjectCode);
        Assert.Equal(55, loaded.CpuHigh);
        Assert.True(loaded.StartWithWindows);

        // Only Nickname is present, so every other asserted value must come from defaults.
        File.WriteAllText(path, "{\"Nickname\":\"ana\"}");
        loaded = AppSettings.Load(path);
        Assert.Equal("ana", loaded.Nickname);
        Assert.Equal("http://localhost:5080", loaded.BackendBaseUrl);
        Assert.Equal(45870, loaded.ServiceControlPort);
        Assert.True(loaded.ResourceProtectionEnabled);
    }
}

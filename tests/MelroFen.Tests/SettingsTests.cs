/*
 * Checks that options written by SaveSettings come back through LoadSettings after the in-memory
 * Settings object is replaced, starting with no settings file.
 */
using System.IO;
using MelroFen.Data;
using Xunit;

namespace MelroFen.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSurviveARestart()
    {
        if (File.Exists(Global.SettingsFilePath)) File.Delete(Global.SettingsFilePath);
        Assert.True(Global.LoadSettings(false));

        Global.Options.EditorFontSize = 21;
        Global.Options.QuartusPath = "/opt/quartus";
        Global.SaveSettings();

        // Options is replaced first, so the asserted values can only come from the saved file.
        Global.Options = new Settings();
        Assert.False(Global.LoadSettings(false));
        Assert.Equal(21, Global.Options.EditorFontSize);
        Assert.Equal("/opt/quartus", Global.Options.QuartusPath);
    }
}

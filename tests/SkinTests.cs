/*
 * Checks the skin layer: SkinSettingsAccess reading resources and brand flags from the
 * SkinSettings.txt beside its assembly, and SkinClass routing panel picks to its setter delegates
 * and storing the mode in the machine registry.
 */
using System.IO;
using Flow.Core;
using FollowerSkin;
using Microsoft.Win32;
using Xunit;

namespace AppFollower.Tests
{
    public class SkinTests
    {
        [Fact]
        public void SettingsFileGivesResourcesAndTheBrandFlags()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(SkinSettingsAccess).Assembly.Location), "SkinSettings.txt");
            string shipped = File.ReadAllText(path);
            // The file is rewritten for the second brand, so the shipped text is kept and restored
            // in finally even when an assertion fails.
            try
            {
                SkinSettingsAccess.ReadSettings();
                Assert.Equal("48", SkinSettingsAccess.GetResource("IntAppHeightMax"));
                Assert.True(SkinSettingsAccess.IsCallario);
                Assert.False(SkinSettingsAccess.IsHP);

                File.WriteAllText(path, shipped.Replace("Brand=Callario", "Brand=HP2017"));
                SkinSettingsAccess.ReadSettings();
                // The HP2017 brand sets both the general HP flag and its own.
                Assert.True(SkinSettingsAccess.IsHP && SkinSettingsAccess.IsHP2017);
                Assert.False(SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsHP2018);
                // The whole brand line is not itself a resource key.
                Assert.Null(SkinSettingsAccess.GetResource("Brand=HP2017"));
            }
            finally
            {
                File.WriteAllText(path, shipped);
            }
        }

        [Fact]
        public void PanelPicksReachTheWindowsSettersAndTheModeIsStored()
        {
            OutputModeValues? mode = null;
            IbnrValues? ibnr = null;
            bool click = false;
            // Both setters are static delegates, so the test replaces them to capture what Pick
            // passes on.
            SkinClass.SetOutputMode = m => mode = m;
            SkinClass.SetIbnrMode = (m, c) => { ibnr = m; click = c; };

            SkinClass.Pick("ModeStatus", (int)OutputModeValues.Voice);
            SkinClass.Pick("IbnrStatus", (int)IbnrValues.AlwaysOff);

            Assert.Equal(OutputModeValues.Voice, mode);
            Assert.Equal(IbnrValues.AlwaysOff, ibnr);
            Assert.True(click);
            int stored = 0;
            RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", ref stored);
            // The stored value carries the override bit on top of the picked mode.
            Assert.Equal((int)OutputModeValues.Voice | GlobalDefinitions.OutputOvrdBit, stored);
        }
    }
}

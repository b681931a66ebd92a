/*
 * Checks PluginSettings.Load on a file it creates itself and on hand-edited files, and that the
 * keys it reads and a menu toggle reach the running plugin. Out-of-range numbers are clamped to
 * the nearest bound and unknown words fall back to defaults. Key names are accepted in any case.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RenvoLix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LoadCreatesTheFileThenClampsHandEditedValues()
        {
            using (GameSession game = new GameSession())
            {
                string ini = game.PathOf("Plugins\\RenvoLix.ini");
                Assert.Equal(Keys.F10, PluginSettings.Load().MenuKey);
                Assert.True(File.Exists(ini));

                // Each value here is outside its range, unknown or oddly cased. The asserts below
                // give what replaces it: gauge Scale 0.9 drops to 0.50, BatchSize 0 rises to 1,
                // and NotAKey falls back to F10.
                File.WriteAllText(ini, "[GaugeHUD]\nScale=0.9\nX=-0.2\n[LocationHUD]\nX=1.4\nTopScale=0.01\n[CompleteHUD]\nSpeedUnit=kmh\n" +
                    "SpeedAlertOverLimit=-3\n[PostalMap]\nBatchSize=0\nBlipScale=9\n[Keys]\nMenuKey=NotAKey\nUpKey=w\n");
                PluginSettings s = PluginSettings.Load();
                Assert.Equal(0.50f, s.HudGaugeScale);
                Assert.Equal(0f, s.HudGaugeX);
                Assert.Equal(1f, s.LocationHudX);
                Assert.Equal(0.1f, s.LocationHudTopScale);
                Assert.Equal("KMH", s.HudSpeedUnit);
                Assert.Equal(0, s.HudSpeedAlertOverLimit);
                Assert.Equal(1, s.PostalMapBatchSize);
                Assert.Equal(1.5f, s.PostalMapBlipScale);
                Assert.Equal(Keys.F10, s.MenuKey);
                Assert.Equal(Keys.W, s.UpKey);

                // These test the opposite bounds: Scale 0 rises to 0.08, BatchSize 999 drops to
                // 250, and an unknown speed unit becomes MPH.
                File.WriteAllText(ini, "[GaugeHUD]\nScale=0\n[CompleteHUD]\nSpeedUnit=knots\n[PostalMap]\nBatchSize=999\n");
                s = PluginSettings.Load();
                Assert.Equal(0.08f, s.HudGaugeScale);
                Assert.Equal("MPH", s.HudSpeedUnit);
                Assert.Equal(250, s.PostalMapBatchSize);
            }
        }

        [Fact]
        public void ThePluginUsesTheReadKeysAndAMenuToggleWritesTheFile()
        {
            using (GameSession game = new GameSession())
            {
                string ini = game.PathOf("Plugins\\RenvoLix.ini");
                File.WriteAllText(ini, "[Keys]\nMenuKey=F9\n[Display]\nShowNotifications=false\n");
                game.Load();
                Assert.Contains("Press F9.", game.Log);
                game.Press(Keys.F10);
                Assert.False(Ui.Shows("IXRILOR'S HELPER"));
                game.Press(Keys.F9);
                // Main row index 5, then its first row, then row 13 turn cross-street display off.
                // With notifications off the toggle still writes the ini but logs no notice.
                Ui.Go(game, 5);
                Ui.Go(game, 0);
                Ui.Go(game, 13);
                Assert.Contains("CrossStreetEnabled=False", File.ReadAllText(ini));
                Assert.False(PluginSettings.Load().HudCrossStreetEnabled);
                Assert.DoesNotContain("Cross Street: OFF", game.Log);
            }
        }
    }
}

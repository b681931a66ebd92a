/*
 * Checks how map add-on files in the session folder become status rows, county renaming and
 * program launches. MapIntegrationService and the menu read the marker, profile, ini, package and
 * DLC files that HudKit.Put and Drop create or remove. The package rows start PowerShell or
 * Explorer, which FakePrograms replaces with shell scripts that record their arguments. Every file
 * change here is followed by Reload, the menu's reload row or later frames before the status is
 * checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    /// <summary>powershell.exe and explorer.exe first on PATH, each writing its arguments, a line each, to NAME.args.</summary>
    internal sealed class FakePrograms : IDisposable
    {
        /// <summary>
        /// Holds PATH as it was at construction; Dispose puts it back.
        /// </summary>
        readonly string _path = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// A new Guid gives each instance its own folder for scripts and argument files.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "renvolix-bin-" + Guid.NewGuid().ToString("N"));

        public FakePrograms()
        {
            Directory.CreateDirectory(_folder);
            foreach (string name in new[] { "powershell.exe", "explorer.exe" })
            {
                string file = Path.Combine(_folder, name), args = file + ".args";
                // Each script writes to a .tmp file and then renames it, so Args never reads a
                // half-written file.
                File.WriteAllText(file, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + args + ".tmp' && mv '" + args + ".tmp' '" + args + "'\n");
                // The scripts need the execute bit to run from PATH. Both chmod and the ':'
                // separator below assume a Unix host.
                Process.Start("chmod", "+x '" + file + "'").WaitForExit();
            }
            // Prepending puts these scripts ahead of any real program with the same name.
            Environment.SetEnvironmentVariable("PATH", _folder + ":" + _path);
        }

        /// <summary>The arguments the program was started with (waits for it), and forgets them.</summary>
        public string[] Args(string name)
        {
            string file = Path.Combine(_folder, name + ".args");
            // Polls up to 100 times at 50 ms, about 5 seconds. If the file still does not exist,
            // ReadAllLines throws FileNotFoundException.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(50);
            string[] args = File.ReadAllLines(file);
            // Deleting the file makes the next call wait for the next launch instead of returning
            // the old arguments.
            File.Delete(file);
            return args;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            // Removes the folder together with the scripts and any argument files left in it.
            Directory.Delete(_folder, true);
        }
    }

    public class MapTests
    {
        const string Packages = @"Plugins\RenvoLix\MapPackages\", Map = @"Plugins\RenvoLix\Map\";
        const string MapOiv = Packages + MapPackageManager.PostalMapFile, HudOiv = Packages + MapPackageManager.MinimapHudFixFile;
        const string Script = @"Plugins\RenvoLix\IxriLorMapManager.ps1", CountyIni = Map + "CountyNames.ini";
        const string Dlc = @"mods\update\x64\dlcpacks\ixrilormap\dlc.rpf";

        [Fact]
        public void MapAddOnRowsFollowMarkerAndProfileFiles()
        {
            using (GameSession game = new GameSession())
            {
                // The zone line checked at the end shows this Zone value exactly as set.
                StandIn.Zone = "CHIL";
                game.Load();
                game.Select(5, 1, 1);
                Assert.Equal("PROFILE READY", HudKit.Row("Postal Map"));
                Assert.Equal("NOT INSTALLED", HudKit.Row("County Names"));
                // The marker alone is enough for ACTIVE, and the rows pick it up in the frame
                // after game time moves on 2000 ms.
                HudKit.Put(game, Map + "PostalMap.installed");
                StandIn.GameTime += 2000;
                StandIn.Frame();
                Assert.Equal("ACTIVE", HudKit.Row("Postal Map"));

                // The ini's MetroCounty name reaches the HUD line only after the reload row below
                // is used.
                HudKit.Put(game, CountyIni, "[CountyNames]\nMetroCounty=Harbor County\n");
                game.Press(Keys.Down);
                game.Press(Keys.Enter);
                Assert.Contains("Map integration reloaded.", game.Log);
                Assert.Equal("HUD ACTIVE", HudKit.Row("County Names"));
                Assert.True(HudKit.Drawn("CHIL  |  Harbor County"), HudKit.Shown);
            }
        }

        [Fact]
        public void PostalAndCountyStatusesFromFiles()
        {
            using (GameSession game = new GameSession())
            {
                MapIntegrationService map = new MapIntegrationService();
                Func<string> postal = () => { map.Reload(); return map.PostalMapStatus; };
                Func<string> county = () => { map.Reload(); return map.CountyNamesStatus; };
                Assert.Equal("NOT INSTALLED", postal());
                // Both packages give PACKAGE READY, even once a profile exists. Without the HUD
                // fix, the profile gives PROFILE READY. The installed marker gives ACTIVE, and
                // once the profile is gone the marker alone reads MARKER ONLY.
                HudKit.Put(game, MapOiv);
                HudKit.Put(game, HudOiv);
                Assert.Equal("PACKAGE READY", postal());
                HudKit.Put(game, Map + "MapProfile.ini");
                Assert.Equal("PACKAGE READY", postal());
                HudKit.Drop(game, HudOiv);
                Assert.Equal("PROFILE READY", postal());
                HudKit.Put(game, Map + "PostalMap.installed");
                Assert.Equal("ACTIVE", postal());
                HudKit.Drop(game, Map + "MapProfile.ini");
                Assert.Equal("MARKER ONLY", postal());

                Assert.Equal("NOT INSTALLED", county());
                // A CountyNames section with Enabled=false reads HUD DISABLED, and without that
                // line it reads HUD ACTIVE. The DLC file adds GTA to the status, and the DLC alone
                // reads GTA DLC ACTIVE.
                HudKit.Put(game, CountyIni, "[CountyNames]\nEnabled=false\n");
                Assert.Equal("HUD DISABLED", county());
                HudKit.Put(game, CountyIni, "[CountyNames]\n");
                Assert.Equal("HUD ACTIVE", county());
                HudKit.Put(game, Dlc);
                Assert.Equal("GTA + HUD ACTIVE", county());
                HudKit.Drop(game, CountyIni);
                Assert.Equal("GTA DLC ACTIVE", county());
            }
        }

        [Fact]
        public void CountyNamesRenameOnlyWithManualSettingEnabledProfileOrDlc()
        {
            using (GameSession game = new GameSession())
            {
                MapIntegrationService map = new MapIntegrationService();
                map.Reload();
                // With no county ini, the built-in names apply only when the boolean argument is
                // true. The match ignores case, and a name outside the mapped counties passes
                // through unchanged.
                Assert.Equal("Los Santos County", map.GetCountyName("Los Santos County", false));
                Assert.Equal("Los Angeles County", map.GetCountyName("los santos county", true));
                Assert.Equal("Ventura County", map.GetCountyName("Blaine County", true));
                Assert.Equal("Los Santos", map.GetCountyName("Los Santos", true));
                // With Enabled=false and a false argument, the original name is kept. Once the DLC
                // file exists, the ini's MetroCounty name is used even so.
                HudKit.Put(game, CountyIni, "[CountyNames]\nEnabled=false\nMetroCounty=Harbor County\n");
                map.Reload();
                Assert.Equal("Los Santos County", map.GetCountyName("Los Santos County", false));
                HudKit.Put(game, Dlc);
                map.Reload();
                Assert.Equal("Harbor County", map.GetCountyName("Los Santos County", false));
            }
        }

        [Fact]
        public void BundleReadyQueuesTheScriptWithBothPackages()
        {
            using (FakePrograms programs = new FakePrograms())
            using (GameSession game = new GameSession())
            {
                HudKit.Put(game, MapOiv);
                HudKit.Put(game, HudOiv);
                HudKit.Put(game, Script);
                game.Load();
                game.Select(6, 10);
                Assert.Equal("MAP + HUD READY", HudKit.Row("Map Add-ons"));
                game.Press(Keys.F10);
                game.Select(5, 1, 3);
                Assert.Equal("MAP + HUD READY", HudKit.Row("Postal Map Bundle"));
                string folder = game.PathOf(@"Plugins\RenvoLix\MapPackages");
                // All paths are absolute. The launch options come first, then -File with the
                // script, then the two named package paths.
                string[] expected = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", game.PathOf(Script),
                    "-PostalMapPath", Path.Combine(folder, MapPackageManager.PostalMapFile), "-HudFixPath", Path.Combine(folder, MapPackageManager.MinimapHudFixFile) };
                // Each of the two rows below the bundle row starts the same launch and logs one
                // notice, so the notice is counted twice.
                for (int row = 4; row <= 5; row++)
                {
                    game.Press(Keys.Down);
                    game.Press(Keys.Enter);
                    Assert.Equal(expected, programs.Args("powershell.exe"));
                }
                Assert.Equal(2, HudKit.Count(game.Log, "NOTIFY Ixrilor's Helper: Postal map + minimap HUD fix queued together."));
            }
        }

        [Fact]
        public void BundleStatusNamesTheMissingPartAndQueueingRefuses()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(5, 1, 3);
                // With neither package present, the row names the whole bundle. With only one
                // present, it names the other.
                Assert.Equal("BUNDLE MISSING", HudKit.Row("Postal Map Bundle"));
                HudKit.Put(game, HudOiv);
                StandIn.Frame();
                Assert.Equal("POSTAL MAP MISSING", HudKit.Row("Postal Map Bundle"));
                HudKit.Drop(game, HudOiv);
                HudKit.Put(game, MapOiv);
                StandIn.Frame();
                Assert.Equal("HUD FIX MISSING", HudKit.Row("Postal Map Bundle"));
                // Queueing first refuses because the HUD fix is missing. Once both packages exist,
                // it refuses because no script was put.
                game.Press(Keys.Down);
                game.Press(Keys.Enter);
                Assert.Contains(@"The postal map and minimap HUD fix must both be in Plugins\RenvoLix\MapPackages.", game.Log);
                HudKit.Put(game, HudOiv);
                game.Press(Keys.Enter);
                Assert.Contains("IxriLorMapManager.ps1 is missing.", game.Log);
            }
        }

        [Fact]
        public void CountyRowsSayNotIncludedAndOpenFolderStartsExplorer()
        {
            using (FakePrograms programs = new FakePrograms())
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(5, 1, 6);
                // Each of the next two rows only logs that county OIVs are not part of the bundle.
                Assert.Equal("NOT INCLUDED", HudKit.Row("County Names OIVs"));
                game.Press(Keys.Down);
                game.Press(Keys.Enter);
                game.Press(Keys.Down);
                game.Press(Keys.Enter);
                Assert.Equal(2, HudKit.Count(game.Log, "County-name OIVs are not included in this postal-map bundle."));
                // Three rows further down, the folder row starts explorer.exe with the MapPackages
                // path as its only argument.
                HudKit.Press(game, Keys.Down, 3);
                game.Press(Keys.Enter);
                Assert.Contains("Map package folder opened.", game.Log);
                Assert.Equal(new[] { game.PathOf(@"Plugins\RenvoLix\MapPackages") }, programs.Args("explorer.exe"));
            }
        }
    }
}

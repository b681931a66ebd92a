/*
 * Checks for, opens and queues two bundled map package files kept in a folder relative to the
 * process's working directory. The status property and the queue method test for the same two
 * files. Queuing starts a hidden PowerShell process that runs a manager script with both file
 * paths and does not wait for it. The county operations always fail with a fixed message. Each
 * operation that can fail reports through an out message and catches exceptions, logging them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Rage;

namespace RenvoLix
{
    internal sealed class MapPackageManager
    {
        public const string PostalMapFile = "1 - INSTALL - IxriLor Blue-Line Postal Map v12.0.oiv";
        public const string MinimapHudFixFile = "2 - INSTALL - IxriLor Minimap HUD Safe-Zone Fix v12.0.oiv";
        /// <summary>
        /// Both paths are relative and go through Path.GetFullPath, so they resolve against the
        /// current working directory.
        /// </summary>
        private const string PackageDirectory = @"Plugins\RenvoLix\MapPackages";
        private const string ManagerScript = @"Plugins\RenvoLix\IxriLorMapManager.ps1";

        public string PostalPackagesStatus
        {
            get
            {
                bool map = PackageExists(PostalMapFile);
                bool hud = PackageExists(MinimapHudFixFile);
                // Both files present gives the ready status, one missing names the missing one,
                // and neither gives BUNDLE MISSING.
                if (map && hud) return "MAP + HUD READY";
                if (map) return "HUD FIX MISSING";
                if (hud) return "POSTAL MAP MISSING";
                return "BUNDLE MISSING";
            }
        }

        public string CountyPackagesStatus
        {
            get { return "NOT INCLUDED"; }
        }

        public bool QueuePostalInstall(out string message)
        {
            // Install and restore take the same path: each queues the full two-package bundle.
            return QueuePostalBundle(out message);
        }

        public bool QueuePostalRestore(out string message)
        {
            return QueuePostalBundle(out message);
        }

        public bool QueueCountyInstall(out string message)
        {
            message = "County-name OIVs are not included in this postal-map bundle.";
            return false;
        }

        public bool QueueCountyRestore(out string message)
        {
            message = "County-name OIVs are not included in this postal-map bundle.";
            return false;
        }

        public bool OpenPackageFolder(out string message)
        {
            try
            {
                string folder = Path.GetFullPath(PackageDirectory);
                // The folder is created first, so explorer opens even when no packages have been
                // placed there yet.
                Directory.CreateDirectory(folder);
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "explorer.exe";
                info.Arguments = Quote(folder);
                info.UseShellExecute = true;
                Process.Start(info);
                message = "Map package folder opened.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Could not open the map package folder: " + ex.Message;
                Game.LogTrivial("[RenvoLix] Map package folder error: " + ex);
                return false;
            }
        }

        private bool QueuePostalBundle(out string message)
        {
            try
            {
                string manager = Path.GetFullPath(ManagerScript);
                string map = Path.GetFullPath(Path.Combine(PackageDirectory, PostalMapFile));
                string hud = Path.GetFullPath(Path.Combine(PackageDirectory, MinimapHudFixFile));
                // The packages are checked before the script, so a missing package is reported
                // even when the script is also absent.
                if (!File.Exists(map) || !File.Exists(hud))
                {
                    message = "The postal map and minimap HUD fix must both be in Plugins\\RenvoLix\\MapPackages.";
                    return false;
                }
                if (!File.Exists(manager))
                {
                    message = "IxriLorMapManager.ps1 is missing.";
                    return false;
                }

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "powershell.exe";
                info.Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File "
                    + Quote(manager) + " -PostalMapPath " + Quote(map) + " -HudFixPath " + Quote(hud);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.WorkingDirectory = Path.GetFullPath(".");
                // The method returns true as soon as the process starts; the script's own success
                // or failure is never observed here.
                Process.Start(info);
                message = "Postal map + minimap HUD fix queued together. Exit GTA V and RAGE Plugin Hook; OpenIV will open both packages in order.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Could not queue the postal-map bundle: " + ex.Message;
                Game.LogTrivial("[RenvoLix] Postal-map bundle queue error: " + ex);
                return false;
            }
        }

        private static bool PackageExists(string fileName)
        {
            return File.Exists(Path.GetFullPath(Path.Combine(PackageDirectory, fileName)));
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes and escapes any inner quote with a backslash, so a
            // path containing spaces stays a single argument.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}

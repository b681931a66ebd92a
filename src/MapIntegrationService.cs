/*
 * Tracks whether the postal map and county-name assets are installed by checking marker files, INI
 * profiles, OIV packages and a county DLC archive at fixed relative paths, and exposes the results
 * as flags, display names and status strings. Initialize creates the map folder and a default
 * postal profile, then calls Reload. Tick checks at most every 2000 ms of game time, comparing DLC
 * presence and the files' last-write times with the values saved by the last Reload, and reloads
 * on any difference.
 */
using System;
using System.IO;
using Rage;
namespace RenvoLix
{
    internal sealed class MapIntegrationService
    {
        const string MapDirectory="Plugins\\RenvoLix\\Map";
        const string PostalMarkerPath="Plugins\\RenvoLix\\Map\\PostalMap.installed";
        const string PostalProfilePath="Plugins\\RenvoLix\\Map\\MapProfile.ini";
        const string PostalPackagePath="Plugins\\RenvoLix\\MapPackages\\1 - INSTALL - IxriLor Blue-Line Postal Map v12.0.oiv";
        const string HudPackagePath="Plugins\\RenvoLix\\MapPackages\\2 - INSTALL - IxriLor Minimap HUD Safe-Zone Fix v12.0.oiv";
        const string CountyMarkerPath="Plugins\\RenvoLix\\Map\\CountyNames.installed";
        const string CountyProfilePath="Plugins\\RenvoLix\\Map\\CountyNames.ini";
        /// <summary>
        /// Either location counts as the DLC being installed.
        /// </summary>
        static readonly string[] CountyDlcCandidates={"mods\\update\\x64\\dlcpacks\\ixrilormap\\dlc.rpf","update\\x64\\dlcpacks\\ixrilormap\\dlc.rpf"};
        /// <summary>
        /// Last-write times saved by Reload; DateTime.MinValue marks a missing file.
        /// </summary>
        DateTime _postalMarkerWriteUtc,_postalProfileWriteUtc,_countyMarkerWriteUtc,_countyProfileWriteUtc;
        uint _lastCheckTick;
        public bool PostalMapInstalled { get; private set; }
        public bool PostalProfileInstalled { get; private set; }
        public bool PostalBundleAvailable { get; private set; }
        public bool CountyMarkerInstalled { get; private set; }
        public bool CountyDlcInstalled { get; private set; }
        public bool CountyProfileInstalled { get; private set; }
        public bool CountyProfileEnabled { get; private set; }
        public string PostalMapName { get; private set; }
        public string PostalAssetAuthor { get; private set; }
        public string MetroCountyName { get; private set; }
        public string RuralCountyName { get; private set; }
        public string MetroAreaName { get; private set; }
        public string StateName { get; private set; }
        public string SecondaryStateName { get; private set; }
        public MapIntegrationService() { ResetProfiles(); }
        /// <summary>
        /// A failure to create the folder or profile is ignored. Reload still runs and reports
        /// whatever is present.
        /// </summary>
        public void Initialize() { try { Directory.CreateDirectory(MapDirectory); EnsurePostalProfile(); } catch { } Reload(); }
        public void Tick()
        {
            // Unsigned subtraction keeps the interval correct when GameTime wraps around.
            uint now=Game.GameTime; if(now-_lastCheckTick<2000u) return; _lastCheckTick=now;
            if(FindCountyDlc()!=CountyDlcInstalled||GetWriteTime(PostalMarkerPath)!=_postalMarkerWriteUtc||GetWriteTime(PostalProfilePath)!=_postalProfileWriteUtc||GetWriteTime(CountyMarkerPath)!=_countyMarkerWriteUtc||GetWriteTime(CountyProfilePath)!=_countyProfileWriteUtc) Reload();
        }
        public void Reload()
        {
            // Defaults are restored first so names from a deleted or partly filled profile do not
            // linger, and CountyProfileEnabled returns to false.
            ResetProfiles();
            PostalMapInstalled=File.Exists(PostalMarkerPath); PostalProfileInstalled=File.Exists(PostalProfilePath); PostalBundleAvailable=File.Exists(PostalPackagePath)&&File.Exists(HudPackagePath);
            CountyMarkerInstalled=File.Exists(CountyMarkerPath); CountyDlcInstalled=FindCountyDlc(); CountyProfileInstalled=File.Exists(CountyProfilePath);
            ReadPostalProfile(); ReadCountyProfile();
            // Recorded after reading so Tick compares against the state the flags describe.
            _postalMarkerWriteUtc=GetWriteTime(PostalMarkerPath); _postalProfileWriteUtc=GetWriteTime(PostalProfilePath); _countyMarkerWriteUtc=GetWriteTime(CountyMarkerPath); _countyProfileWriteUtc=GetWriteTime(CountyProfilePath);
            Game.LogTrivial("[RenvoLix] Map integration: Postal="+PostalMapStatus+", County="+CountyNamesStatus);
        }
        public string GetCountyName(string vanillaCounty,bool manualCytaTraCountyNames)
        {
            // County names are replaced if the manual setting is on, an enabled profile exists, or
            // the DLC is present. For example, with the DLC present, "blaine county" matches
            // case-insensitively and returns RuralCountyName, "Ventura County" by default.
            if(!(manualCytaTraCountyNames||(CountyProfileInstalled&&CountyProfileEnabled)||CountyDlcInstalled)) return vanillaCounty;
            if(string.Equals(vanillaCounty,"Los Santos County",StringComparison.OrdinalIgnoreCase)) return MetroCountyName;
            if(string.Equals(vanillaCounty,"Blaine County",StringComparison.OrdinalIgnoreCase)) return RuralCountyName;
            return vanillaCounty;
        }
        /// <summary>
        /// Checks run in order. The marker plus profile gives ACTIVE, and the packages alone also
        /// give PACKAGE READY.
        /// </summary>
        public string PostalMapStatus { get { if(PostalMapInstalled&&PostalProfileInstalled) return "ACTIVE"; if(PostalMapInstalled) return "MARKER ONLY"; if(PostalProfileInstalled&&PostalBundleAvailable) return "PACKAGE READY"; if(PostalProfileInstalled) return "PROFILE READY"; if(PostalBundleAvailable) return "PACKAGE READY"; return "NOT INSTALLED"; } }
        /// <summary>
        /// With the DLC and a profile installed this reports GTA + HUD ACTIVE, even when the
        /// profile sets Enabled to false.
        /// </summary>
        public string CountyNamesStatus { get { if(CountyDlcInstalled&&CountyProfileInstalled) return "GTA + HUD ACTIVE"; if(CountyDlcInstalled) return "GTA DLC ACTIVE"; if(CountyProfileInstalled&&CountyProfileEnabled) return "HUD ACTIVE"; if(CountyProfileInstalled) return "HUD DISABLED"; return "NOT INSTALLED"; } }
        /// <summary>
        /// Writes only when the file is absent, so an edited profile is never overwritten.
        /// </summary>
        static void EnsurePostalProfile() { if(File.Exists(PostalProfilePath)) return; Directory.CreateDirectory(MapDirectory); File.WriteAllText(PostalProfilePath,"[MapProfile]"+Environment.NewLine+"Name=Ixrilor Blue-Line Postal Map v12.0"+Environment.NewLine+"AssetAuthor=Ixrilor"+Environment.NewLine); }
        /// <summary>
        /// Each key falls back to the value set by ResetProfiles when it is missing.
        /// </summary>
        void ReadPostalProfile() { if(!PostalProfileInstalled) return; try { InitializationFile ini=new InitializationFile(PostalProfilePath); PostalMapName=ini.ReadString("MapProfile","Name",PostalMapName); PostalAssetAuthor=ini.ReadString("MapProfile","AssetAuthor",PostalAssetAuthor);} catch(Exception ex){Game.LogTrivial("[RenvoLix] Map profile read error: "+ex.Message);} }
        /// <summary>
        /// Enabled defaults to true when the profile exists without that key.
        /// </summary>
        void ReadCountyProfile() { if(!CountyProfileInstalled) return; try { InitializationFile ini=new InitializationFile(CountyProfilePath); CountyProfileEnabled=ini.ReadBoolean("CountyNames","Enabled",true); MetroCountyName=ini.ReadString("CountyNames","MetroCounty",MetroCountyName); RuralCountyName=ini.ReadString("CountyNames","RuralCounty",RuralCountyName); MetroAreaName=ini.ReadString("CountyNames","MetroArea",MetroAreaName); StateName=ini.ReadString("CountyNames","StateName",StateName); SecondaryStateName=ini.ReadString("CountyNames","SecondaryState",SecondaryStateName);} catch(Exception ex){Game.LogTrivial("[RenvoLix] County profile read error: "+ex.Message);} }
        void ResetProfiles() { PostalMapName="Ixrilor Postal Map"; PostalAssetAuthor="Ixrilor"; CountyProfileEnabled=false; MetroCountyName="Los Angeles County"; RuralCountyName="Ventura County"; MetroAreaName="Los Angeles Metro Area"; StateName="Liberty State"; SecondaryStateName="Alderney State"; }
        static bool FindCountyDlc() { for(int i=0;i<CountyDlcCandidates.Length;i++) if(File.Exists(CountyDlcCandidates[i])) return true; return false; }
        /// <summary>
        /// A missing or unreadable file yields MinValue, so a file appearing or disappearing
        /// changes the value Tick compares.
        /// </summary>
        static DateTime GetWriteTime(string path) { try { return File.Exists(path)?File.GetLastWriteTimeUtc(path):DateTime.MinValue; } catch { return DateTime.MinValue; } }
    }
}

/*
 * Starts the plugin by loading settings, creating and initializing the postal, map, fuel,
 * HUD-data, HUD and menu services, then running an endless loop that yields to the game once per
 * pass and ticks the services. Finally shuts them down and clears game features on unload.
 */
using System;
using System.Windows.Forms;
namespace RenvoLix
{
    public static class EntryPoint
    {
        static IxrilorMenuSystem _menu; static IxriLorHudSystem _hud; static MapIntegrationService _mapIntegration; static StandalonePostalService _postals; static MapPackageManager _mapPackages; static IxriLorHudDataService _hudData;
        /// <summary>
        /// The HUD and menu receive the postal, HUD-data and map services, so those are built and
        /// initialized first. Any exception leaves the loop for good and is only logged.
        /// </summary>
        public static void Main() { try { PluginSettings settings=PluginSettings.Load(); ImmersionFeatures.Initialize(settings); _postals=new StandalonePostalService(settings); _postals.Initialize(); _mapPackages=new MapPackageManager(); _mapIntegration=new MapIntegrationService(); _mapIntegration.Initialize(); GasStationMapService.Initialize(); FuelSystem.Initialize(); _hudData=new IxriLorHudDataService(settings); _hudData.Initialize(); _hud=new IxriLorHudSystem(settings,_postals,_hudData,_mapIntegration); _menu=new IxrilorMenuSystem(settings,_postals,_mapPackages,_hud,_mapIntegration); Rage.Game.LogTrivial("[RenvoLix] v8.0.1 unified HUD/map rebuild loaded."); Rage.Game.DisplayNotification("Ixrilor's Helper v8.0.1 loaded. Press "+settings.MenuKey+"."); while(true){Rage.GameFiber.Yield(); GameFeatures.Tick(); FuelSystem.Tick(); _postals.Tick(); _mapIntegration.Tick(); _hudData.Tick(); _hud.Process(); _menu.Process(); ImmersionFeatures.Tick(); } } catch(Exception ex){Rage.Game.LogTrivial("[RenvoLix] Fatal error: "+ex);} }
        /// <summary>
        /// _hud and _postals stay null if Main failed before creating them. The static services are
        /// shut down either way.
        /// </summary>
        public static void Finally() { if(_hud!=null)_hud.Shutdown(); if(_postals!=null)_postals.Shutdown(); FuelSystem.Shutdown(); GasStationMapService.Shutdown(); GameFeatures.RemovePostalMapBlips(); ImmersionFeatures.Reset(); GameFeatures.Reset(); Rage.Game.LogTrivial("[RenvoLix] Unloaded."); }
    }
}

/*
 * Draws an in-game menu and turns keyboard and controller input into actions on player, vehicle,
 * world, HUD, postal and map-package services. The constructor fills every page once through the
 * Build methods. Each row is a MenuItem: its Action runs when the row is activated, and its Value
 * delegate runs again on every draw, so status rows stay live. Process must be called once per
 * frame. It first hands the frame to an active key-binding, controller-binding or HUD/gauge move
 * mode; otherwise it toggles visibility, moves the selection, activates or goes back, then draws.
 * Navigation state lives in _current, _selected and the _history stack, and every mode reads and
 * writes the shared key-edge table _keyStates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Rage;

namespace RenvoLix
{
    /// <summary>
    /// All pages are instance fields created together with the object, and only their item lists
    /// change later. After construction, only the saved add-on vehicle page is ever cleared and
    /// refilled; every other page keeps the rows added by the Build methods.
    /// </summary>
    internal sealed class IxrilorMenuSystem
    {
        /// <summary>
        /// Built once when the type is initialised. Key capture scans this array both for its
        /// release gate and for the capture itself. When several keys are held at once, the first
        /// one found in this order is the key that gets bound.
        /// </summary>
        private static readonly Keys[] BindableKeys = BuildBindableKeys();

        /// <summary>
        /// One menu row. A null Action makes activation a no-op, which is how status and info rows
        /// work. A null Value leaves the right side of the row blank. Value is called on every
        /// frame the row is on screen, so the text it returns always reflects the current state.
        /// </summary>
        private sealed class MenuItem
        {
            /// <summary>
            /// Drawn on the left of the row. ToggleItem also puts it into its ON/OFF notice.
            /// </summary>
            public string Name;
            public string Description;
            /// <summary>
            /// If this returns exactly "ON" or "OFF", DrawMenu colours the value green or red. Any
            /// other text is drawn light blue.
            /// </summary>
            public Func<string> Value;
            public Action Action;

            public MenuItem(string name, string description, Action action, Func<string> value)
            {
                Name = name;
                Description = description;
                Action = action;
                Value = value;
            }
        }

        /// <summary>
        /// Title and Subtitle fill the header band. While the page is current, Items is drawn in
        /// list order and indexed by _selected.
        /// </summary>
        private sealed class MenuPage
        {
            public string Title;
            public string Subtitle;
            public List<MenuItem> Items = new List<MenuItem>();

            public MenuPage(string title, string subtitle)
            {
                Title = title;
                Subtitle = subtitle;
            }
        }

        /// <summary>
        /// _settings, _hud and _mapIntegration are used without null checks. _postals and
        /// _mapPackages may be null; every row that touches them shows UNAVAILABLE, 0 or a notice
        /// instead of calling them.
        /// </summary>
        private readonly PluginSettings _settings;
        private readonly StandalonePostalService _postals;
        private readonly MapPackageManager _mapPackages;
        private readonly IxriLorHudSystem _hud;
        private readonly MapIntegrationService _mapIntegration;
        /// <summary>
        /// Down state of each key the last time WasKeyPressed polled it. An entry changes only when
        /// that key is polled. Binding code also writes true here to swallow a press that is still
        /// held when the menu comes back.
        /// </summary>
        private readonly Dictionary<Keys,bool> _keyStates = new Dictionary<Keys,bool>();
        /// <summary>
        /// Pages left by entering a submenu. GoBack pops one page; when the stack is empty, Back
        /// closes the menu. ResetToMain clears the stack each time the menu is opened.
        /// </summary>
        private readonly Stack<MenuPage> _history = new Stack<MenuPage>();
        /// <summary>
        /// Root page. The constructor makes it current, and every reopen returns to it.
        /// </summary>
        private readonly MenuPage _main = new MenuPage("IXRILOR'S HELPER","MAIN MENU");
        private readonly MenuPage _player = new MenuPage("PLAYER OPTIONS","PLAYER TOOLS");
        private readonly MenuPage _vehicle = new MenuPage("VEHICLE OPTIONS","VEHICLE TOOLS");
        private readonly MenuPage _immersion = new MenuPage("IMMERSION OPTIONS","SEATBELT, CROUCH, AND VEHICLE TRACKING");
        private readonly MenuPage _vehicleSpawner = new MenuPage("VEHICLE SPAWNER","BASE GAME OR CUSTOM MODEL");
        private readonly MenuPage _baseGameVehicles = new MenuPage("BASE GAME VEHICLES","READY-TO-SPAWN VEHICLES");
        private readonly MenuPage _savedAddOnVehicles = new MenuPage("SAVED ADD-ON VEHICLES","OPTIONAL INI VEHICLE LIST");
        private readonly MenuPage _weapons = new MenuPage("WEAPON OPTIONS","WEAPON TOOLS");
        private readonly MenuPage _teleport = new MenuPage("TELEPORT OPTIONS","TRAVEL TOOLS");
        private readonly MenuPage _world = new MenuPage("WORLD OPTIONS","WORLD CONTROLS");
        private readonly MenuPage _locationHud = new MenuPage("LOCATION HUD","STREET, ZONE, AND POSTAL DISPLAY");
        /// <summary>
        /// Reached from the Location HUD page, not directly from the World page.
        /// </summary>
        private readonly MenuPage _postalMapPage = new MenuPage("IXRILOR POSTAL MAP","NUMBERED PAUSE-MAP POSTALS AND ROUTING");
        private readonly MenuPage _mapAddOns = new MenuPage("MAP ADD-ONS","POSTAL TEXTURES, RESTORE PACKAGES, AND COUNTY NAMES");
        private readonly MenuPage _settingsPage = new MenuPage("SETTINGS","PLUGIN INFORMATION");

        /// <summary>
        /// Page currently shown and navigated. It is set in the constructor and is never null
        /// afterwards.
        /// </summary>
        private MenuPage _current;
        /// <summary>
        /// Index into _current.Items. It is reset to 0 on every page change and kept in range by
        /// MoveSelection. DrawMenu and ActivateSelected both index the list with it without a
        /// bounds check when the page has rows.
        /// </summary>
        private int _selected;
        /// <summary>
        /// Whether the menu is drawn and navigated. Binding and move modes clear it while they run
        /// and set it again when they finish. Keyboard prompts clear it only for the span of the
        /// input call.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Lock state requested last. Each use of the lock row flips this value before passing it
        /// to SetVehicleLocked, so successive uses alternate between lock and unlock requests.
        /// </summary>
        private bool _vehicleLocked;
        /// <summary>
        /// Trimmed model name typed during this run; empty means nothing has been typed yet. The
        /// display name below starts equal to it and changes only after a successful save.
        /// </summary>
        private string _lastTypedVehicle = string.Empty;
        private string _lastTypedVehicleDisplay = string.Empty;
        /// <summary>
        /// While this is not None, Process runs keyboard capture instead of the menu.
        /// </summary>
        private KeyBindTarget _keyBindTarget = KeyBindTarget.None;
        /// <summary>
        /// Stays false until no bindable key is held. This stops the key that selected the binding
        /// row from being captured as the new binding.
        /// </summary>
        private bool _keyBindCanCapture;
        /// <summary>
        /// While this is not None, Process runs controller-button capture. The release flag below
        /// plays the same role as the keyboard one.
        /// </summary>
        private ControllerBindTarget _controllerBindTarget = ControllerBindTarget.None;
        private bool _controllerBindCanCapture;
        /// <summary>
        /// While set, arrow and D-pad presses move the location HUD. The two originals hold the
        /// position from when the mode began, so a cancel can put it back.
        /// </summary>
        private bool _hudMoveMode;
        private float _hudMoveOriginalX;
        private float _hudMoveOriginalY;
        /// <summary>
        /// Gauge-cluster version of the HUD move state. Its originals are likewise restored on
        /// cancel.
        /// </summary>
        private bool _gaugeMoveMode;
        private float _gaugeMoveOriginalX;
        private float _gaugeMoveOriginalY;

        // Maximum simultaneous menu rows. Long vehicle lists use scrolling.
        private const int MaxVisibleItems = 9;

        /// <summary>
        /// Control ids passed with pad index 0 to the game's control natives. Process and the move
        /// modes pair each of these with a second id in the same WasControllerPressed call.
        /// </summary>
        private const int ControlDPadUp = 172;
        private const int ControlDPadDown = 173;
        private const int ControlDPadLeft = 174;
        private const int ControlDPadRight = 175;
        private const int ControlAccept = 201;
        private const int ControlCancel = 202;
        /// <summary>
        /// Read only as a held control, in the open/close combination in Process.
        /// </summary>
        private const int ControlFrontendLb = 205;

        /// <summary>
        /// Which keyboard shortcut a capture writes to. None means no capture is running.
        /// </summary>
        private enum KeyBindTarget
        {
            None,
            Seatbelt,
            Crouch
        }

        /// <summary>
        /// Which controller binding a capture writes to. None means no capture is running.
        /// ProcessControllerBinding treats every value other than Seatbelt as Crouch.
        /// </summary>
        private enum ControllerBindTarget
        {
            None,
            Seatbelt,
            Crouch
        }

        /// <summary>
        /// The Submenu rows hold references to their page objects, so a page filled after its row
        /// was added still shows its rows. _current is set only after all pages are built.
        /// </summary>
        public IxrilorMenuSystem(PluginSettings settings, StandalonePostalService postals, MapPackageManager mapPackages, IxriLorHudSystem hud, MapIntegrationService mapIntegration)
        {
            _settings = settings;
            _postals = postals;
            _mapPackages = mapPackages;
            _hud = hud;
            _mapIntegration = mapIntegration;
            BuildMenus();
            _current = _main;
        }

        /// <summary>
        /// The four modes are checked in a fixed order, and each returns early. At most one mode
        /// runs per frame, the menu key is not read while any of them is active, and feature
        /// shortcuts stay suppressed for the whole time a mode runs.
        /// </summary>
        public void Process()
        {
            if (_keyBindTarget != KeyBindTarget.None)
            {
                ImmersionFeatures.SetFeatureInputSuppressed(true);
                ProcessKeyBinding();
                DrawKeyBindingPrompt();
                return;
            }

            if (_controllerBindTarget != ControllerBindTarget.None)
            {
                ImmersionFeatures.SetFeatureInputSuppressed(true);
                ProcessControllerBinding();
                DrawControllerBindingPrompt();
                return;
            }

            if (_hudMoveMode)
            {
                ImmersionFeatures.SetFeatureInputSuppressed(true);
                ProcessHudMoveMode();
                DrawHudMovePrompt();
                return;
            }

            if (_gaugeMoveMode)
            {
                ImmersionFeatures.SetFeatureInputSuppressed(true);
                ProcessGaugeMoveMode();
                DrawGaugeMovePrompt();
                return;
            }

            // Needs LB held while D-pad right is newly pressed. Because && short-circuits, no
            // control is queried at all when the controller-menu setting is off.
            bool openRequestedByController = _settings.ControllerMenuEnabled &&
                IsControllerPressed(ControlFrontendLb) &&
                WasControllerPressed(ControlDPadRight);

            // WasKeyPressed is the left operand, so the menu key's stored state is refreshed every
            // frame, even on frames when the controller combination fires.
            if (WasKeyPressed(_settings.MenuKey) || openRequestedByController)
            {
                // Every open starts at the main page with an empty history. Closing keeps the
                // current page, but the next open resets it anyway.
                _visible = !_visible;
                if (_visible)
                    ResetToMain();
            }

            // Feature shortcuts are suppressed exactly while the menu is open. The suppression is
            // lifted on the first frame after the menu closes.
            ImmersionFeatures.SetFeatureInputSuppressed(_visible);
            if (!_visible)
                return;

            // Disabling lasts for the current frame only, so it is repeated on every frame the
            // menu is open. WasControllerPressed also reads the disabled state, so the menu still
            // sees these presses.
            DisableMenuControls();

            // Every navigation check is edge-triggered, so holding a key moves one row per press,
            // not per frame. Up and down are both applied in the same frame, so pressing both
            // leaves the selection where it was, even across the wrap.
            if (WasKeyPressed(_settings.UpKey) || WasControllerPressed(ControlDPadUp, 188))
                MoveSelection(-1);

            if (WasKeyPressed(_settings.DownKey) || WasControllerPressed(ControlDPadDown, 187))
                MoveSelection(1);

            // Activation is handled before Back. A row action that changes the page or hides the
            // menu therefore takes effect first, and a Back press in the same frame then acts on
            // the new state.
            if (WasKeyPressed(_settings.SelectKey) || WasControllerPressed(ControlAccept, 176))
                ActivateSelected();

            if (WasKeyPressed(_settings.BackKey) || WasControllerPressed(ControlCancel, 177))
                GoBack();

            // Drawing comes last, so the frame shows the page and selection that this frame's
            // actions produced. An action that just cleared _visible, such as Close Menu, still
            // gets this one draw.
            DrawMenu();
        }

        /// <summary>
        /// Adds the main page rows, then fills each sub-page. BuildWorldMenu fills the Location HUD
        /// page. The postal map and map add-on pages are filled here as well, even though users
        /// reach them through deeper pages.
        /// </summary>
        private void BuildMenus()
        {
            _main.Items.Add(Submenu("Player", "Health, protection, movement, and visibility.", _player));
            _main.Items.Add(Submenu("Vehicle", "Spawner, repairs, upgrades, and vehicle controls.", _vehicle));
            _main.Items.Add(Submenu("Immersion", "Seatbelt, crouch, and last-vehicle tracking.", _immersion));
            _main.Items.Add(Submenu("Weapons", "Give, remove, refill, and manage weapons.", _weapons));
            _main.Items.Add(Submenu("Teleport", "Waypoint and useful-location travel.", _teleport));
            _main.Items.Add(Submenu("World", "Weather, lighting, time, and world controls.", _world));
            _main.Items.Add(Submenu("Settings", "View controls and plugin information.", _settingsPage));
            // Hiding the menu without clearing the history is enough, because the next open calls
            // ResetToMain.
            _main.Items.Add(ActionItem("Close Menu", "Close Ixrilor's Helper.", delegate { _visible = false; }));

            BuildPlayerMenu();
            BuildVehicleMenu();
            BuildImmersionMenu();
            BuildWeaponMenu();
            BuildTeleportMenu();
            BuildWorldMenu();
            BuildPostalMapMenu();
            BuildMapAddOnsMenu();
            BuildSettingsMenu();
        }

        /// <summary>
        /// Each toggle flips a static flag on GameFeatures, and the notice reads the flag back
        /// after the flip.
        /// </summary>
        private void BuildPlayerMenu()
        {
            _player.Items.Add(ToggleItem("God Mode", "Prevent the player from taking damage.", delegate { GameFeatures.GodMode = !GameFeatures.GodMode; }, delegate { return GameFeatures.GodMode; }));
            _player.Items.Add(ToggleItem("Never Wanted", "Continuously clear the player's wanted level.", delegate { GameFeatures.NeverWanted = !GameFeatures.NeverWanted; }, delegate { return GameFeatures.NeverWanted; }));
            _player.Items.Add(ToggleItem("Invisible", "Hide the player model.", delegate { GameFeatures.Invisible = !GameFeatures.Invisible; }, delegate { return GameFeatures.Invisible; }));
            _player.Items.Add(ToggleItem("No Ragdoll", "Prevent the player from falling into ragdoll.", delegate { GameFeatures.NoRagdoll = !GameFeatures.NoRagdoll; }, delegate { return GameFeatures.NoRagdoll; }));
            _player.Items.Add(ToggleItem("Fast Run", "Increase the player's running and sprinting speed.", delegate { GameFeatures.FastRun = !GameFeatures.FastRun; }, delegate { return GameFeatures.FastRun; }));
            _player.Items.Add(ToggleItem("Police Ignore", "Make police ignore the player while enabled.", delegate { GameFeatures.PoliceIgnore = !GameFeatures.PoliceIgnore; }, delegate { return GameFeatures.PoliceIgnore; }));
            _player.Items.Add(ToggleItem("Freeze Player", "Freeze or unfreeze the player in place.", delegate { GameFeatures.FreezePlayer = !GameFeatures.FreezePlayer; }, delegate { return GameFeatures.FreezePlayer; }));
            _player.Items.Add(ToggleItem("Unlimited Stamina", "Continuously restore player stamina.", delegate { GameFeatures.UnlimitedStamina = !GameFeatures.UnlimitedStamina; }, delegate { return GameFeatures.UnlimitedStamina; }));
            _player.Items.Add(ToggleItem("Super Jump", "Enable a stronger jump.", delegate { GameFeatures.SuperJump = !GameFeatures.SuperJump; }, delegate { return GameFeatures.SuperJump; }));
            _player.Items.Add(ActionItem("Heal and Armor", "Restore full health and armor.", delegate { GameFeatures.Heal(); Notify("Health and armor restored."); }));
            // The out message from AddStoryModeMoney is shown as it is, so both success and
            // refusal wording come from that method.
            _player.Items.Add(ActionItem("Add $10,000", "Add $10,000 to story-mode cash. Single-player only.", delegate { string m; GameFeatures.AddStoryModeMoney(10000, out m); Notify(m); }));
            _player.Items.Add(ActionItem("Add $100,000", "Add $100,000 to story-mode cash. Single-player only.", delegate { string m; GameFeatures.AddStoryModeMoney(100000, out m); Notify(m); }));
            // Blank text, non-numeric text and numbers outside the int range are rejected before
            // SetStoryModeMoney is called. int.TryParse also accepts a leading sign and
            // surrounding white space, so " -500 " reaches the setter as -500.
            _player.Items.Add(ActionItem("Set Custom Money", "Type a story-mode cash amount. Single-player only.", delegate
            {
                _visible = false;
                string input = GameFeatures.GetKeyboardInput("100000", 10);
                // _visible is restored before validation, so the menu comes back whether or not
                // the amount is accepted.
                _visible = true;
                int amount;
                if (string.IsNullOrWhiteSpace(input) || !int.TryParse(input, out amount))
                { Notify("Invalid money amount."); return; }
                string message;
                GameFeatures.SetStoryModeMoney(amount, out message);
                Notify(message);
            }));
            _player.Items.Add(ActionItem("Clear Blood and Damage", "Clean visible blood and injury marks from the player.", delegate { GameFeatures.ClearBlood(); Notify("Player appearance cleaned."); }));
            _player.Items.Add(ActionItem("Clear Wanted Level", "Remove the current wanted level once.", delegate { GameFeatures.ClearWanted(); Notify("Wanted level cleared."); }));
        }

        /// <summary>
        /// Fills the vehicle page, the spawner page and the base-game list, then builds the saved
        /// add-on page from the INI file. Most vehicle rows turn a bool from GameFeatures into
        /// either a success notice or a "not inside a vehicle" notice.
        /// </summary>
        private void BuildVehicleMenu()
        {
            _vehicle.Items.Add(Submenu("Vehicle Spawner", "Open base-game, typed, and saved add-on spawning options.", _vehicleSpawner));
            _vehicle.Items.Add(ToggleItem("Vehicle God Mode", "Make the vehicle you are driving invincible.", delegate { GameFeatures.VehicleGodMode = !GameFeatures.VehicleGodMode; }, delegate { return GameFeatures.VehicleGodMode; }));
            _vehicle.Items.Add(ActionItem("Repair Vehicle", "Repair the current vehicle completely.", delegate { GameFeatures.RepairVehicle(); Notify("Vehicle repaired."); }));
            _vehicle.Items.Add(ActionItem("Fix Vehicle Tires", "Repair every tire on the current vehicle.", delegate { Notify(GameFeatures.FixVehicleTires() ? "Vehicle tires repaired." : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Close All Doors", "Close every door on the current vehicle.", delegate { Notify(GameFeatures.CloseVehicleDoors() ? "Vehicle doors closed." : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Set License Plate", "Type a custom license plate for the current vehicle.", delegate
            {
                _visible = false;
                string plate = GameFeatures.GetKeyboardInput("CYTATRA", 8);
                _visible = true;
                // Only null counts as a cancel here. The vehicle-model and postal prompts also
                // treat blank input as a cancel.
                if (plate == null) { Notify("License plate entry canceled."); return; }
                Notify(GameFeatures.SetVehiclePlate(plate) ? "License plate updated." : "You are not inside a vehicle.");
            }));
            _vehicle.Items.Add(ActionItem("Toggle Engine", "Turn the current vehicle engine on or off.", delegate { bool engineOn; Notify(GameFeatures.ToggleVehicleEngine(out engineOn) ? "Engine: " + (engineOn ? "ON" : "OFF") : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ToggleItem("Automatic Turn Signals", "Automatically activate indicators while steering. Manual signals and hazards still override it.", delegate { GameFeatures.AutoTurnSignals = !GameFeatures.AutoTurnSignals; }, delegate { return GameFeatures.AutoTurnSignals; }));
            // Status row with no Action, so selecting it does nothing. Its text is fetched again
            // on every draw.
            _vehicle.Items.Add(new MenuItem("Automatic Signal Status", "Shows the current automatic indicator state.", null, delegate { return GameFeatures.GetAutomaticSignalStatus(); }));
            _vehicle.Items.Add(ActionItem("Toggle Left Signal", "Turn the left indicator on or off.", delegate { Notify(GameFeatures.ToggleLeftSignal() ? "Left signal: " + (GameFeatures.LeftSignal ? "ON" : "OFF") : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Toggle Right Signal", "Turn the right indicator on or off.", delegate { Notify(GameFeatures.ToggleRightSignal() ? "Right signal: " + (GameFeatures.RightSignal ? "ON" : "OFF") : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Toggle Hazard Signals", "Turn both indicators on or off.", delegate { Notify(GameFeatures.ToggleHazardSignals() ? "Hazards: " + (GameFeatures.HazardSignals ? "ON" : "OFF") : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Turn Signals Off", "Turn off all indicator lights.", delegate { Notify(GameFeatures.TurnSignalsOff() ? "Turn signals turned off." : "You are not inside a vehicle."); }));
            // _vehicleLocked flips before the call. The notice names the state just requested, or
            // reports that no vehicle was found.
            _vehicle.Items.Add(ActionItem("Lock or Unlock Vehicle", "Lock the vehicle you are driving or the nearest vehicle within 10 meters.", delegate { _vehicleLocked = !_vehicleLocked; Notify(GameFeatures.SetVehicleLocked(_vehicleLocked) ? "Vehicle: " + (_vehicleLocked ? "LOCKED" : "UNLOCKED") : "No vehicle was found within 10 meters."); }));
            // Fixed text. This row does not read the range that SetVehicleLocked uses.
            _vehicle.Items.Add(new MenuItem("Remote Lock Range", "Outside-vehicle locking targets the nearest vehicle.", null, delegate { return "10M"; }));
            _vehicle.Items.Add(ActionItem("Max Vehicle Upgrades", "Install the highest available vehicle modifications.", delegate { Notify(GameFeatures.MaxUpgradeVehicle() ? "Maximum upgrades applied." : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Random Paint", "Apply random primary and secondary paint colors.", delegate { Notify(GameFeatures.RandomizeVehicleColor() ? "Vehicle colors randomized." : "You are not inside a vehicle."); }));
            _vehicle.Items.Add(ActionItem("Flip Vehicle", "Place the current vehicle upright.", delegate { GameFeatures.FlipVehicle(); Notify("Vehicle flipped."); }));
            _vehicle.Items.Add(ActionItem("Clean Vehicle", "Remove dirt from the current vehicle.", delegate { GameFeatures.CleanVehicle(); Notify("Vehicle cleaned."); }));
            _vehicle.Items.Add(ActionItem("Boost Vehicle", "Apply a forward-speed boost.", delegate { GameFeatures.BoostVehicle(); Notify("Vehicle boosted."); }));
            _vehicle.Items.Add(ActionItem("Delete Vehicle", "Delete the vehicle you are currently using.", delegate { GameFeatures.DeleteVehicle(); Notify("Vehicle deleted."); }));

            // Passes the method group as the Action; EnterAndSpawnVehicle handles the prompt and
            // the spawn.
            _vehicleSpawner.Items.Add(ActionItem("Enter Add-On Vehicle Model", "Type the exact add-on vehicle spawn name using GTA's keyboard.", EnterAndSpawnVehicle));
            // Passes the model string as both the model and the display name, so the success
            // notice shows the typed model rather than any saved display name.
            _vehicleSpawner.Items.Add(new MenuItem("Spawn Last Typed Vehicle", "Spawn the last model name entered during this session.", delegate
            {
                if (string.IsNullOrWhiteSpace(_lastTypedVehicle)) { Notify("No vehicle model has been entered yet."); return; }
                SpawnVehicleWithFeedback(_lastTypedVehicle, _lastTypedVehicle);
            }, delegate { return string.IsNullOrWhiteSpace(_lastTypedVehicle) ? "NONE" : _lastTypedVehicle; }));
            // Prompts for a display name, seeded with the saved display name or, if none, the
            // model, and writes both through SavedVehicleService. Only a successful save updates
            // the session display name and rebuilds the saved page. The service's message is shown
            // either way.
            _vehicleSpawner.Items.Add(ActionItem("Save Last Typed Vehicle", "Save the last typed model into the Saved Add-On Vehicles list.", delegate
            {
                if (string.IsNullOrWhiteSpace(_lastTypedVehicle)) { Notify("No vehicle model has been entered yet."); return; }
                _visible = false;
                string displayName = GameFeatures.GetKeyboardInput(string.IsNullOrWhiteSpace(_lastTypedVehicleDisplay) ? _lastTypedVehicle : _lastTypedVehicleDisplay, 40);
                _visible = true;
                if (displayName == null) { Notify("Save canceled."); return; }
                string message;
                // Path.Combine gives a relative path, which file APIs resolve against the process
                // working directory. RebuildSavedVehicleMenu loads from the same path.
                if (SavedVehicleService.SaveVehicle(Path.Combine("Plugins", "RenvoLix.ini"), _lastTypedVehicle, displayName, out message)) { _lastTypedVehicleDisplay = displayName; RebuildSavedVehicleMenu(); }
                Notify(message);
            }));
            _vehicleSpawner.Items.Add(Submenu("Base Game Vehicles", "Browse built-in GTA V vehicle models.", _baseGameVehicles));
            // Custom submenu row: it rebuilds the saved page from the INI file before pushing the
            // current page, so entering always shows the file's current content.
            _vehicleSpawner.Items.Add(new MenuItem("Saved Add-On Vehicles", "Optional vehicles stored in the INI file.", delegate
            {
                RebuildSavedVehicleMenu();
                _history.Push(_current);
                _current = _savedAddOnVehicles;
                _selected = 0;
            }, delegate { return ">"; }));

            // The first string is the row label. The second is the model name handed to
            // TrySpawnVehicle.
            AddSpawnItem(_baseGameVehicles, "Police Cruiser", "police");
            AddSpawnItem(_baseGameVehicles, "Police Cruiser 2", "police2");
            AddSpawnItem(_baseGameVehicles, "Police Cruiser 3", "police3");
            AddSpawnItem(_baseGameVehicles, "Police Buffalo", "police4");
            AddSpawnItem(_baseGameVehicles, "Sheriff Cruiser", "sheriff");
            AddSpawnItem(_baseGameVehicles, "Sheriff SUV", "sheriff2");
            AddSpawnItem(_baseGameVehicles, "FIB Buffalo", "fbi");
            AddSpawnItem(_baseGameVehicles, "FIB Granger", "fbi2");
            AddSpawnItem(_baseGameVehicles, "Buffalo", "buffalo");
            AddSpawnItem(_baseGameVehicles, "Granger", "granger");
            AddSpawnItem(_baseGameVehicles, "Dominator", "dominator");
            AddSpawnItem(_baseGameVehicles, "Baller", "baller");
            AddSpawnItem(_baseGameVehicles, "Sultan", "sultan");
            AddSpawnItem(_baseGameVehicles, "Banshee", "banshee");
            // Builds the saved page once at startup. It is built again on entry, on reload and
            // after each successful save.
            RebuildSavedVehicleMenu();
        }

        /// <summary>
        /// Rows for the seatbelt, crouch and last-vehicle features in ImmersionFeatures. Key and
        /// controller rows start a binding mode when selected, and their value shows the binding
        /// currently held in settings.
        /// </summary>
        private void BuildImmersionMenu()
        {
            _immersion.Items.Add(ToggleItem(
                "Seatbelt System",
                "Enable or disable Ixrilor's built-in seatbelt system.",
                delegate { ImmersionFeatures.SeatbeltEnabled = !ImmersionFeatures.SeatbeltEnabled; },
                delegate { return ImmersionFeatures.SeatbeltEnabled; }));

            // The key name is joined into the description when the row is built, so this text
            // keeps the key that was set at that moment.
            _immersion.Items.Add(ActionItem(
                "Fasten / Unfasten Seatbelt",
                "Toggle the seatbelt while inside a vehicle. The default shortcut is " + _settings.SeatbeltKey + ".",
                delegate
                {
                    string message;
                    ImmersionFeatures.ToggleSeatbelt(out message);
                    Notify(message);
                }));


            // Selecting the row hides the menu and arms key capture. From the next frame on,
            // Process shows the capture prompt instead of the menu.
            _immersion.Items.Add(new MenuItem(
                "Seatbelt Key",
                "Select to press and save a different keyboard key.",
                delegate { BeginKeyBinding(KeyBindTarget.Seatbelt); },
                delegate { return _settings.SeatbeltKey.ToString(); }));

            // ControllerBindings.GetName turns the stored control into the text shown; a cleared
            // binding is stored as -1.
            _immersion.Items.Add(new MenuItem(
                "Seatbelt Controller",
                "Select, release the current button, then press the new controller button.",
                delegate { BeginControllerBinding(ControllerBindTarget.Seatbelt); },
                delegate { return ControllerBindings.GetName(_settings.SeatbeltControllerControl); }));

            // Read-only status row; its text comes from ImmersionFeatures on each draw.
            _immersion.Items.Add(new MenuItem(
                "Seatbelt Status",
                "Current seatbelt state.",
                null,
                delegate { return ImmersionFeatures.GetSeatbeltStatus(); }));

            _immersion.Items.Add(ToggleItem(
                "Block Exit While Belted",
                "Prevent accidental vehicle exits until the seatbelt is unfastened.",
                delegate { ImmersionFeatures.SeatbeltPreventExit = !ImmersionFeatures.SeatbeltPreventExit; },
                delegate { return ImmersionFeatures.SeatbeltPreventExit; }));

            _immersion.Items.Add(ToggleItem(
                "Seatbelt HUD",
                "Show the seatbelt status beneath the bottom-right street and postal HUD.",
                delegate { ImmersionFeatures.SeatbeltIndicator = !ImmersionFeatures.SeatbeltIndicator; },
                delegate { return ImmersionFeatures.SeatbeltIndicator; }));

            _immersion.Items.Add(ToggleItem(
                "Crouch System",
                "Enable smooth crouched movement and aiming. Default shortcut: " + _settings.CrouchKey + ".",
                delegate { ImmersionFeatures.CrouchEnabled = !ImmersionFeatures.CrouchEnabled; },
                delegate { return ImmersionFeatures.CrouchEnabled; }));

            _immersion.Items.Add(ActionItem(
                "Toggle Crouch",
                "Toggle the crouched movement stance while on foot.",
                delegate
                {
                    string message;
                    ImmersionFeatures.ToggleCrouch(out message);
                    Notify(message);
                }));

            _immersion.Items.Add(new MenuItem(
                "Crouch Key",
                "Select to press and save a different keyboard key.",
                delegate { BeginKeyBinding(KeyBindTarget.Crouch); },
                delegate { return _settings.CrouchKey.ToString(); }));

            _immersion.Items.Add(new MenuItem(
                "Crouch Controller",
                "Select, release the current button, then press the new controller button.",
                delegate { BeginControllerBinding(ControllerBindTarget.Crouch); },
                delegate { return ControllerBindings.GetName(_settings.CrouchControllerControl); }));


            _immersion.Items.Add(new MenuItem(
                "Crouch Status",
                "Current crouch state.",
                null,
                delegate { return ImmersionFeatures.GetCrouchStatus(); }));

            // Goes through SetLastVehicleMarkerEnabled instead of assigning the property, unlike
            // the other toggles on this page.
            _immersion.Items.Add(ToggleItem(
                "Last Vehicle Marker",
                "Show a small white circle only after you leave the last vehicle you drove.",
                delegate { ImmersionFeatures.SetLastVehicleMarkerEnabled(!ImmersionFeatures.LastVehicleMarkerEnabled); },
                delegate { return ImmersionFeatures.LastVehicleMarkerEnabled; }));

            _immersion.Items.Add(new MenuItem(
                "Last Vehicle Status",
                "Shows DRIVING while the marker is hidden and PARKED after you leave the vehicle.",
                null,
                delegate { return ImmersionFeatures.GetLastVehicleStatus(); }));

            // The notice is shown without checking whether a marker existed.
            _immersion.Items.Add(ActionItem(
                "Clear Last Vehicle Marker",
                "Remove the white minimap circle and forget the tracked vehicle.",
                delegate
                {
                    ImmersionFeatures.ClearLastVehicleMarker();
                    Notify("Last vehicle marker cleared.");
                }));
        }

        /// <summary>
        /// Each give row passes a weapon name and an ammunition count to GiveWeapon. The notice is
        /// shown without checking any result.
        /// </summary>
        private void BuildWeaponMenu()
        {
            _weapons.Items.Add(ToggleItem("Infinite Ammo", "Keep the current weapon magazine full.", delegate { GameFeatures.InfiniteAmmo = !GameFeatures.InfiniteAmmo; }, delegate { return GameFeatures.InfiniteAmmo; }));
            _weapons.Items.Add(ActionItem("Refill Current Weapon", "Give the selected weapon additional ammunition.", delegate { GameFeatures.RefillWeapon(); Notify("Current weapon refilled."); }));
            _weapons.Items.Add(ActionItem("Give Combat Pistol", "Give the player a Combat Pistol with ammunition.", delegate { GameFeatures.GiveWeapon("WEAPON_COMBATPISTOL", 250); Notify("Combat Pistol added."); }));
            _weapons.Items.Add(ActionItem("Give Pump Shotgun", "Give the player a Pump Shotgun with ammunition.", delegate { GameFeatures.GiveWeapon("WEAPON_PUMPSHOTGUN", 120); Notify("Pump Shotgun added."); }));
            _weapons.Items.Add(ActionItem("Give Carbine Rifle", "Give the player a Carbine Rifle with ammunition.", delegate { GameFeatures.GiveWeapon("WEAPON_CARBINERIFLE", 500); Notify("Carbine Rifle added."); }));
            _weapons.Items.Add(ActionItem("Give Stun Gun", "Give the player a Stun Gun.", delegate { GameFeatures.GiveWeapon("WEAPON_STUNGUN", 25); Notify("Stun Gun added."); }));
            _weapons.Items.Add(ActionItem("Give SMG", "Give the player an SMG with ammunition.", delegate { GameFeatures.GiveWeapon("WEAPON_SMG", 500); Notify("SMG added."); }));
            _weapons.Items.Add(ActionItem("Give Flashlight", "Give the player a handheld flashlight.", delegate { GameFeatures.GiveWeapon("WEAPON_FLASHLIGHT", 1); Notify("Flashlight added."); }));
            _weapons.Items.Add(ActionItem("Remove All Weapons", "Remove every weapon from the player.", delegate { GameFeatures.RemoveAllWeapons(); Notify("All weapons removed."); }));
        }

        /// <summary>
        /// The waypoint row reports whether a waypoint was found. The fixed-location rows pass a
        /// position and a second float to the teleport helper and show no notice.
        /// </summary>
        private void BuildTeleportMenu()
        {
            _teleport.Items.Add(ActionItem("Teleport to Waypoint", "Travel to the waypoint marked on the map.", delegate { Notify(GameFeatures.TeleportToWaypoint() ? "Teleported to waypoint." : "No waypoint was found."); }));

            _teleport.Items.Add(ActionItem("Mission Row Police Station", "Teleport to Mission Row Police Station.", delegate { GameFeatures.TeleportSafely(new Vector3(441.12f, -981.92f, 30.69f), 90f); }));
            _teleport.Items.Add(ActionItem("Sandy Sheriff - Roadside", "Teleport to the road beside Sandy Shores Sheriff.", delegate { GameFeatures.TeleportSafely(new Vector3(1866.22f, 3681.80f, 33.74f), 30f); }));
            _teleport.Items.Add(ActionItem("Paleto Bay Sheriff", "Teleport to Paleto Bay Sheriff's Station.", delegate { GameFeatures.TeleportSafely(new Vector3(-441.79f, 6018.45f, 31.49f), 315f); }));
            _teleport.Items.Add(ActionItem("Davis Police Station", "Teleport outside the Davis Police Station.", delegate { GameFeatures.TeleportSafely(new Vector3(383.74f, -1590.87f, 29.29f), 320f); }));
            _teleport.Items.Add(ActionItem("Vespucci Police Station", "Teleport outside the Vespucci Police Station.", delegate { GameFeatures.TeleportSafely(new Vector3(-1116.45f, -845.51f, 13.53f), 125f); }));
            _teleport.Items.Add(ActionItem("Rockford Hills Police Station", "Teleport outside the Rockford Hills Police Station.", delegate { GameFeatures.TeleportSafely(new Vector3(-560.72f, -133.15f, 38.05f), 205f); }));
            // Uses TeleportExact, while the other fixed locations use TeleportSafely.
            _teleport.Items.Add(ActionItem("Pillbox Hill - Lower Parking", "Teleport to the working lower parking location beside Pillbox Hill Medical.", delegate { GameFeatures.TeleportExact(new Vector3(357.82f, -590.15f, 28.79f), 250f); }));
            _teleport.Items.Add(ActionItem("Los Santos Airport", "Teleport to Los Santos International Airport.", delegate { GameFeatures.TeleportSafely(new Vector3(-1037.62f, -2737.79f, 20.17f), 330f); }));
        }

        /// <summary>
        /// Adds two submenu rows first, then fills the Location HUD page before adding the world
        /// toggles and actions. Time rows pass the hour in 24-hour form: 8, 12, 19 and 0.
        /// </summary>
        private void BuildWorldMenu()
        {
            _world.Items.Add(Submenu("Location HUD", "Street names, zone names, and postal-code display.", _locationHud));
            _world.Items.Add(Submenu("Map Add-ons", "Queue Postal Map install/restore packages and control county names.", _mapAddOns));
            BuildLocationHudMenu();
            _world.Items.Add(ToggleItem("Blackout", "Turn artificial city lights on or off.", delegate { GameFeatures.Blackout = !GameFeatures.Blackout; }, delegate { return GameFeatures.Blackout; }));
            _world.Items.Add(ToggleItem("Slow Motion", "Run the game at a slower time scale.", delegate { GameFeatures.SlowMotion = !GameFeatures.SlowMotion; }, delegate { return GameFeatures.SlowMotion; }));
            _world.Items.Add(ActionItem("Clear Nearby Area", "Clear nearby pedestrians, vehicles, and objects.", delegate { GameFeatures.ClearArea(); Notify("Nearby area cleared."); }));
            _world.Items.Add(ActionItem("Clear Weather", "Set the weather to clear.", delegate { GameFeatures.SetWeather("CLEAR"); Notify("Weather set to clear."); }));
            _world.Items.Add(ActionItem("Rainy Weather", "Set the weather to rain.", delegate { GameFeatures.SetWeather("RAIN"); Notify("Weather set to rain."); }));
            _world.Items.Add(ActionItem("Thunder Weather", "Set the weather to thunder.", delegate { GameFeatures.SetWeather("THUNDER"); Notify("Weather set to thunder."); }));
            _world.Items.Add(ActionItem("Foggy Weather", "Set the weather to foggy.", delegate { GameFeatures.SetWeather("FOGGY"); Notify("Weather set to foggy."); }));
            _world.Items.Add(ActionItem("Set Morning", "Set the game clock to 8:00 AM.", delegate { GameFeatures.SetTime(8); Notify("Time set to morning."); }));
            _world.Items.Add(ActionItem("Set Daytime", "Set the game clock to noon.", delegate { GameFeatures.SetTime(12); Notify("Time set to noon."); }));
            _world.Items.Add(ActionItem("Set Evening", "Set the game clock to 7:00 PM.", delegate { GameFeatures.SetTime(19); Notify("Time set to evening."); }));
            _world.Items.Add(ActionItem("Set Nighttime", "Set the game clock to midnight.", delegate { GameFeatures.SetTime(0); Notify("Time set to midnight."); }));
        }

        /// <summary>
        /// Mixes GameFeatures flags with values kept on _settings. Each settings toggle reads the
        /// current value and passes its negation to the matching setter.
        /// </summary>
        private void BuildLocationHudMenu()
        {
            _locationHud.Items.Add(Submenu("Ixrilor Postal Map", "Independent postal database, numbered pause-map markers, and postal routing.", _postalMapPage));
            _locationHud.Items.Add(ToggleItem("Location HUD", "Show or hide the bottom-right street, postal, zone, and compass display.", delegate { GameFeatures.LocationHud = !GameFeatures.LocationHud; }, delegate { return GameFeatures.LocationHud; }));
            _locationHud.Items.Add(ToggleItem("Seatbelt HUD", "Show the vehicle seatbelt status in the same movable bottom-right HUD stack.", delegate { ImmersionFeatures.SeatbeltIndicator = !ImmersionFeatures.SeatbeltIndicator; }, delegate { return ImmersionFeatures.SeatbeltIndicator; }));
            // Starts HUD move mode; BeginHudMoveMode records the position so the move can be
            // cancelled.
            _locationHud.Items.Add(new MenuItem("Move HUD On Screen", "Move the street, postal, zone, compass, and seatbelt HUD stack together.", BeginHudMoveMode, delegate { return "ADJUST"; }));
            // Coordinates are shown with three decimals, the same precision as the 0.003 step used
            // in move mode.
            _locationHud.Items.Add(new MenuItem("HUD Position", "Current saved screen coordinates.", null, delegate { return _settings.LocationHudX.ToString("0.000") + ", " + _settings.LocationHudY.ToString("0.000"); }));
            _locationHud.Items.Add(ActionItem("Reset HUD Position", "Return the location HUD to the default bottom-right position.", delegate { _settings.ResetLocationHudPosition(); GameFeatures.LocationHud = true; Notify("Location HUD reset to bottom right."); }));
            _locationHud.Items.Add(new MenuItem("Move Gauge Cluster", "Move only the RPM, speedometer, fuel bar, digital displays, and ODO/TRIP cluster.", BeginGaugeMoveMode, delegate { return "ADJUST"; }));
            _locationHud.Items.Add(new MenuItem("Gauge Position", "Current saved coordinates for the two-gauge cluster.", null, delegate { return _settings.HudGaugeX.ToString("0.000") + ", " + _settings.HudGaugeY.ToString("0.000"); }));
            _locationHud.Items.Add(ActionItem("Reset Gauge Position", "Return the two-gauge cluster to its default position.", delegate { _settings.ResetGaugeHudPosition(); Notify("Gauge cluster position reset."); }));
            _locationHud.Items.Add(ToggleItem("Street Names", "Show the current street and nearby cross street.", delegate { GameFeatures.ShowStreetName = !GameFeatures.ShowStreetName; }, delegate { return GameFeatures.ShowStreetName; }));
            _locationHud.Items.Add(ToggleItem("Postal Codes", "Show the matching three-digit map postal code.", delegate { GameFeatures.ShowPostalCode = !GameFeatures.ShowPostalCode; }, delegate { return GameFeatures.ShowPostalCode; }));
            _locationHud.Items.Add(ToggleItem("Zone Names", "Show the current city, neighborhood, or county zone.", delegate { GameFeatures.ShowZoneName = !GameFeatures.ShowZoneName; }, delegate { return GameFeatures.ShowZoneName; }));
            _locationHud.Items.Add(ToggleItem("Compass", "Show the live compass direction and heading.", delegate { GameFeatures.ShowCompass = !GameFeatures.ShowCompass; }, delegate { return GameFeatures.ShowCompass; }));
            // Uses the same read-then-negate pattern as the rows below, all of which write through
            // _settings setters.
            _locationHud.Items.Add(ToggleItem("Cross Street", "Show the crossing street when GTA resolves one.", delegate { _settings.SetHudCrossStreetEnabled(!_settings.HudCrossStreetEnabled); }, delegate { return _settings.HudCrossStreetEnabled; }));
            _locationHud.Items.Add(ToggleItem("Game Time", "Show the current in-game clock with the postal.", delegate { _settings.SetHudGameTimeEnabled(!_settings.HudGameTimeEnabled); }, delegate { return _settings.HudGameTimeEnabled; }));
            _locationHud.Items.Add(ToggleItem("Zulu Time", "Show the real UTC/Zulu clock in the upper-right corner.", delegate { _settings.SetHudZuluTimeEnabled(!_settings.HudZuluTimeEnabled); }, delegate { return _settings.HudZuluTimeEnabled; }));
            _locationHud.Items.Add(ToggleItem("24-Hour Game Time", "Switch the in-game clock between 12-hour and 24-hour format.", delegate { _settings.SetHudUse24HourTime(!_settings.HudUse24HourTime); }, delegate { return _settings.HudUse24HourTime; }));
            _locationHud.Items.Add(ToggleItem("Analog Gauge Cluster", "Show a Ixrilor estimated speed-limit sign while driving.", delegate { _settings.SetHudSpeedLimitEnabled(!_settings.HudSpeedLimitEnabled); }, delegate { return _settings.HudSpeedLimitEnabled; }));
            _locationHud.Items.Add(ToggleItem("Advisory Sign", "Show an estimated lower advisory speed during sharper turns.", delegate { _settings.SetHudAdvisoryEnabled(!_settings.HudAdvisoryEnabled); }, delegate { return _settings.HudAdvisoryEnabled; }));
            _locationHud.Items.Add(ToggleItem("Speed Alert", "Turn the current speed red when it exceeds the estimated limit.", delegate { _settings.SetHudSpeedAlertEnabled(!_settings.HudSpeedAlertEnabled); }, delegate { return _settings.HudSpeedAlertEnabled; }));
            _locationHud.Items.Add(ToggleItem("Vehicle Only", "Show the complete location HUD only while inside a vehicle.", delegate { _settings.SetHudVehicleOnly(!_settings.HudVehicleOnly); }, delegate { return _settings.HudVehicleOnly; }));
            _locationHud.Items.Add(ToggleItem("Near Road Prefix", "Prefix a single resolved nearby road with Near.", delegate { _settings.SetHudNearRoadPrefix(!_settings.HudNearRoadPrefix); }, delegate { return _settings.HudNearRoadPrefix; }));
            _locationHud.Items.Add(ToggleItem("Hide Stock Location", "Hide GTA's duplicate stock street/location HUD while this HUD is enabled.", delegate { _settings.SetHudHideVanillaLocation(!_settings.HudHideVanillaLocation); }, delegate { return _settings.HudHideVanillaLocation; }));
            _locationHud.Items.Add(ActionItem("Bottom-Right Preset", "Apply the complete bottom-right HUD stack.", delegate { _settings.ApplyBottomRightHudPreset(); Notify("Bottom-right HUD preset applied."); }));
            _locationHud.Items.Add(ActionItem("Classic Minimap Preset", "Place the HUD near the minimap in a classic minimap-side Ixrilor layout.", delegate { _settings.ApplyClassicMinimapHudPreset(); Notify("Classic minimap HUD preset applied."); }));
            // Any unit other than "MPH" switches to "MPH". A stored "KMH" becomes "MPH", and any
            // unexpected stored value also becomes "MPH" on the first use.
            _locationHud.Items.Add(ActionItem("Toggle MPH / KMH", "Switch speed-limit and current-speed units.", delegate { _settings.SetHudSpeedUnit(_settings.HudSpeedUnit == "MPH" ? "KMH" : "MPH"); Notify("Speed unit changed to " + _settings.HudSpeedUnit + "."); }));
            _locationHud.Items.Add(new MenuItem("Current Grid", "Current pause-map grid zone.", null, delegate { return GameFeatures.GetCurrentGridZone(); }));
            _locationHud.Items.Add(new MenuItem("Current Postal", "Current three-digit postal shown on the map.", null, delegate { return GetCurrentPostalCode(); }));
            _locationHud.Items.Add(new MenuItem("Current Zone", "Current map zone.", null, delegate { return GameFeatures.GetCurrentZoneDisplayName(); }));
            // Hands the game's county name and the manual-naming flag to the map integration,
            // which picks the text shown.
            _locationHud.Items.Add(new MenuItem("Current County", "Current county using the selected naming mode.", null, delegate { return _mapIntegration.GetCountyName(GameFeatures.GetCurrentCountyDisplayName(false), _settings.UseLaCountyNames); }));
            // Takes a fresh HUD snapshot on every draw of this row. The unit text comes from
            // settings, not from the snapshot.
            _locationHud.Items.Add(new MenuItem("Current Speed / Limit", "Current vehicle speed and estimated posted speed.", null, delegate { CompleteHudSnapshot s=_hud.GetSnapshot(); return s.CurrentSpeed.ToString() + "/" + s.SpeedLimit.ToString() + " " + _settings.HudSpeedUnit; }));
        }

        /// <summary>
        /// Every row that reads the postal service checks it for null first and shows UNAVAILABLE,
        /// 0 or a notice instead.
        /// </summary>
        private void BuildPostalMapMenu()
        {
            _postalMapPage.Items.Add(new MenuItem("Database Status", "Shows whether the full cached database or the built-in offline fallback is active.", null, delegate { return _postals == null ? "UNAVAILABLE" : _postals.Status; }));
            // Order matters here: a path ending in DisplayedPostals.json also ends in
            // Postals.json, so that suffix is tested first. Postals.json counts as the map file
            // only when the path contains a \Map\ folder. The exact text BUILT-IN marks the
            // fallback, and anything else is reported as the plugin file. The suffix and folder
            // tests ignore case.
            _postalMapPage.Items.Add(new MenuItem("Postal Data Source", "Shows whether nearby postals are read from the file installed with the displayed county/map package.", null, delegate { if(_postals==null)return "UNAVAILABLE"; string s=_postals.ActivePostalSource; if(s.EndsWith("DisplayedPostals.json",StringComparison.OrdinalIgnoreCase))return "DISPLAYED MAP FILE"; if(s.EndsWith("Postals.json",StringComparison.OrdinalIgnoreCase)&&s.IndexOf("\\Map\\",StringComparison.OrdinalIgnoreCase)>=0)return "POSTAL MAP FILE"; if(s=="BUILT-IN")return "BUILT-IN"; return "PLUGIN FILE"; }));
            _postalMapPage.Items.Add(new MenuItem("Postal Count", "Number of loaded postal coordinates.", null, delegate { return _postals != null ? _postals.PostalCount.ToString() : "0"; }));
            // The bool from ReloadDatabase only chooses between two fixed notices.
            _postalMapPage.Items.Add(ActionItem("Reload 3-Digit Postal Database", "Reload the installed map package postal database first, with the plugin file as fallback.", delegate { if (_postals == null) { Notify("Postal service is unavailable."); return; } bool loaded = _postals.ReloadDatabase(); Notify(loaded ? "Reloaded the matching 001-946 postal database." : "Postals.json is missing or invalid."); }));
            _postalMapPage.Items.Add(new MenuItem("Postal Format", "The HUD and postal route system use the same three-digit numbering as the map.", null, delegate { return "001-946"; }));
            _postalMapPage.Items.Add(ToggleItem("Watch Nearby Postals", "Continuously watch the player's position and movement direction so the HUD shows the postal being approached.", delegate { _settings.SetPostalWatchNearbyEnabled(!_settings.PostalWatchNearbyEnabled); }, delegate { return _settings.PostalWatchNearbyEnabled; }));
            _postalMapPage.Items.Add(new MenuItem("Watched Postal", "Postal currently selected by the live nearby/approaching watcher.", null, delegate { return _postals == null ? "UNAVAILABLE" : _postals.GetNearbyPostal(); }));
            _postalMapPage.Items.Add(new MenuItem("Closest Postal", "Postal physically closest to the player's current position.", null, delegate { return _postals == null ? "UNAVAILABLE" : _postals.GetCurrentPostal(); }));
            _postalMapPage.Items.Add(new MenuItem("Nearby Postals", "The three closest postal coordinates around the player.", null, delegate { if (_postals == null) return "UNAVAILABLE"; string nearby = _postals.NearbyPostalSummary; return string.IsNullOrWhiteSpace(nearby) ? "SCANNING" : nearby; }));
            _postalMapPage.Items.Add(new MenuItem("Postal Distance", "Approximate distance to the watched postal coordinate.", null, delegate { if (_postals == null) return "UNAVAILABLE"; return _postals.WatchedPostalDistanceMeters.ToString() + " M"; }));
            // Each pause-map setting change is followed by ResetMapLayer, so the layer is rebuilt
            // under the new setting.
            _postalMapPage.Items.Add(ToggleItem("Postal System", "Use Ixrilor's standalone nearest-postal system.", delegate { _settings.SetPostalSystemEnabled(!_settings.PostalSystemEnabled); if(_postals != null) _postals.ResetMapLayer(); }, delegate { return _settings.PostalSystemEnabled; }));
            _postalMapPage.Items.Add(ToggleItem("Pause-Map Numbers", "Show small numbered postal markers on the main pause map.", delegate { _settings.SetPostalMapNumbersEnabled(!_settings.PostalMapNumbersEnabled); if(_postals != null) _postals.ResetMapLayer(); }, delegate { return _settings.PostalMapNumbersEnabled; }));
            _postalMapPage.Items.Add(ToggleItem("Only While Paused", "Create the postal-number layer only while the pause menu is open.", delegate { _settings.SetPostalMapOnlyWhenPaused(!_settings.PostalMapOnlyWhenPaused); if(_postals != null) _postals.ResetMapLayer(); }, delegate { return _settings.PostalMapOnlyWhenPaused; }));
            _postalMapPage.Items.Add(ToggleItem("Full Map Detail", "Show every loaded postal. Turn off to use a lighter reduced-density layer.", delegate { _settings.SetPostalMapFullDetail(!_settings.PostalMapFullDetail); if(_postals != null) _postals.ResetMapLayer(); }, delegate { return _settings.PostalMapFullDetail; }));
            // Method group; EnterPostalDestination handles the prompt and routing.
            _postalMapPage.Items.Add(ActionItem("Route To Postal", "Enter a postal number and place the GTA waypoint on it.", EnterPostalDestination));
            _postalMapPage.Items.Add(new MenuItem("Route Status", "Currently selected postal route.", null, delegate { return _postals != null && !string.IsNullOrWhiteSpace(_postals.RoutePostal) ? "POSTAL " + _postals.RoutePostal : "NONE"; }));
            _postalMapPage.Items.Add(ActionItem("Clear Postal Route", "Remove the postal waypoint.", delegate { if (_postals != null) _postals.ClearPostalRoute(); Notify("Postal route cleared."); }));
            // Shows the watcher's postal when the service exists, and falls back to
            // GetCurrentPostalCode otherwise.
            _postalMapPage.Items.Add(new MenuItem("HUD Postal", "The same watched postal currently shown in the bottom-right HUD.", null, delegate { return _postals == null ? GetCurrentPostalCode() : _postals.GetNearbyPostal(); }));
        }

        /// <summary>
        /// Status rows read _mapIntegration and _mapPackages on each draw. Queue rows go through
        /// QueueMapPackage with the codes 0 to 3.
        /// </summary>
        private void BuildMapAddOnsMenu()
        {
            _mapAddOns.Items.Add(new MenuItem("Postal Map", "Status of the actual postal map textures installed through OpenIV.", null,delegate{return _mapIntegration.PostalMapStatus;}));
            _mapAddOns.Items.Add(new MenuItem("County Names", "Status of Ixrilor's own county-name profile.", null,delegate{return _mapIntegration.CountyNamesStatus;}));
            _mapAddOns.Items.Add(ActionItem("Reload Map Integration", "Re-read postal-map and county-profile marker files immediately.",delegate{_mapIntegration.Reload();Notify("Map integration reloaded.");}));
            _mapAddOns.Items.Add(new MenuItem("Postal Map Bundle", "Checks that the postal map and minimap HUD fix OIVs are both available.", null,delegate{return _mapPackages==null?"UNAVAILABLE":_mapPackages.PostalPackagesStatus;}));
            _mapAddOns.Items.Add(ActionItem("Queue Postal Map + HUD Fix", "Open the tied postal map and minimap HUD fix packages after GTA closes.", delegate { QueueMapPackage(0); }));
            _mapAddOns.Items.Add(ActionItem("Reopen Postal Map Bundle", "Open both tied postal-map packages again if either install was skipped.", delegate { QueueMapPackage(1); }));
            _mapAddOns.Items.Add(new MenuItem("County Names OIVs", "Checks whether county-profile install and remove packages are available.", null, delegate { return _mapPackages == null ? "UNAVAILABLE" : _mapPackages.CountyPackagesStatus; }));
            _mapAddOns.Items.Add(ActionItem("Queue County Names Install", "Install the standalone Ixrilor county-name DLC and matching HUD profile.", delegate { QueueMapPackage(2); }));
            _mapAddOns.Items.Add(ActionItem("Queue County Names Remove", "Remove the county-name DLC and its matching HUD profile.", delegate { QueueMapPackage(3); }));
            // The notice reads the setting back after the setter runs, so it reports the value
            // that was stored.
            _mapAddOns.Items.Add(ToggleItem("Manual County Names", "Use LA/Ventura county names without installing the county profile OIV.", delegate { _settings.SetUseLaCountyNames(!_settings.UseLaCountyNames); Notify(_settings.UseLaCountyNames ? "Manual Ixrilor county names enabled." : "Manual Ixrilor county names disabled."); }, delegate { return _settings.UseLaCountyNames; }));
            _mapAddOns.Items.Add(new MenuItem("Current County", "County name currently produced by Ixrilor's HUD.", null,delegate{return _mapIntegration.GetCountyName(GameFeatures.GetCurrentCountyDisplayName(false),_settings.UseLaCountyNames);}));
            // Shows the message returned by OpenPackageFolder, or a notice when the manager is
            // null.
            _mapAddOns.Items.Add(ActionItem("Open Map Package Folder", "Open Plugins\\RenvoLix\\MapPackages.",delegate{if(_mapPackages==null){Notify("Map package manager is unavailable.");return;}string msg;_mapPackages.OpenPackageFolder(out msg);Notify(msg);}));
            _mapAddOns.Items.Add(InfoItem("Install Method", "OPENIV AFTER EXIT"));
        }

        /// <summary>
        /// Info rows here capture their text when the menu is built. The binding and status rows
        /// read settings and services on each draw instead.
        /// </summary>
        private void BuildSettingsMenu()
        {
            // Captured once at build time, so a later change to these keys in settings does not
            // update this row.
            _settingsPage.Items.Add(InfoItem("Keyboard Menu", _settings.MenuKey + " / " + _settings.UpKey + " / " + _settings.DownKey));
            _settingsPage.Items.Add(InfoItem("Controller Menu", _settings.ControllerMenuEnabled ? "LB + D-PAD RIGHT" : "OFF"));
            _settingsPage.Items.Add(InfoItem("Controller Navigation", "D-PAD / A / B"));
            _settingsPage.Items.Add(new MenuItem("Seatbelt Key", "Select to reassign the seatbelt keyboard key.", delegate { BeginKeyBinding(KeyBindTarget.Seatbelt); }, delegate { return _settings.SeatbeltKey.ToString(); }));
            _settingsPage.Items.Add(new MenuItem("Crouch Key", "Select to reassign the crouch keyboard key.", delegate { BeginKeyBinding(KeyBindTarget.Crouch); }, delegate { return _settings.CrouchKey.ToString(); }));
            _settingsPage.Items.Add(new MenuItem("Seatbelt Controller", "Select to assign a controller button for the seatbelt.", delegate { BeginControllerBinding(ControllerBindTarget.Seatbelt); }, delegate { return ControllerBindings.GetName(_settings.SeatbeltControllerControl); }));
            _settingsPage.Items.Add(new MenuItem("Crouch Controller", "Select to assign a controller button for crouching.", delegate { BeginControllerBinding(ControllerBindTarget.Crouch); }, delegate { return ControllerBindings.GetName(_settings.CrouchControllerControl); }));
            _settingsPage.Items.Add(new MenuItem("Move Location HUD", "Move the location HUD with keyboard or controller.", BeginHudMoveMode, delegate { return "ADJUST"; }));
            _settingsPage.Items.Add(InfoItem("Location HUD", "BOTTOM RIGHT"));
            _settingsPage.Items.Add(new MenuItem("Postal Database", "Standalone postal database status.", null, delegate { return _postals == null ? "UNAVAILABLE" : _postals.Status; }));
            _settingsPage.Items.Add(new MenuItem("Map Add-ons", "Postal texture package readiness.", null, delegate { return _mapPackages == null ? "UNAVAILABLE" : _mapPackages.PostalPackagesStatus; }));
            _settingsPage.Items.Add(InfoItem("Framework", ".NET Framework 4.8"));
            _settingsPage.Items.Add(InfoItem("Version", "5.2.0"));
            _settingsPage.Items.Add(InfoItem("Author", "Ixrilor"));
        }

        /// <summary>
        /// Prompts for a model, seeded with the previous one. Blank or whitespace input cancels and
        /// leaves the last typed model unchanged. Otherwise the trimmed name becomes both the model
        /// and the display name before spawning.
        /// </summary>
        private void EnterAndSpawnVehicle()
        {
            _visible = false;
            string modelName = GameFeatures.GetKeyboardInput(_lastTypedVehicle, 40);
            // On cancel _visible is restored before returning. On success the spawn runs while
            // _visible is still false, and the menu is shown again afterwards.
            if (string.IsNullOrWhiteSpace(modelName)) { Notify("Vehicle entry canceled."); _visible = true; return; }
            _lastTypedVehicle = modelName.Trim();
            _lastTypedVehicleDisplay = _lastTypedVehicle;
            SpawnVehicleWithFeedback(_lastTypedVehicle, _lastTypedVehicleDisplay);
            _visible = true;
        }

        /// <summary>
        /// Pushes the current page, switches to the target and selects its first row; the value
        /// "&gt;" marks the row as a submenu. The previous selection index is not stored, so GoBack
        /// always lands on row 0.
        /// </summary>
        private MenuItem Submenu(string name, string description, MenuPage target)
        {
            return new MenuItem(name, description, delegate
            {
                _history.Push(_current);
                _current = target;
                _selected = 0;
            }, delegate { return ">"; });
        }

        /// <summary>
        /// Rows built here have no Value and show nothing on the right.
        /// </summary>
        private static MenuItem ActionItem(string name, string description, Action action)
        {
            return new MenuItem(name, description, action, null);
        }

        /// <summary>
        /// The value is captured when the row is built, and activating the row does nothing.
        /// </summary>
        private static MenuItem InfoItem(string name, string value)
        {
            return new MenuItem(name, "Information only.", null, delegate { return value; });
        }

        /// <summary>
        /// state() is read after toggle() runs, so both the notice and the row show the value
        /// actually stored, even if the setter changed or refused it.
        /// </summary>
        private MenuItem ToggleItem(string name, string description, Action toggle, Func<bool> state)
        {
            return new MenuItem(name, description, delegate
            {
                toggle();
                Notify(name + ": " + (state() ? "ON" : "OFF"));
            }, delegate { return state() ? "ON" : "OFF"; });
        }

        /// <summary>
        /// Each row's closure captures its own model and display name.
        /// </summary>
        private void AddSpawnItem(MenuPage page, string displayName, string modelName)
        {
            page.Items.Add(ActionItem(displayName, "Spawn model: " + modelName, delegate { SpawnVehicleWithFeedback(modelName, displayName); }));
        }

        /// <summary>
        /// Clears and refills the page from the INI file. The first row is always the reload row,
        /// and an empty list adds one info row, so the page never has fewer than two rows.
        /// </summary>
        private void RebuildSavedVehicleMenu()
        {
            _savedAddOnVehicles.Items.Clear();
            List<AddOnVehicleDefinition> vehicles = AddOnVehicleService.Load(Path.Combine("Plugins", "RenvoLix.ini"));
            // The reload row resets _selected because the refilled list may be shorter, and the
            // old index could then point past its end.
            _savedAddOnVehicles.Items.Add(ActionItem("Reload Saved List", "Reload saved add-on vehicles from the INI file.", delegate { RebuildSavedVehicleMenu(); _selected = 0; Notify("Saved vehicle list reloaded."); }));
            if (vehicles.Count == 0)
            {
                _savedAddOnVehicles.Items.Add(InfoItem("No Saved Vehicles", "Use Enter Add-On Vehicle Model or add optional INI entries."));
                return;
            }
            foreach (AddOnVehicleDefinition vehicle in vehicles)
            {
                // Copies the fields into locals so each row's closure keeps its own model and
                // display name.
                string model = vehicle.ModelName; string display = vehicle.DisplayName;
                _savedAddOnVehicles.Items.Add(ActionItem(display, "Spawn saved model: " + model, delegate { SpawnVehicleWithFeedback(model, display); }));
            }
        }

        /// <summary>
        /// On success the notice shows the display name; on failure it shows the reason
        /// TrySpawnVehicle returned.
        /// </summary>
        private void SpawnVehicleWithFeedback(string modelName, string displayName)
        {
            string message;
            if (GameFeatures.TrySpawnVehicle(modelName, out message)) Notify(displayName + " spawned.");
            else Notify(message);
        }

        /// <summary>
        /// Wraps around both ends. On a 5-row page, Up at row 0 goes to row 4, and Down at row 4
        /// goes to row 0. Empty pages are left untouched.
        /// </summary>
        private void MoveSelection(int direction)
        {
            if (_current.Items.Count == 0)
                return;

            _selected += direction;
            if (_selected < 0)
                _selected = _current.Items.Count - 1;
            if (_selected >= _current.Items.Count)
                _selected = 0;
        }

        /// <summary>
        /// Runs the selected row's Action. Rows without one, such as status and info rows, ignore
        /// activation.
        /// </summary>
        private void ActivateSelected()
        {
            if (_current.Items.Count == 0)
                return;

            MenuItem item = _current.Items[_selected];
            if (item.Action != null)
                item.Action();
        }

        /// <summary>
        /// Returns to the page pushed last and selects its first row. With no history left, Back
        /// closes the menu instead.
        /// </summary>
        private void GoBack()
        {
            if (_history.Count > 0)
            {
                _current = _history.Pop();
                _selected = 0;
            }
            else
            {
                _visible = false;
            }
        }

        /// <summary>
        /// Emptying the history means that Back on the main page closes the menu.
        /// </summary>
        private void ResetToMain()
        {
            _history.Clear();
            _current = _main;
            _selected = 0;
        }


        /// <summary>
        /// Edge detection: returns true only when the key is down now and was not down the last
        /// time this key was polled; a key never polled counts as up. A second call for the same
        /// key in one frame returns false, because the first call already stored the down state.
        /// </summary>
        private bool WasKeyPressed(Keys key)
        {
            bool down = Game.IsKeyDown(key);
            bool previous;
            if (!_keyStates.TryGetValue(key, out previous)) previous = false;
            _keyStates[key] = down;
            return down && !previous;
        }

        /// <summary>
        /// Maps codes to manager calls: 0 is postal install, 1 is postal restore, 2 is county
        /// install, and any other value is county restore. Each branch fills message from the
        /// manager.
        /// </summary>
        private void QueueMapPackage(int action)
        {
            if (_mapPackages == null)
            {
                Notify("Map package manager is unavailable.");
                return;
            }

            string message;
            bool queued;
            if (action == 0)
                queued = _mapPackages.QueuePostalInstall(out message);
            else if (action == 1)
                queued = _mapPackages.QueuePostalRestore(out message);
            else if (action == 2)
                queued = _mapPackages.QueueCountyInstall(out message);
            else
                queued = _mapPackages.QueueCountyRestore(out message);

            // The message is always passed to Notify, which may be switched off. It is also
            // written to the log, but only when the queue call succeeded.
            Notify(message);
            if (queued)
            {
                Game.LogTrivial("[RenvoLix] " + message);
            }
        }

        /// <summary>
        /// Prefers the standalone service when it exists, the postal system is enabled and its
        /// result is not blank. Otherwise it asks GameFeatures.
        /// </summary>
        private string GetCurrentPostalCode()
        {
            if (_postals != null && _settings.PostalSystemEnabled)
            {
                string postal = _postals.GetCurrentPostal();
                if (!string.IsNullOrWhiteSpace(postal))
                {
                    return postal;
                }
            }
            return GameFeatures.GetCurrentPostalCode();
        }

        /// <summary>
        /// Prompts for a postal, seeded with the current one. Blank input cancels. Otherwise the
        /// trimmed text is routed.
        /// </summary>
        private void EnterPostalDestination()
        {
            _visible = false;
            string postal = GameFeatures.GetKeyboardInput(GetCurrentPostalCode(), 8);
            if (string.IsNullOrWhiteSpace(postal))
            {
                Notify("Postal route entry canceled.");
                _visible = true;
                return;
            }

            // A null service gives false, so it is reported with the same "was not found" notice
            // as an unknown postal.
            bool success = _postals != null && _postals.SetWaypointToPostal(postal.Trim());
            Notify(success
                ? "Route set to postal " + postal.Trim() + "."
                : "Postal " + postal.Trim() + " was not found.");
            _visible = true;
        }


        /// <summary>
        /// Hides the menu and arms capture. The release gate starts closed, so the button or key
        /// that selected the row cannot become the new binding.
        /// </summary>
        private void BeginControllerBinding(ControllerBindTarget target)
        {
            _controllerBindTarget = target;
            _controllerBindCanCapture = false;
            _visible = false;
        }

        /// <summary>
        /// Runs on each frame of controller capture. Escape cancels and Backspace clears; both are
        /// keyboard keys read with IsKeyDown, so they act on every frame they are held.
        /// </summary>
        private void ProcessControllerBinding()
        {
            if (Game.IsKeyDown(Keys.Escape))
            {
                _controllerBindTarget = ControllerBindTarget.None;
                _controllerBindCanCapture = false;
                _visible = true;
                Notify("Controller reassignment canceled.");
                return;
            }

            // Clearing stores -1 for the binding. Any target other than Seatbelt is treated as
            // Crouch. Backspace is recorded as held, so the menu does not read it as a new press.
            if (Game.IsKeyDown(Keys.Back))
            {
                _keyStates[Keys.Back] = true;
                if (_controllerBindTarget == ControllerBindTarget.Seatbelt) _settings.SetSeatbeltControllerControl(-1);
                else _settings.SetCrouchControllerControl(-1);
                _controllerBindTarget = ControllerBindTarget.None;
                _controllerBindCanCapture = false;
                _visible = true;
                Notify("Controller button cleared.");
                return;
            }

            // Release gate: nothing is captured until no listed controller button is held. The
            // frame that finds them all released opens the gate and still ends here.
            if (!_controllerBindCanCapture)
            {
                if (!ControllerBindings.AnyIsDown()) _controllerBindCanCapture = true;
                return;
            }

            // The first button in ControllerBindings.Options order that is down is saved to the
            // seatbelt or crouch setting, and the menu returns.
            foreach (ControllerBinding binding in ControllerBindings.Options)
            {
                if (!ControllerBindings.IsDown(binding.Control))
                    continue;

                if (_controllerBindTarget == ControllerBindTarget.Seatbelt)
                {
                    _settings.SetSeatbeltControllerControl(binding.Control);
                    Notify("Seatbelt controller changed to " + binding.Name + ".");
                }
                else
                {
                    _settings.SetCrouchControllerControl(binding.Control);
                    Notify("Crouch controller changed to " + binding.Name + ".");
                }

                // The captured button is still held after this frame. The suppression keeps the
                // immersion feature from acting on it until it is released.
                ImmersionFeatures.SuppressControllerUntilReleased(binding.Control);
                _controllerBindTarget = ControllerBindTarget.None;
                _controllerBindCanCapture = false;
                _visible = true;
                return;
            }
        }

        /// <summary>
        /// Held check on pad 0, not an edge.
        /// </summary>
        private static bool IsControllerPressed(int control)
        {
            return Rage.Native.NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, control);
        }

        /// <summary>
        /// True if any of the given ids was just pressed on pad 0. Both the normal and the disabled
        /// variant are read, because DisableMenuControls disables these ids and the normal check
        /// reports false for a disabled control.
        /// </summary>
        private static bool WasControllerPressed(params int[] controls)
        {
            for (int i=0;i<controls.Length;i++)
            {
                int control=controls[i];
                bool disabledJustPressed=Rage.Native.NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0,control);
                bool justPressed=Rage.Native.NativeFunction.Natives.IS_CONTROL_JUST_PRESSED<bool>(0,control);
                if(disabledJustPressed||justPressed)return true;
            }
            return false;
        }

        /// <summary>
        /// Any target other than Seatbelt is labelled CROUCH. The middle line follows the release
        /// gate, so the user sees whether to release or press.
        /// </summary>
        private void DrawControllerBindingPrompt()
        {
            string name = _controllerBindTarget == ControllerBindTarget.Seatbelt ? "SEATBELT" : "CROUCH";
            DrawRect(0.5f, 0.455f, 0.43f, 0.165f, 5, 12, 22, 245);
            DrawRect(0.5f, 0.397f, 0.43f, 0.046f, 7, 64, 112, 255);
            DrawText("REASSIGN " + name + " CONTROLLER", 0.5f, 0.383f, 0.34f, 255, 255, 255, 255, false, true);
            DrawText(_controllerBindCanCapture ? "Press the new controller button now." : "Release the current controller button first.", 0.5f, 0.443f, 0.275f, 150, 215, 255, 255, false, true);
            DrawText("ESC cancels. BACKSPACE clears the controller binding.", 0.5f, 0.487f, 0.235f, 190, 205, 220, 255, false, true);
        }

        /// <summary>
        /// Keyboard counterpart of BeginControllerBinding: it hides the menu and starts with the
        /// release gate closed.
        /// </summary>
        private void BeginKeyBinding(KeyBindTarget target)
        {
            _keyBindTarget = target;
            _keyBindCanCapture = false;
            _visible = false;
        }

        /// <summary>
        /// Escape cancels at any point, even before the gate opens.
        /// </summary>
        private void ProcessKeyBinding()
        {
            if (Game.IsKeyDown(Keys.Escape))
            {
                _keyBindTarget = KeyBindTarget.None;
                _keyBindCanCapture = false;
                _visible = true;
                Notify("Key reassignment canceled.");
                return;
            }

            // For example, when Enter selected the binding row and is still held, the gate stays
            // closed until Enter is released. A key pressed after that is then captured.
            if (!_keyBindCanCapture)
            {
                if (!AnyBindableKeyIsDown())
                    _keyBindCanCapture = true;
                return;
            }

            // The first held key in BindableKeys order is saved, and that order follows the Keys
            // enum.
            for (int i = 0; i < BindableKeys.Length; i++)
            {
                Keys key = BindableKeys[i];
                if (!Game.IsKeyDown(key))
                    continue;

                if (_keyBindTarget == KeyBindTarget.Seatbelt)
                {
                    _settings.SetSeatbeltKey(key);
                    // Keeps the seatbelt feature from acting on the same press that set the key.
                    ImmersionFeatures.SuppressKeyUntilReleased(key);
                    Notify("Seatbelt key changed to " + key + ".");
                }
                else if (_keyBindTarget == KeyBindTarget.Crouch)
                {
                    _settings.SetCrouchKey(key);
                    ImmersionFeatures.SuppressKeyUntilReleased(key);
                    Notify("Crouch key changed to " + key + ".");
                }

                // The new key is recorded as held, so the menu does not read it as a new press.
                _keyStates[key] = true;
                _keyBindTarget = KeyBindTarget.None;
                _keyBindCanCapture = false;
                _visible = true;
                return;
            }
        }

        /// <summary>
        /// The middle line follows the release gate. The layout matches the controller prompt with
        /// slightly different sizes.
        /// </summary>
        private void DrawKeyBindingPrompt()
        {
            string name = _keyBindTarget == KeyBindTarget.Seatbelt ? "SEATBELT" : "CROUCH";
            DrawRect(0.5f, 0.455f, 0.40f, 0.150f, 5, 12, 22, 245);
            DrawRect(0.5f, 0.403f, 0.40f, 0.046f, 7, 64, 112, 255);
            DrawText("REASSIGN " + name + " KEY", 0.5f, 0.389f, 0.36f, 255, 255, 255, 255, false, true);
            DrawText(_keyBindCanCapture ? "Press the new keyboard key now." : "Release the current keyboard key first.", 0.5f, 0.445f, 0.285f, 150, 215, 255, 255, false, true);
            DrawText("ESC cancels. The new key saves automatically.", 0.5f, 0.487f, 0.245f, 190, 205, 220, 255, false, true);
        }

        /// <summary>
        /// Stores the gauge position for cancel, then hands the following frames to
        /// ProcessGaugeMoveMode. Unlike HUD move mode, no display flag is forced on.
        /// </summary>
        private void BeginGaugeMoveMode()
        {
            _gaugeMoveOriginalX=_settings.HudGaugeX;
            _gaugeMoveOriginalY=_settings.HudGaugeY;
            _gaugeMoveMode=true;
            _visible=false;
        }

        /// <summary>
        /// Each arrow or D-pad press moves the cluster by 0.003; for example, X 0.800 becomes 0.809
        /// after three Right presses. Moves are applied at once. When the menu's select key is
        /// Enter, the press that opened this mode is already stored as held, so it does not count
        /// as an immediate save.
        /// </summary>
        private void ProcessGaugeMoveMode()
        {
            DisableMenuControls();
            float x=_settings.HudGaugeX;
            float y=_settings.HudGaugeY;
            bool moved=false;
            if(WasKeyPressed(Keys.Left)||WasControllerPressed(ControlDPadLeft,189)){x-=.003f;moved=true;}
            if(WasKeyPressed(Keys.Right)||WasControllerPressed(ControlDPadRight,190)){x+=.003f;moved=true;}
            if(WasKeyPressed(Keys.Up)||WasControllerPressed(ControlDPadUp,188)){y-=.003f;moved=true;}
            if(WasKeyPressed(Keys.Down)||WasControllerPressed(ControlDPadDown,187)){y+=.003f;moved=true;}
            // Opposite presses in the same frame cancel out, and the position is written only when
            // some direction was pressed.
            if(moved)_settings.SetGaugeHudPosition(x,y,false);

            // Accept is checked before cancel and returns. Only this branch calls
            // SaveGaugeHudPosition.
            if(WasKeyPressed(Keys.Enter)||WasControllerPressed(ControlAccept,176))
            {
                _settings.SaveGaugeHudPosition();
                _gaugeMoveMode=false;
                _visible=true;
                Notify("Gauge cluster position saved.");
                return;
            }

            // Puts back the values captured in BeginGaugeMoveMode, using the same call as for live
            // moves.
            if(WasKeyPressed(Keys.Back)||WasKeyPressed(Keys.Escape)||WasControllerPressed(ControlCancel,177))
            {
                _settings.SetGaugeHudPosition(_gaugeMoveOriginalX,_gaugeMoveOriginalY,false);
                _gaugeMoveMode=false;
                _visible=true;
                Notify("Gauge movement canceled.");
            }
        }

        /// <summary>
        /// The last line shows the live coordinates, so each step is visible as it happens.
        /// </summary>
        private void DrawGaugeMovePrompt()
        {
            DrawRect(0.500f,0.090f,0.54f,0.092f,5,12,22,230);
            DrawText("MOVE TWO-GAUGE CLUSTER",0.500f,0.060f,0.34f,125,210,255,255,false,true);
            DrawText("ARROWS / D-PAD MOVE   ENTER / A SAVE   BACK / B CANCEL",0.500f,0.092f,0.245f,220,235,250,255,false,true);
            DrawText("X "+_settings.HudGaugeX.ToString("0.000")+"   Y "+_settings.HudGaugeY.ToString("0.000"),0.500f,0.118f,0.225f,145,185,220,255,false,true);
        }

        /// <summary>
        /// Records the position for cancel and turns the location HUD on, so it is visible while
        /// being moved.
        /// </summary>
        private void BeginHudMoveMode()
        {
            _hudMoveOriginalX = _settings.LocationHudX;
            _hudMoveOriginalY = _settings.LocationHudY;
            GameFeatures.LocationHud = true;
            _hudMoveMode = true;
            _visible = false;
        }

        /// <summary>
        /// Same flow as gauge move mode, applied to the location HUD: 0.003 per press, Enter or A
        /// to save, and Back, Escape or B to restore.
        /// </summary>
        private void ProcessHudMoveMode()
        {
            DisableMenuControls();
            float x = _settings.LocationHudX;
            float y = _settings.LocationHudY;
            bool moved = false;

            if (WasKeyPressed(Keys.Left) || WasControllerPressed(ControlDPadLeft, 189)) { x -= 0.003f; moved = true; }
            if (WasKeyPressed(Keys.Right) || WasControllerPressed(ControlDPadRight, 190)) { x += 0.003f; moved = true; }
            if (WasKeyPressed(Keys.Up) || WasControllerPressed(ControlDPadUp, 188)) { y -= 0.003f; moved = true; }
            if (WasKeyPressed(Keys.Down) || WasControllerPressed(ControlDPadDown, 187)) { y += 0.003f; moved = true; }
            // The position is written only when something moved. Opposite presses in the same
            // frame cancel out.
            if (moved) _settings.SetLocationHudPosition(x, y, false);

            // Only this branch calls SaveLocationHudPosition. Cancel below writes the original
            // coordinates back instead.
            if (WasKeyPressed(Keys.Enter) || WasControllerPressed(ControlAccept, 176))
            {
                _settings.SaveLocationHudPosition();
                _hudMoveMode = false;
                _visible = true;
                Notify("Location HUD position saved.");
                return;
            }

            // Back, Escape and B all restore the coordinates captured in BeginHudMoveMode.
            if (WasKeyPressed(Keys.Back) || WasKeyPressed(Keys.Escape) || WasControllerPressed(ControlCancel, 177))
            {
                _settings.SetLocationHudPosition(_hudMoveOriginalX, _hudMoveOriginalY, false);
                _hudMoveMode = false;
                _visible = true;
                Notify("HUD movement canceled.");
            }
        }

        /// <summary>
        /// Shows the live coordinates under the instructions.
        /// </summary>
        private void DrawHudMovePrompt()
        {
            DrawRect(0.500f, 0.090f, 0.52f, 0.092f, 5, 12, 22, 230);
            DrawText("MOVE LOCATION HUD", 0.500f, 0.060f, 0.34f, 125, 210, 255, 255, false, true);
            DrawText("ARROWS / D-PAD MOVE   ENTER / A SAVE   BACK / B CANCEL", 0.500f, 0.092f, 0.245f, 220, 235, 250, 255, false, true);
            DrawText("X " + _settings.LocationHudX.ToString("0.000") + "   Y " + _settings.LocationHudY.ToString("0.000"), 0.500f, 0.118f, 0.225f, 145, 185, 220, 255, false, true);
        }

        /// <summary>
        /// Builds the list of keys that key capture may bind.
        /// </summary>
        private static Keys[] BuildBindableKeys()
        {
            List<Keys> keys = new List<Keys>();
            HashSet<int> added = new HashSet<int>();
            foreach (Keys key in Enum.GetValues(typeof(Keys)))
            {
                int value = (int)key;
                // The 8 to 255 range leaves out the low mouse-button codes and the modifier flag
                // values above 255.
                if (value < 8 || value > 255) continue;
                // Escape is skipped because it cancels capture.
                if (key == Keys.Escape || key == Keys.LButton || key == Keys.RButton || key == Keys.MButton || key == Keys.XButton1 || key == Keys.XButton2) continue;
                // Some Keys names are aliases sharing one value, such as Enter and Return. The
                // HashSet keeps only the first name seen for each value.
                if (added.Add(value)) keys.Add(key);
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Release gate for key capture: true while any key in BindableKeys is held.
        /// </summary>
        private static bool AnyBindableKeyIsDown()
        {
            for (int i = 0; i < BindableKeys.Length; i++)
                if (Game.IsKeyDown(BindableKeys[i])) return true;
            return false;
        }

        /// <summary>
        /// Disables the navigation ids and their paired ids for this frame only. It is called on
        /// each frame the menu or a move mode runs, so the game does not act on these buttons while
        /// the menu uses them.
        /// </summary>
        private static void DisableMenuControls()
        {
            int[] controls = new int[] { ControlDPadUp, ControlDPadDown, ControlDPadLeft, ControlDPadRight, 176, 177, 187, 188, 189, 190, ControlAccept, ControlCancel };
            for (int i = 0; i < controls.Length; i++)
            {
                Rage.Native.NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, controls[i], true);
            }
        }

        /// <summary>
        /// Draws only a window of rows, sized from the visible count.
        /// </summary>
        private void DrawMenu()
        {
            int count = _current.Items.Count;
            int firstVisible = 0;
            // Keeps the selected row visible. The window starts at _selected - 8, clamped to 0 and
            // to count - 9. On a 15-row page, selecting row 12 shows rows 4 to 12, and selecting
            // row 3 shows rows 0 to 8.
            if (count > MaxVisibleItems)
            {
                firstVisible = _selected - MaxVisibleItems + 1;
                if (firstVisible < 0) firstVisible = 0;
                if (firstVisible > count - MaxVisibleItems) firstVisible = count - MaxVisibleItems;
            }
            int visibleCount = Math.Min(MaxVisibleItems, count);

            // Sizes are derived from the visible row count so the panel's top edge stays at 0.105.
            // With 9 rows: rowHeight is 0.297, footerY 0.434, panelHeight 0.466 and centerY 0.338.
            // The panel then spans 0.105 to 0.571, the same bottom as the hint bar (0.190 + 0.297
            // + 0.052 + 0.032).
            float rowHeight = visibleCount * 0.033f;
            float footerY = 0.085f + rowHeight + 0.052f;
            float panelHeight = footerY + 0.032f;
            float centerY = 0.105f + panelHeight / 2f;

            // Shadow offset, then background, header band and accent strip, drawn in that order so
            // later rectangles sit on top.
            DrawRect(0.139f, centerY + 0.006f, 0.225f, panelHeight, 0, 0, 0, 100);
            DrawRect(0.135f, centerY, 0.225f, panelHeight, 7, 11, 18, 235);
            DrawRect(0.135f, 0.1325f, 0.225f, 0.055f, 7, 43, 82, 250);
            DrawRect(0.0275f, 0.1325f, 0.008f, 0.055f, 0, 155, 255, 255);

            DrawText(_current.Title, 0.0345f, 0.116f, 0.335f, 255, 255, 255, 255, false);
            DrawText(_current.Subtitle, 0.0345f, 0.139f, 0.205f, 120, 200, 255, 255, false);
            DrawText("v6.1", 0.2375f, 0.117f, 0.205f, 225, 245, 255, 255, true);

            float countY = 0.160f;
            DrawRect(0.135f, countY + 0.015f, 0.225f, 0.030f, 14, 20, 30, 248);
            // The counter is 1-based, for example "3 / 15". An empty page shows "0 / 0".
            DrawText(count == 0 ? "0 / 0" : (_selected + 1) + " / " + count, 0.2375f, countY + 0.006f, 0.225f, 190, 210, 230, 255, true);
            // The arrows appear when rows are hidden above or below the window.
            if (firstVisible > 0) DrawText("▲", 0.0345f, countY + 0.006f, 0.215f, 110, 210, 255, 255, false);
            if (firstVisible + visibleCount < count) DrawText("▼", 0.0525f, countY + 0.006f, 0.215f, 110, 210, 255, 255, false);

            float firstY = countY + 0.030f;
            for (int visibleIndex = 0; visibleIndex < visibleCount; visibleIndex++)
            {
                int index = firstVisible + visibleIndex;
                MenuItem item = _current.Items[index];
                bool selected = index == _selected;
                // Row centres step by 0.033, starting at 0.2065 for the first visible row.
                float y = firstY + visibleIndex * 0.033f + 0.0165f;
                if (selected)
                {
                    DrawRect(0.135f, y, 0.219f, 0.031f, 0, 118, 205, 235);
                    DrawRect(0.0295f, y, 0.006f, 0.030f, 120, 220, 255, 255);
                }
                else
                {
                    DrawRect(0.135f, y, 0.219f, 0.031f, 17, 24, 35, 220);
                }
                DrawText(item.Name, 0.0345f, y - 0.009f, 0.270f, 255, 255, 255, 255, false);
                if (item.Value != null)
                {
                    // Value delegates run only for visible rows, once per frame.
                    string value = item.Value();
                    // "ON" gets a green tint, "OFF" a red tint, and any other text light blue.
                    int red = value == "ON" ? 110 : value == "OFF" ? 255 : 160;
                    int green = value == "ON" ? 255 : value == "OFF" ? 120 : 215;
                    int blue = value == "ON" ? 145 : value == "OFF" ? 120 : 255;
                    DrawText(value, 0.2355f, y - 0.009f, 0.245f, red, green, blue, 255, true);
                }
            }

            float footerTop = firstY + rowHeight;
            DrawRect(0.135f, footerTop + 0.026f, 0.225f, 0.052f, 10, 16, 25, 247);
            // With no rows, the footer shows fixed text instead of indexing an empty list.
            DrawText(count > 0 ? _current.Items[_selected].Description : "No options are available.", 0.0345f, footerTop + 0.009f, 0.215f, 195, 210, 225, 255, false);
            float hintY = footerTop + 0.052f;
            DrawRect(0.135f, hintY + 0.016f, 0.225f, 0.032f, 4, 8, 14, 252);
            DrawText("KEYBOARD " + _settings.UpKey + "/" + _settings.DownKey, 0.0325f, hintY + 0.006f, 0.185f, 150, 175, 198, 255, false);
            DrawText("CONTROLLER D-PAD / A / B", 0.2375f, hintY + 0.006f, 0.185f, 150, 175, 198, 255, true);
        }

        /// <summary>
        /// Rectangle centred on x and y, with size and position given as screen fractions.
        /// </summary>
        private static void DrawRect(float x, float y, float width, float height, int red, int green, int blue, int alpha)
        {
            Rage.Native.NativeFunction.Natives.DRAW_RECT(
                x, y, width, height,
                red, green, blue, alpha,
                false);
        }

        /// <summary>
        /// Every style setting is applied before each string, because the game applies these
        /// settings to the next text draw.
        /// </summary>
        private static void DrawText(string text, float x, float y, float scale, int red, int green, int blue, int alpha, bool rightAligned, bool centered=false)
        {
            Rage.Native.NativeFunction.Natives.SET_TEXT_FONT(0);
            Rage.Native.NativeFunction.Natives.SET_TEXT_SCALE(0.0f, scale);
            Rage.Native.NativeFunction.Natives.SET_TEXT_COLOUR(red, green, blue, alpha);
            Rage.Native.NativeFunction.Natives.SET_TEXT_DROP_SHADOW();
            Rage.Native.NativeFunction.Natives.SET_TEXT_OUTLINE();
            Rage.Native.NativeFunction.Natives.SET_TEXT_RIGHT_JUSTIFY(rightAligned);
            Rage.Native.NativeFunction.Natives.SET_TEXT_CENTRE(centered);
            // For right-aligned text the wrap end is x, which makes x the right edge of the text.
            // Otherwise wrapping runs to 1.0.
            Rage.Native.NativeFunction.Natives.SET_TEXT_WRAP(0.0f, rightAligned ? x : 1.0f);
            Rage.Native.NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
            // Null or empty text is sent as an empty string, and each tilde is doubled before the
            // text is added.
            Rage.Native.NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(string.IsNullOrEmpty(text) ? string.Empty : text.Replace("~", "~~"));
            Rage.Native.NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(x, y, 0);
        }

        /// <summary>
        /// All feedback passes through here. When ShowNotifications is off, messages are dropped
        /// with no other effect.
        /// </summary>
        private void Notify(string message)
        {
            if (_settings.ShowNotifications)
            {
                Game.DisplayNotification("Ixrilor's Helper: " + message);
            }
        }
    }
}

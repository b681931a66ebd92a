using System;
using System.IO;
using System.Windows.Forms;
using Rage;

namespace RenvoLix.Tests
{
    /// <summary>
    /// One test's game: a fresh stand-in world, an empty game folder as the working folder, and the
    /// log (standard output) captured. Load() starts the plug-in as the host does; Dispose unloads it.
    /// </summary>
    internal sealed class GameSession : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly string _previousFolder = Environment.CurrentDirectory;
        private bool _loaded;

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "renvolix-" + Guid.NewGuid().ToString("N"));

        public GameSession()
        {
            StandIn.Reset();
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            Console.SetOut(_log);
        }

        public string Log { get { return _log.ToString(); } }

        /// <summary>
        /// Starts EntryPoint.Main on the plug-in's fiber and plays the frame in which it loads.
        /// </summary>
        public void Load()
        {
            _loaded = true;
            StandIn.Start(EntryPoint.Main);
            StandIn.Frame();
        }

        /// <summary>
        /// Holds the keys for one frame, then plays one frame with nothing held.
        /// </summary>
        public void Press(params Keys[] keys)
        {
            StandIn.KeysHeld.UnionWith(keys);
            StandIn.Frame();
            StandIn.KeysHeld.Clear();
            StandIn.Frame();
        }

        /// <summary>
        /// Holds the gamepad controls for one frame, then plays one frame with nothing held.
        /// </summary>
        public void PressPad(params int[] controls)
        {
            StandIn.ControlsHeld.UnionWith(controls);
            StandIn.Frame();
            StandIn.ControlsHeld.Clear();
            StandIn.Frame();
        }

        /// <summary>
        /// Opens the menu with F10 and selects the rows at the given indices, one page after another.
        /// </summary>
        public void Select(params int[] rows)
        {
            Press(Keys.F10);
            foreach (int row in rows)
            {
                for (int i = 0; i < row; i++) Press(Keys.Down);
                Press(Keys.Enter);
            }
        }

        /// <summary>
        /// Puts the player into a new vehicle of the model, as the game would.
        /// </summary>
        public Vehicle Drive(string model)
        {
            Vehicle vehicle = new Vehicle(model, StandIn.Player.Character.Position, 0f);
            Rage.Native.NativeFunction.Natives.SET_PED_INTO_VEHICLE(StandIn.Player.Character, vehicle, -1);
            return vehicle;
        }

        /// <summary>
        /// The file the plug-in reads as a Windows path such as Plugins\RenvoLix.ini (one name here).
        /// </summary>
        public string PathOf(string windowsPath)
        {
            return Path.Combine(Folder, windowsPath);
        }

        public void Dispose()
        {
            if (_loaded) EntryPoint.Finally();
            else GameFeatures.Reset();
            _loaded = false;
            StandIn.Stop();
            Console.SetOut(_console);
            Environment.CurrentDirectory = _previousFolder;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}

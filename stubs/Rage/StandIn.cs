// Stand-in for RAGE Plugin Hook's Rage.dll (and the game behind it): the small world the stand-in
// keeps, what the host sets in it (what the game alone decides), and the game's frames.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    /// <summary>The host's side of the stand-in: the world, the frames and the frame bitmap.</summary>
    public static partial class StandIn
    {
        public const int Width = 1920, Height = 1080;
        static readonly string[] BaseModels = ("police police2 police3 police4 sheriff sheriff2 fbi fbi2 buffalo granger dominator baller " +
            "sultan banshee adder zentorno t20 infernus bati faggio bus taxi ambulance firetruk").Split(' ');

        internal static int LastHandle, LastBlip;
        public static int FrameNumber;
        public static uint GameTime;
        public static Player Player;
        public static List<Vehicle> Vehicles;
        public static Dictionary<int, Blip> Blips;
        /// <summary>Vehicle model names the game knows (lower case); add add-on names here.</summary>
        public static HashSet<string> VehicleModels;
        public static int Hour, Minute;
        public static string Weather;
        public static float TimeScale;
        public static bool WaypointActive;
        public static float WaypointX, WaypointY;
        public static Dictionary<uint, int> Stats;
        /// <summary>Height of the flat ground everywhere.</summary>
        public static float GroundZ;

        // What the game alone decides; the host sets it.
        public static string Street, Crossing;
        public static string Zone;
        /// <summary>Label text of each zone code (GET_LABEL_TEXT).</summary>
        public static Dictionary<string, string> Labels;
        /// <summary>Speed in m/s of the player's vehicle.</summary>
        public static float Speed;
        /// <summary>Steering input, -1..1 (GET_CONTROL_NORMAL(0, 59)).</summary>
        public static float Steering;
        public static bool Paused;
        /// <summary>The player's display settings: screen resolution (the frame bitmap stays 1920x1080) and safe-zone size.</summary>
        public static Size Resolution;
        public static float SafeZone;
        /// <summary>The on-screen keyboard's typed answer (kept until a keyboard takes it).</summary>
        public static string KeyboardAnswer;
        public static bool KeyboardCancel;
        public static HashSet<Keys> KeysHeld;
        /// <summary>Gamepad control ids held this frame.</summary>
        public static HashSet<int> ControlsHeld;
        internal static HashSet<int> PreviousControls, Disabled;
        public static string LastHelp;
        /// <summary>Texts drawn on the screen this frame, in drawing order.</summary>
        public static readonly List<string> ScreenTexts = new List<string>();

        public static readonly Bitmap Screen = new Bitmap(Width, Height);
        internal static readonly System.Drawing.Graphics Canvas = System.Drawing.Graphics.FromImage(Screen);

        static Thread _fiber;
        static SemaphoreSlim _run, _done;
        static volatile bool _fiberEnded, _stopped;

        static StandIn()
        {
            Canvas.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Canvas.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            Reset();
        }

        /// <summary>Makes a fresh world: player on foot downtown at 12:00, no vehicles or blips, no input.</summary>
        public static void Reset()
        {
            _fiber = null; _stopped = false;
            LastHandle = LastBlip = FrameNumber = 0;
            GameTime = 0;
            Vehicles = new List<Vehicle>();
            Blips = new Dictionary<int, Blip>();
            VehicleModels = new HashSet<string>(BaseModels);
            Player = new Player { Character = new Ped("player_zero", new Vector3(425.1f, -979.5f, 30.7f), 0f) };
            Hour = 12; Minute = 0; Weather = "CLEAR"; TimeScale = 1f;
            WaypointActive = false; WaypointX = WaypointY = 0f;
            Stats = new Dictionary<uint, int>();
            GroundZ = 0f;
            Street = "Strawberry Ave"; Crossing = null; Zone = "DOWNT";
            Labels = new Dictionary<string, string> { { "DOWNT", "Downtown" } };
            Speed = Steering = 0f; Paused = false;
            Resolution = new Size(Width, Height); SafeZone = 1f;
            KeyboardAnswer = null; KeyboardCancel = false;
            KeysHeld = new HashSet<Keys>();
            ControlsHeld = new HashSet<int>();
            PreviousControls = new HashSet<int>();
            Disabled = new HashSet<int>();
            LastHelp = null;
            ResetNatives();
            Game.ClearRawFrameRender();
            Canvas.Clear(Color.Transparent);
        }

        /// <summary>Runs main (the plug-in's EntryPoint.Main) as its fiber, on its own background thread;
        /// it starts running on the next Frame().</summary>
        public static void Start(Action main)
        {
            _run = new SemaphoreSlim(0); _done = new SemaphoreSlim(0); _fiberEnded = false;
            _fiber = new Thread(() =>
            {
                _run.Wait();
                try { main(); } catch (Exception e) { Print("Fiber ended by " + e); }
                _fiberEnded = true; _done.Release();
            });
            _fiber.IsBackground = true;
            _fiber.Start();
        }

        /// <summary>Plays one game frame: time +16 ms, the fiber runs until it yields, then RawFrameRender.</summary>
        public static void Frame()
        {
            BeginFrame();
            if (_fiber != null && !_fiberEnded) { _run.Release(); _done.Wait(); }
            try { Game.RaiseRawFrameRender(new GraphicsEventArgs(new Graphics(Canvas))); }
            catch (Exception e) { Print("RawFrameRender handler threw " + e); }
            ExitVehicle();
            EndFrame();
        }

        /// <summary>The game's own exit: control 75 held and not disabled this frame puts the player
        /// beside the driver's door; the vehicle stays where it is.</summary>
        static void ExitVehicle()
        {
            Ped p = Player.Character;
            Vehicle v = p.CurrentVehicle;
            if (v == null || !ControlsHeld.Contains(75) || Disabled.Contains(75)) return;
            // Heading 0 faces north and grows counter-clockwise, so the left side lies at (-cos, -sin).
            double h = v.Heading * Math.PI / 180.0;
            p.CurrentVehicle = null;
            p.Position = new Vector3(v.Position.X - 2f * (float)Math.Cos(h), v.Position.Y - 2f * (float)Math.Sin(h), v.Position.Z);
            Print("Player got out of " + v);
        }

        /// <summary>Ends the game: the parked fiber is dropped and nothing more is printed (call after Finally).</summary>
        public static void Stop() { _stopped = true; }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// <summary>Saves what the screen shows now as a PNG.</summary>
        public static void SaveFrame(string path) { Screen.Save(path, System.Drawing.Imaging.ImageFormat.Png); }

        internal static void YieldFiber()
        {
            if (_fiber != null && Thread.CurrentThread == _fiber) { _done.Release(); _run.Wait(); }
            else { EndFrame(); BeginFrame(); }
        }

        static void BeginFrame()
        {
            FrameNumber++;
            GameTime += 16;
            Disabled.Clear();
            ScreenTexts.Clear();
            Canvas.Clear(Color.FromArgb(255, 88, 104, 96));
        }

        static void EndFrame() { PreviousControls = new HashSet<int>(ControlsHeld); }

        /// <summary>Prints a log line with the frame number to standard output.</summary>
        public static void Print(string text) { if (!_stopped) Console.Out.WriteLine("[frame " + FrameNumber + "] " + text); }

        public static float SpeedOf(Entity e)
        {
            Ped p = Player.Character;
            return p.CurrentVehicle != null && (e == p.CurrentVehicle || e == p) ? Speed : 0f;
        }

        internal static string F(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}

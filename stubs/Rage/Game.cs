// Stand-in for RAGE Plugin Hook's Rage.dll (and the game behind it): Game (log, notifications,
// time, keys, player, frame-render event) and GameFiber, backed by the StandIn world and frames.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rage
{
    public static class Game
    {
        public static void LogTrivial(string text) { StandIn.Print(text); }
        public static void DisplayNotification(string text) { StandIn.Print("NOTIFY " + text); }
        public static uint GameTime { get { return StandIn.GameTime; } }
        public static Size Resolution { get { return StandIn.Resolution; } }
        public static bool IsKeyDown(Keys key) { return StandIn.KeysHeld.Contains(key); }
        public static Player LocalPlayer { get { return StandIn.Player; } }

        public static event EventHandler<GraphicsEventArgs> RawFrameRender;
        internal static void RaiseRawFrameRender(GraphicsEventArgs e) { EventHandler<GraphicsEventArgs> h = RawFrameRender; if (h != null) h(null, e); }
        internal static void ClearRawFrameRender() { RawFrameRender = null; }

        /// <summary>The game's joaat hash of the lower-cased name.</summary>
        public static uint GetHashKey(string name)
        {
            uint h = 0;
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                h += (byte)c; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return h;
        }
    }

    public static class GameFiber
    {
        /// <summary>On the plug-in's fiber: hands control to the host until the next frame.
        /// On any other thread: plays the frame bookkeeping only.</summary>
        public static void Yield() { StandIn.YieldFiber(); }
    }

    public class GraphicsEventArgs : EventArgs
    {
        public GraphicsEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; private set; }
    }
}

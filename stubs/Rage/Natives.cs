// Stand-in for RAGE Plugin Hook's Rage.dll (and the game behind it): NativeFunction.Natives, the game's
// natives that RenvoLix calls, acting on the StandIn world; any other native returns its type's default.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Rage.Native
{
    public static class NativeFunction
    {
        /// <summary>Natives.NAME&lt;T&gt;(args): T is the return type; out/ref arguments get written.</summary>
        public static readonly dynamic Natives = new NativeCaller();

        sealed class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                PropertyInfo p = binder.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name.EndsWith("TypeArguments"));
                IList<Type> types = p == null ? null : p.GetValue(binder) as IList<Type>;
                Type type = types != null && types.Count > 0 ? types[0] : null;
                result = StandIn.CallNative(binder.Name, args, type);
                return true;
            }
        }
    }
}

namespace Rage
{
    public static partial class StandIn
    {
        const int WaypointBlip = 0x7A9E;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static Dictionary<string, string> _lastCall;
        static Dictionary<string, int> _seen;
        static Dictionary<uint, string> _names;
        static HashSet<uint> _loaded;
        static bool _keyboardOpen;
        static int _keyboardMax;
        static string _keyboardResult, _text;
        static int _font;
        static float _scale, _wrapEnd;
        static Color _colour;
        static bool _right, _centre, _outline;

        static void ResetNatives()
        {
            _lastCall = new Dictionary<string, string>();
            _seen = new Dictionary<string, int>();
            _names = new Dictionary<uint, string>();
            _loaded = new HashSet<uint>();
            _keyboardOpen = false; _keyboardResult = _text = "";
            ResetTextStyle();
        }

        static void ResetTextStyle() { _font = 0; _scale = 1f; _wrapEnd = 1f; _colour = Color.White; _right = _centre = _outline = false; }

        static bool Quiet(string n)
        {
            return n.StartsWith("SET_TEXT_") || n.StartsWith("DRAW_") || n.Contains("CONTROL_") || n.StartsWith("HIDE_HUD")
                || n.StartsWith("BEGIN_TEXT_COMMAND") || n.StartsWith("ADD_TEXT_COMPONENT") || n.StartsWith("END_TEXT_COMMAND_DISPLAY")
                || n.StartsWith("IS_SCREEN") || n == "IS_PAUSE_MENU_ACTIVE" || n == "IS_HUD_HIDDEN" || n == "IS_WARNING_MESSAGE_ACTIVE"
                || n == "GET_SAFE_ZONE_SIZE";
        }

        internal static object CallNative(string name, object[] a, Type type)
        {
            string shown = Quiet(name) ? null : name + "(" + string.Join(", ", a.Select(Show)) + ")";
            object r = To(Run(name, a), type);
            if (shown != null)
            {
                if (type != null) shown += " -> " + Show(r);
                // Not printed when it repeats the native's previous call, or a call made this or last frame.
                string last;
                int seen;
                bool repeat = _lastCall.TryGetValue(name, out last) && last == shown || _seen.TryGetValue(shown, out seen) && seen >= FrameNumber - 1;
                _lastCall[name] = shown;
                _seen[shown] = FrameNumber;
                if (!repeat) Print(shown);
            }
            return r;
        }

        static object Run(string n, object[] a)
        {
            Ped me = Player.Character;
            switch (n)
            {
                // Controls and screen
                case "IS_CONTROL_PRESSED": return Held(a) && !Disabled.Contains(I(a[1]));
                case "IS_DISABLED_CONTROL_PRESSED": return Held(a);
                case "IS_CONTROL_JUST_PRESSED": return Held(a) && !PreviousControls.Contains(I(a[1])) && !Disabled.Contains(I(a[1]));
                case "IS_DISABLED_CONTROL_JUST_PRESSED": return Held(a) && !PreviousControls.Contains(I(a[1]));
                case "DISABLE_CONTROL_ACTION": Disabled.Add(I(a[1])); return null;
                case "GET_CONTROL_NORMAL":
                case "GET_DISABLED_CONTROL_NORMAL": return I(a[1]) == 59 ? Steering : Held(a) ? 1f : 0f;
                case "IS_PAUSE_MENU_ACTIVE": return Paused;
                case "GET_SAFE_ZONE_SIZE": return SafeZone;
                // Streets and zones
                case "GET_STREET_NAME_AT_COORD": Out(a, 3, Hash(Street)); Out(a, 4, Hash(Crossing)); return null;
                case "GET_STREET_NAME_FROM_HASH_KEY": { string s; return _names.TryGetValue(U(a[0]), out s) ? s : ""; }
                case "GET_NAME_OF_ZONE": return Zone;
                case "GET_LABEL_TEXT": { string s; return Labels.TryGetValue(a[0] as string ?? "", out s) ? s : "NULL"; }
                // Clock, weather, time scale, stats
                case "SET_CLOCK_TIME": Hour = I(a[0]); Minute = I(a[1]); return null;
                case "GET_CLOCK_HOURS": return Hour;
                case "GET_CLOCK_MINUTES": return Minute;
                case "SET_WEATHER_TYPE_NOW_PERSIST": Weather = a[0] as string; return null;
                case "SET_TIME_SCALE": TimeScale = F(a[0]); return null;
                case "STAT_SET_INT": Stats[U(a[0])] = I(a[1]); return true;
                case "STAT_GET_INT": { int v; Stats.TryGetValue(U(a[0]), out v); Out(a, 1, v); return true; }
                // Models
                case "IS_MODEL_IN_CDIMAGE":
                case "IS_MODEL_VALID":
                // Only names in the vehicle model list count here, so a ped model such as
                // player_zero gives false. The game's IS_MODEL_VALID also accepts ped models.
                case "IS_MODEL_A_VEHICLE": return ModelName(U(a[0])) != null;
                // Loading is instant here, so HAS_MODEL_LOADED is true right after the request. In
                // the game the model streams in over later frames.
                case "REQUEST_MODEL": if (ModelName(U(a[0])) != null) _loaded.Add(U(a[0])); return null;
                case "HAS_MODEL_LOADED": return _loaded.Contains(U(a[0]));
                case "GET_ENTITY_MODEL": return E(a[0]) == null ? 0u : Game.GetHashKey(E(a[0]).Model);
                // Vehicles
                case "CREATE_VEHICLE": return new Vehicle(ModelName(U(a[0])) ?? "0x" + U(a[0]).ToString("X8"), V3(a, 1), F(a[4]));
                case "SET_PED_INTO_VEHICLE":
                    // The seat index is ignored and the engine is switched on. The game puts the
                    // ped in the given seat, -1 being the driver's.
                    if (P(a[0]) != null && V(a[1]) != null) { P(a[0]).CurrentVehicle = V(a[1]); V(a[1]).IsEngineOn = true; }
                    return null;
                case "GET_CLOSEST_VEHICLE":
                    // The model hash and flags are ignored, so any live vehicle within the radius
                    // qualifies. The game restricts the search to a non-zero model and filters by
                    // the flags.
                    return Vehicles.Where(v => v.Exists() && v.Position.DistanceTo(V3(a, 0)) <= F(a[3]))
                        .OrderBy(v => v.Position.DistanceTo(V3(a, 0))).FirstOrDefault();
                case "GET_IS_VEHICLE_ENGINE_RUNNING": return V(a[0]) != null && V(a[0]).IsEngineOn;
                case "SET_VEHICLE_ENGINE_ON": if (V(a[0]) != null) V(a[0]).IsEngineOn = B(a[1]); return null;
                case "GET_VEHICLE_FUEL_LEVEL": return V(a[0]) == null ? 0f : V(a[0]).FuelLevel;
                case "SET_VEHICLE_FUEL_LEVEL": if (V(a[0]) != null) V(a[0]).FuelLevel = F(a[1]); return null;
                case "GET_VEHICLE_ENGINE_HEALTH": return V(a[0]) == null ? 0f : V(a[0]).EngineHealth;
                case "SET_VEHICLE_ENGINE_HEALTH": if (V(a[0]) != null) V(a[0]).EngineHealth = F(a[1]); return null;
                // Only engine health is restored here; the game also repairs body damage.
                case "SET_VEHICLE_FIXED": if (V(a[0]) != null) V(a[0]).EngineHealth = 1000f; return null;
                case "GET_ENTITY_SPEED": return SpeedOf(E(a[0]));
                // All speed is put on the Y axis and the relative flag is ignored. The game gives
                // the actual velocity, in world axes unless relative is true.
                case "GET_ENTITY_SPEED_VECTOR": return new Vector3(0f, SpeedOf(E(a[0])), 0f);
                case "SET_VEHICLE_FORWARD_SPEED": if (V(a[0]) != null && V(a[0]) == me.CurrentVehicle) Speed = F(a[1]); return null;
                case "SET_VEHICLE_INDICATOR_LIGHTS":
                    if (V(a[0]) != null) { if (I(a[1]) == 1) V(a[0]).LeftIndicator = B(a[2]); else V(a[0]).RightIndicator = B(a[2]); }
                    return null;
                case "GET_VEHICLE_INDICATOR_LIGHTS": return V(a[0]) == null ? 0 : (V(a[0]).LeftIndicator ? 2 : 0) | (V(a[0]).RightIndicator ? 1 : 0);
                case "SET_VEHICLE_DOORS_LOCKED": if (V(a[0]) != null) V(a[0]).LockStatus = I(a[1]); return null;
                case "GET_VEHICLE_DOOR_LOCK_STATUS": return V(a[0]) == null ? 0 : V(a[0]).LockStatus;
                // Entities
                case "SET_ENTITY_COORDS":
                case "SET_ENTITY_COORDS_NO_OFFSET": if (E(a[0]) != null) E(a[0]).Position = V3(a, 1); return null;
                case "SET_ENTITY_HEADING": if (E(a[0]) != null) E(a[0]).Heading = F(a[1]); return null;
                case "SET_ENTITY_HEALTH": if (E(a[0]) != null) E(a[0]).Health = I(a[1]); return null;
                case "GET_ENTITY_HEALTH": return E(a[0]) == null ? 0 : E(a[0]).Health;
                case "GET_ENTITY_MAX_HEALTH": return E(a[0]) == null ? 0 : E(a[0]).MaxHealth;
                case "SET_PED_ARMOUR": if (P(a[0]) != null) P(a[0]).Armour = I(a[1]); return null;
                case "GET_PED_ARMOUR": return P(a[0]) == null ? 0 : P(a[0]).Armour;
                // Waypoint and ground
                case "SET_NEW_WAYPOINT": WaypointActive = true; WaypointX = F(a[0]); WaypointY = F(a[1]); return null;
                case "SET_WAYPOINT_OFF": WaypointActive = false; return null;
                case "IS_WAYPOINT_ACTIVE": return WaypointActive;
                // Only sprite 8, the waypoint, answers here, and with a fixed id. Other sprites
                // give 0 even when blips with them exist, while the game returns the first blip
                // with that sprite.
                case "GET_FIRST_BLIP_INFO_ID": return I(a[0]) == 8 && WaypointActive ? WaypointBlip : 0;
                case "GET_BLIP_INFO_ID_COORD":
                    { Blip b = BlipOf(a[0]); return I(a[0]) == WaypointBlip && WaypointActive ? new Vector3(WaypointX, WaypointY, 0f) : b != null ? b.Position : new Vector3(); }
                // The ground is one flat height here: a probe from above it succeeds with that
                // height, and one at or below it fails with 0. The game returns the surface under
                // the point.
                case "GET_GROUND_Z_FOR_3D_COORD": { bool ok = F(a[2]) > GroundZ; Out(a, 3, ok ? GroundZ : 0f); return ok; }
                // Weapons
                case "GIVE_WEAPON_TO_PED": if (P(a[0]) != null) { P(a[0]).Weapons.Add(U(a[1])); P(a[0]).CurrentWeapon = U(a[1]); } return null;
                case "GET_CURRENT_PED_WEAPON":
                    { uint w = P(a[0]) == null ? Game.GetHashKey("WEAPON_UNARMED") : P(a[0]).CurrentWeapon; Out(a, 1, w); return w != Game.GetHashKey("WEAPON_UNARMED"); }
                case "REMOVE_ALL_PED_WEAPONS": if (P(a[0]) != null) { P(a[0]).Weapons.Clear(); P(a[0]).CurrentWeapon = Game.GetHashKey("WEAPON_UNARMED"); } return null;
                // On-screen keyboard
                case "DISPLAY_ONSCREEN_KEYBOARD": _keyboardOpen = true; _keyboardMax = I(a[7]); _keyboardResult = ""; return null;
                case "UPDATE_ONSCREEN_KEYBOARD":
                    if (!_keyboardOpen) return 3;
                    if (KeyboardCancel) { KeyboardCancel = _keyboardOpen = false; return 2; }
                    if (KeyboardAnswer == null) return 0;
                    _keyboardResult = _keyboardMax > 0 && KeyboardAnswer.Length > _keyboardMax ? KeyboardAnswer.Substring(0, _keyboardMax) : KeyboardAnswer;
                    KeyboardAnswer = null; _keyboardOpen = false;
                    return 1;
                case "GET_ONSCREEN_KEYBOARD_RESULT": return _keyboardResult;
                // Blips
                case "ADD_BLIP_FOR_COORD": return new Blip(V3(a, 0)).Id;
                case "DOES_BLIP_EXIST": return I(a[0]) == WaypointBlip ? WaypointActive : BlipOf(a[0]) != null;
                case "REMOVE_BLIP": Blips.Remove(I(a[0])); Out(a, 0, 0); return null;
                // Text: help, blip names and screen text
                case "BEGIN_TEXT_COMMAND_DISPLAY_HELP":
                case "BEGIN_TEXT_COMMAND_SET_BLIP_NAME":
                case "BEGIN_TEXT_COMMAND_DISPLAY_TEXT": _text = ""; return null;
                case "ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME": _text += a[0] as string; return null;
                case "END_TEXT_COMMAND_SET_BLIP_NAME": { Blip b = BlipOf(a[0]); if (b != null) b.Name = _text; return null; }
                case "END_TEXT_COMMAND_DISPLAY_HELP":
                    if (_text != LastHelp) { LastHelp = _text; Print("HELP " + _text); }
                    DrawHelp(_text);
                    return null;
                case "SET_TEXT_FONT": _font = I(a[0]); return null;
                case "SET_TEXT_SCALE": _scale = F(a[1]); return null;
                case "SET_TEXT_COLOUR": _colour = Color.FromArgb(Clamp(a[3]), Clamp(a[0]), Clamp(a[1]), Clamp(a[2])); return null;
                case "SET_TEXT_RIGHT_JUSTIFY": _right = B(a[0]); return null;
                case "SET_TEXT_CENTRE": _centre = B(a[0]); return null;
                case "SET_TEXT_WRAP": _wrapEnd = F(a[1]); return null;
                case "SET_TEXT_OUTLINE":
                case "SET_TEXT_DROP_SHADOW": _outline = true; return null;
                case "END_TEXT_COMMAND_DISPLAY_TEXT": DrawScreenText(_text, F(a[0]), F(a[1])); return null;
                case "DRAW_RECT":
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(Clamp(a[7]), Clamp(a[4]), Clamp(a[5]), Clamp(a[6]))))
                        Canvas.FillRectangle(br, (F(a[0]) - F(a[2]) / 2) * Width, (F(a[1]) - F(a[3]) / 2) * Height, F(a[2]) * Width, F(a[3]) * Height);
                    return null;
            }
            return null;
        }

        static void DrawScreenText(string text, float x, float y)
        {
            // Tokens such as colour codes are removed instead of applied, so the whole string
            // draws in the SET_TEXT_COLOUR colour; ~n~ still breaks the line.
            text = Regex.Replace(Regex.Replace(text ?? "", "~~", "\u0001").Replace("~n~", "\n"), "~[A-Za-z0-9_]*~", "").Replace('\u0001', '~');
            ScreenTexts.Add(text);
            Font font = Graphics.GetFont(_font == 4 ? "DejaVu Sans Condensed" : "DejaVu Sans", _scale * 0.035f * Height);
            SizeF size = Canvas.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
            float left = _right ? _wrapEnd * Width - size.Width : _centre ? x * Width - size.Width / 2 : x * Width;
            if (_outline)
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(_colour.A * 3 / 4, 0, 0, 0)))
                    Canvas.DrawString(text, font, shadow, left + 1.5f, y * Height + 1.5f, StringFormat.GenericTypographic);
            using (SolidBrush br = new SolidBrush(_colour)) Canvas.DrawString(text, font, br, left, y * Height, StringFormat.GenericTypographic);
            ResetTextStyle();
        }

        static void DrawHelp(string text)
        {
            Font font = Graphics.GetFont("DejaVu Sans", 22f);
            SizeF size = Canvas.MeasureString(text, font, 420, StringFormat.GenericTypographic);
            using (SolidBrush back = new SolidBrush(Color.FromArgb(210, 0, 0, 0))) Canvas.FillRectangle(back, 30, 30, size.Width + 24, size.Height + 20);
            Canvas.DrawString(text, font, Brushes.White, new RectangleF(42, 40, 420, size.Height + 4), StringFormat.GenericTypographic);
        }

        static bool Held(object[] a) { return ControlsHeld.Contains(I(a[1])); }

        static uint Hash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            uint h = Game.GetHashKey(name);
            _names[h] = name;
            return h;
        }

        static string ModelName(uint hash)
        {
            return VehicleModels.FirstOrDefault(m => Game.GetHashKey(m) == hash);
        }

        static Entity E(object o)
        {
            if (o is Player) return ((Player)o).Character;
            if (o is Entity || !(o is IConvertible || o is PoolHandle) || o is string) return o as Entity;
            uint h = U(o);
            return h == Player.Character.Handle.Value ? (Entity)Player.Character : Vehicles.FirstOrDefault(v => v.Handle.Value == h);
        }

        static Ped P(object o) { return E(o) as Ped; }
        static Vehicle V(object o) { return E(o) as Vehicle; }
        static Blip BlipOf(object o) { Blip b = o as Blip; return b ?? (Blips.TryGetValue(I(o), out b) ? b : null); }
        static Vector3 V3(object[] a, int i) { return new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])); }
        static float F(object o) { return Convert.ToSingle(o, Inv); }
        static int I(object o) { return o is uint ? unchecked((int)(uint)o) : o is bool ? ((bool)o ? 1 : 0) : Convert.ToInt32(o, Inv); }
        static uint U(object o) { return o is PoolHandle ? ((PoolHandle)o).Value : o is int ? unchecked((uint)(int)o) : Convert.ToUInt32(o, Inv); }
        static bool B(object o) { return o is bool ? (bool)o : I(o) != 0; }
        static int Clamp(object o) { return Math.Max(0, Math.Min(255, I(o))); }

        /// <summary>Writes an out/ref argument as the type the caller passed.</summary>
        static void Out(object[] a, int i, object v) { if (i < a.Length) a[i] = a[i] == null ? v : To(v, a[i].GetType()); }

        static object To(object v, Type t)
        {
            if (t == null) return null;
            if (t == typeof(string)) return v == null ? "" : v.ToString();
            if (v != null && t.IsInstanceOfType(v)) return v;
            if (v is Entity) v = ((Entity)v).Handle.Value;
            if (v is uint && t == typeof(int)) return unchecked((int)(uint)v);
            if (v is int && t == typeof(uint)) return unchecked((uint)(int)v);
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(t) && !t.IsEnum) return Convert.ChangeType(v, t, Inv);
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        static string Show(object o)
        {
            if (o == null) return "null";
            if (o is string) return "\"" + o + "\"";
            if (o is float) return F((float)o);
            if (o is double) return F((float)(double)o);
            if (o is bool) return (bool)o ? "true" : "false";
            return o.ToString();
        }
    }
}

// The example host: the host's part and no more. It lays out a game folder, loads RenvoLix as
// RAGE Plugin Hook would (EntryPoint.Main on the plug-in's fiber) and plays the game's frames
// through the stand-in (stubs/Rage), one frame per line of standard input; when input ends it
// calls EntryPoint.Finally().
//
// Usage: mono Example.exe [GAME_FOLDER] < input.txt
//   GAME_FOLDER (default: the current folder) becomes the working folder. Each file shipped beside
//   RenvoLix.dll is copied there under the name the plug-in's Windows paths give it on this machine
//   (a backslash is part of a file name here), e.g. a file named "Plugins\RenvoLix\Postals.json",
//   unless the game folder has it already (as an install does: a file the user edited stays).
//   Before the first line one frame is played, in which the plug-in loads.
//
// Input format: one line = one game frame. Lines starting with # are comments (no frame).
// Tokens on a line, separated by spaces:
//   F10 Down Enter Back E ...   keys held in this frame (System.Windows.Forms.Keys names)
//   pad:LB pad:DPadRight ...    gamepad buttons held: A B X Y LB RB LT RT LS RS DPadUp DPadDown
//                               DPadLeft DPadRight, or a control id, e.g. pad:205 (pad:75 is the
//                               game's vehicle exit, F on a keyboard)
//   wait N                      N idle frames, played after this line's frame (a line holding only
//                               "wait N" plays just the N frames)
// What the game reports (kept until changed; in names, _ stands for a space):
//   pos X Y Z                   the player's position (the vehicle's, when in one)
//   heading H                   the player's heading in degrees
//   street NAME / cross NAME    street / crossing street at the player ("cross none": no crossing)
//   zone CODE Label_Text        zone code at the player and its label text
//   speed MPS                   speed of the player's vehicle in m/s
//   steer V                     steering input, -1 (left) .. 1 (right)
//   pause on|off                pause menu open or closed
//   keyboard TEXT               the on-screen keyboard's typed answer; "keyboard cancel" cancels it
//   model NAME                  the player's character model (player_zero, player_one, player_two)
//   addon NAME                  NAME becomes a vehicle model the game knows (an add-on vehicle)
//   waypoint X Y / waypoint off the map waypoint the player sets
// And:
//   shot FILE.png               after this line's frames, saves the screen as FILE.png
// A blank line, or a line that holds no key, button or wait, plays one idle frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Rage;

static class Program
{
    static readonly Dictionary<string, int[]> Buttons = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
    {
        { "A", new[] { 176, 191, 201 } }, { "B", new[] { 177, 194, 202 } }, { "X", new[] { 193, 203 } }, { "Y", new[] { 192, 204 } },
        { "LB", new[] { 205 } }, { "RB", new[] { 206 } }, { "LT", new[] { 207 } }, { "RT", new[] { 208 } },
        { "LS", new[] { 209 } }, { "RS", new[] { 210 } },
        { "DPadUp", new[] { 172, 188 } }, { "DPadDown", new[] { 173, 187 } }, { "DPadLeft", new[] { 174, 189 } }, { "DPadRight", new[] { 175, 190 } }
    };

    static int Main(string[] args)
    {
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Directory.CreateDirectory(game);
        Environment.CurrentDirectory = game;
        LayOut(Path.GetDirectoryName(typeof(RenvoLix.EntryPoint).Assembly.Location), game);

        StandIn.Start(RenvoLix.EntryPoint.Main);
        StandIn.Frame();
        string line;
        int number = 0;
        while ((line = Console.In.ReadLine()) != null)
        {
            number++;
            if (line.TrimStart().StartsWith("#")) continue;
            try { Play(line); }
            catch (Exception e) { Console.Error.WriteLine("input line " + number + ": " + e.Message); }
        }
        RenvoLix.EntryPoint.Finally();
        StandIn.Stop();
        return 0;
    }

    /// <summary>Copies the shipped files the game folder lacks into it, under the names the plug-in reads.</summary>
    static void LayOut(string bin, string game)
    {
        string postals = Path.Combine(bin, "Postals.json");
        if (File.Exists(postals)) Install(postals, Path.Combine(game, @"Plugins\RenvoLix\Postals.json"));
        string root = Path.Combine(bin, "Plugins", "RenvoLix");
        if (!Directory.Exists(root)) return;
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            string relative = file.Substring(root.Length + 1);
            // Read as one name, e.g. "Plugins\RenvoLix\MapPackages\x.oiv" (File.Exists of a Windows path) ...
            Install(file, Path.Combine(game, @"Plugins\RenvoLix\" + relative.Replace('/', '\\')));
            string folder = Path.GetDirectoryName(relative);
            if (folder.Length == 0) continue;
            // ... and as a file in a folder so named, e.g. Path.Combine(@"Plugins\RenvoLix\MapPackages", "x.oiv").
            string directory = Path.Combine(game, @"Plugins\RenvoLix\" + folder.Replace('/', '\\'));
            Directory.CreateDirectory(directory);
            Install(file, Path.Combine(directory, Path.GetFileName(relative)));
        }
    }

    static void Install(string file, string target) { if (!File.Exists(target)) File.Copy(file, target); }

    static void Play(string line)
    {
        string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        StandIn.KeysHeld.Clear();
        StandIn.ControlsHeld.Clear();
        Ped me = StandIn.Player.Character;
        int wait = 0;
        string shot = null;
        for (int i = 0; i < t.Length; i++)
        {
            string word = t[i].ToLowerInvariant();
            Keys key;
            switch (word)
            {
                case "wait": wait += int.Parse(t[++i]); break;
                case "pos": me.Position = new Vector3(Num(t[++i]), Num(t[++i]), Num(t[++i])); break;
                case "heading": me.Heading = Num(t[++i]); break;
                case "street": StandIn.Street = Name(t[++i]); break;
                case "cross": StandIn.Crossing = t[++i] == "none" ? null : Name(t[i]); break;
                case "zone": StandIn.Zone = t[++i]; StandIn.Labels[t[i]] = Name(t[++i]); break;
                case "speed": StandIn.Speed = Num(t[++i]); break;
                case "steer": StandIn.Steering = Num(t[++i]); break;
                case "pause": StandIn.Paused = t[++i] == "on"; break;
                case "keyboard": if (t[++i] == "cancel") StandIn.KeyboardCancel = true; else StandIn.KeyboardAnswer = Name(t[i]); break;
                case "model": me.Model = t[++i]; break;
                case "addon": StandIn.VehicleModels.Add(t[++i].ToLowerInvariant()); break;
                case "waypoint":
                    if (t[++i] == "off") StandIn.WaypointActive = false;
                    else { StandIn.WaypointX = Num(t[i]); StandIn.WaypointY = Num(t[++i]); StandIn.WaypointActive = true; }
                    break;
                case "shot": shot = t[++i]; break;
                default:
                    int[] controls;
                    int id;
                    if (word.StartsWith("pad:") && Buttons.TryGetValue(t[i].Substring(4), out controls)) StandIn.ControlsHeld.UnionWith(controls);
                    else if (word.StartsWith("pad:") && int.TryParse(word.Substring(4), out id)) StandIn.ControlsHeld.Add(id);
                    else if (!char.IsDigit(word[0]) && Enum.TryParse(t[i], true, out key)) StandIn.KeysHeld.Add(key);
                    else throw new FormatException("unknown token " + t[i]);
                    break;
            }
        }
        if (wait == 0 || StandIn.KeysHeld.Count > 0 || StandIn.ControlsHeld.Count > 0) StandIn.Frame();
        StandIn.KeysHeld.Clear();
        StandIn.ControlsHeld.Clear();
        StandIn.Frames(wait);
        if (shot != null) StandIn.SaveFrame(shot);
    }

    static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    static string Name(string s) { return s.Replace('_', ' '); }
}

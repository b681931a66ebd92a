/*
 * Loads a JSON file of numbered map postals, each with x/y/z and a code from 001 to 946, and
 * answers nearest-postal, lookup and waypoint requests against it. It can also draw the postals as
 * numbered map blips. Initialize does the first load. Tick, called repeatedly, reloads the file
 * when its resolved path or write time changes, then at most every 100 ms of game time refreshes
 * the closest postal and a two-code summary and adds one batch of blips. The point list, source
 * path and status text are read and written under _sync. A reload replaces the list only when the
 * file holds every code exactly once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal sealed class StandalonePostalService
    {
        /// <summary>
        /// Matches brace-delimited spans that contain no braces, so each flat JSON object yields
        /// one body; an object that contains another object yields only the inner one.
        /// </summary>
        private static readonly Regex ObjectPattern = new Regex(@"\{(?<body>[^{}]+)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts an optional minus sign and decimal fraction but no exponent; the key match
        /// ignores case. The Y and Z patterns have the same shape.
        /// </summary>
        private static readonly Regex XPattern = new Regex(@"\""x\""\s*:\s*(?<value>-?[0-9]+(?:\.[0-9]+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex YPattern = new Regex(@"\""y\""\s*:\s*(?<value>-?[0-9]+(?:\.[0-9]+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ZPattern = new Regex(@"\""z\""\s*:\s*(?<value>-?[0-9]+(?:\.[0-9]+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The code must be a quoted string of digits; an object with a bare number such as "code":
        /// 12 fails this match and is skipped.
        /// </summary>
        private static readonly Regex CodePattern = new Regex(@"\""code\""\s*:\s*\""(?<value>[0-9]+)\""", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private readonly object _sync = new object();
        private readonly PluginSettings _settings;

        /// <summary>
        /// ReloadDatabase swaps in a newly parsed list on success and clears this one in place when
        /// no file is found.
        /// </summary>
        private List<StandalonePostalPoint> _points = new List<StandalonePostalPoint>();
        private string _activePostalFile = string.Empty;
        private string _status = "NOT LOADED";
        private string _routePostal = string.Empty;
        private string _closestPostal = string.Empty;
        private string _nearbyPostalSummary = string.Empty;
        /// <summary>
        /// Game time in milliseconds of the last position refresh; the unsigned subtraction in Tick
        /// stays correct when the counter wraps.
        /// </summary>
        private uint _lastPositionUpdate;
        /// <summary>
        /// Together with _activePostalFile, identifies the loaded file for the change check in
        /// ReloadIfChanged.
        /// </summary>
        private DateTime _activeWriteUtc = DateTime.MinValue;

        private readonly List<int> _mapBlips = new List<int>();
        /// <summary>
        /// Points still to be turned into blips, consumed in order through _mapQueueIndex so the
        /// layer is built across several ticks.
        /// </summary>
        private List<StandalonePostalPoint> _mapQueue = new List<StandalonePostalPoint>();
        private int _mapQueueIndex;
        private bool _mapLayerStarted;
        /// <summary>
        /// Pause-menu state seen on the previous map-layer update.
        /// </summary>
        private bool _wasPauseMenuActive;

        /// <summary>
        /// Set by each constructor call; Shutdown clears it only if it still refers to the instance
        /// being shut down.
        /// </summary>
        public static StandalonePostalService Current { get; private set; }

        public int PostalCount { get { lock (_sync) return _points.Count; } }
        public string Status { get { lock (_sync) return _status; } }
        public string ActivePostalSource { get { lock (_sync) return string.IsNullOrWhiteSpace(_activePostalFile) ? "NONE" : _activePostalFile; } }
        /// <summary>
        /// Always false; RequestDatabaseUpdate likewise only returns false.
        /// </summary>
        public bool DownloadInProgress { get { return false; } }
        /// <summary>
        /// Read without the lock; written only by SetWaypointToPostal and ClearPostalRoute.
        /// </summary>
        public string RoutePostal { get { return _routePostal; } }
        public string ClosestPostal { get { lock (_sync) return _closestPostal; } }
        /// <summary>
        /// The watched postal is whatever was last stored as closest, by Tick or by
        /// GetPostalAtPosition.
        /// </summary>
        public string WatchedPostal { get { return ClosestPostal; } }
        public string NearbyPostalSummary { get { lock (_sync) return _nearbyPostalSummary; } }
        public int WatchedPostalDistanceMeters
        {
            get
            {
                // Planar metres from the player to the watched postal's coordinate, as for the nearest search.
                Ped player = Game.LocalPlayer.Character;
                StandalonePostalPoint point;
                // Returns 0 when there is no player or the watched code is empty or unknown.
                // Example: player at (100, 0), postal at (103, 4) gives sqrt(9 + 16) = 5.
                lock (_sync) point = FindByCodeNoLock(WatchedPostal);
                if (player == null || !player.Exists() || point == null) return 0;
                float dx = player.Position.X - point.Position.X;
                float dy = player.Position.Y - point.Position.Y;
                return (int)Math.Round(Math.Sqrt(dx * dx + dy * dy));
            }
        }

        public StandalonePostalService(PluginSettings settings)
        {
            _settings = settings;
            Current = this;
        }

        /// <summary>
        /// When disabled, no load is attempted and the list stays empty.
        /// </summary>
        public void Initialize()
        {
            if (!_settings.PostalSystemEnabled)
            {
                lock (_sync) _status = "DISABLED";
                return;
            }

            ReloadDatabase();
        }

        public void Tick()
        {
            if (!_settings.PostalSystemEnabled) return;

            // Runs before the throttle, so the file path is resolved and its timestamp read on
            // every call.
            ReloadIfChanged();

            uint now = Game.GameTime;
            // Example: last update 5000, now 5050 gives 50 and returns; at 5100 the refresh runs.
            if (now - _lastPositionUpdate < 100) return;
            _lastPositionUpdate = now;

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;

            UpdateCurrentPostal(player.Position);
            UpdateMapLayer();
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void SuspendForLicense() { }

        public void Shutdown()
        {
            RemoveMapBlips();
            if (ReferenceEquals(Current, this)) Current = null;
        }

        public string GetCurrentPostal()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return string.Empty;
            return GetPostalAtPosition(player.Position);
        }

        /// <summary>
        /// Besides returning the code, stores a non-empty result as the closest postal, so a query
        /// at any position changes WatchedPostal until the next Tick refresh.
        /// </summary>
        public string GetPostalAtPosition(Vector3 position)
        {
            string code = FindNearestPostal(position);
            if (!string.IsNullOrWhiteSpace(code)) lock (_sync) _closestPostal = code;
            return code;
        }

        /// <summary>
        /// Same result as GetCurrentPostal; no distance limit applies.
        /// </summary>
        public string GetNearbyPostal()
        {
            return GetCurrentPostal();
        }

        public string FindNearestPostal(Vector3 position)
        {
            lock (_sync)
            {
                StandalonePostalPoint nearest = FindNearestPointNoLock(position);
                return nearest == null ? string.Empty : nearest.Code;
            }
        }

        /// <summary>
        /// Ranks all points by squared planar distance with Z ignored; this gives the same order as
        /// true distance. The result is shorter than maximum when fewer points exist. List.Sort is
        /// unstable, so points at equal distance may come back in any order.
        /// </summary>
        public string[] GetNearestPostals(Vector3 position, int maximum)
        {
            if (maximum <= 0) return new string[0];

            lock (_sync)
            {
                var distances = new List<Tuple<float, string>>(_points.Count);
                for (int i = 0; i < _points.Count; i++)
                {
                    StandalonePostalPoint point = _points[i];
                    float dx = position.X - point.Position.X;
                    float dy = position.Y - point.Position.Y;
                    distances.Add(Tuple.Create(dx * dx + dy * dy, point.Code));
                }

                distances.Sort((left, right) => left.Item1.CompareTo(right.Item1));
                int count = Math.Min(maximum, distances.Count);
                string[] result = new string[count];
                for (int i = 0; i < count; i++) result[i] = distances[i].Item2;
                return result;
            }
        }

        /// <summary>
        /// The input is normalized first, so "12" and " 012 " both find "012". An unknown or
        /// out-of-range code returns false and leaves the waypoint untouched. Only X and Y are
        /// passed to the waypoint.
        /// </summary>
        public bool SetWaypointToPostal(string code)
        {
            string normalized = NormalizePostalCode(code);
            if (normalized.Length == 0) return false;

            StandalonePostalPoint point;
            lock (_sync) point = FindByCodeNoLock(normalized);
            if (point == null) return false;

            NativeFunction.Natives.SET_NEW_WAYPOINT(point.Position.X, point.Position.Y);
            _routePostal = point.Code;
            return true;
        }

        /// <summary>
        /// Turns off the map waypoint whether or not SetWaypointToPostal placed it.
        /// </summary>
        public void ClearPostalRoute()
        {
            NativeFunction.Natives.SET_WAYPOINT_OFF();
            _routePostal = string.Empty;
        }

        /// <summary>
        /// A missing file clears the points and source. An invalid or unreadable file keeps the
        /// previous points, source path and write time. Because those stay unchanged,
        /// ReloadIfChanged still sees a mismatch and tries again on each tick until the file loads.
        /// </summary>
        public bool ReloadDatabase()
        {
            string path = ResolveAuthoritativePath();
            if (string.IsNullOrWhiteSpace(path))
            {
                lock (_sync)
                {
                    _points.Clear();
                    _activePostalFile = string.Empty;
                    _status = "POSTALS.JSON MISSING";
                    _closestPostal = string.Empty;
                    _nearbyPostalSummary = string.Empty;
                }
                Game.LogTrivial("[RenvoLix] Postal system: Plugins\\RenvoLix\\Postals.json was not found.");
                return false;
            }

            try
            {
                List<StandalonePostalPoint> loaded = ParsePostalJson(File.ReadAllText(path));
                // Example: 945 objects, or 001 twice with 002 absent, is rejected.
                if (!IsCompleteDatabase(loaded))
                {
                    lock (_sync) _status = "INVALID POSTALS.JSON";
                    Game.LogTrivial("[RenvoLix] Postal system rejected " + path + ": expected exactly 001-946 once each.");
                    return false;
                }

                lock (_sync)
                {
                    _points = loaded;
                    _activePostalFile = Path.GetFullPath(path);
                    _activeWriteUtc = File.GetLastWriteTimeUtc(path);
                    _status = "UNIFIED 001-946 DATABASE";
                    _closestPostal = string.Empty;
                    _nearbyPostalSummary = string.Empty;
                }
                // The map layer is rebuilt from the new positions.
                ResetMapLayer();
                Game.LogTrivial("[RenvoLix] Postal system loaded exactly 946 map postals from " + path + ".");
                return true;
            }
            catch (Exception exception)
            {
                lock (_sync) _status = "POSTAL LOAD ERROR";
                Game.LogTrivial("[RenvoLix] Postal load error: " + exception.Message);
                return false;
            }
        }

        public bool RequestDatabaseUpdate() { return false; }

        /// <summary>
        /// Clears blips and queue; the next UpdateMapLayer then rebuilds the queue from the current
        /// points through BeginMapLayer.
        /// </summary>
        public void ResetMapLayer()
        {
            RemoveMapBlips();
            _mapQueue.Clear();
            _mapQueueIndex = 0;
            _mapLayerStarted = false;
        }

        /// <summary>
        /// Number display off tears the layer down. The pause-only setting tears it down whenever
        /// the pause menu is closed, so blips exist only while it is open. Otherwise the layer is
        /// started if needed and one more batch is created.
        /// </summary>
        private void UpdateMapLayer()
        {
            if (!_settings.PostalMapNumbersEnabled)
            {
                if (_mapBlips.Count > 0 || _mapLayerStarted) ResetMapLayer();
                return;
            }

            bool pauseMenuActive = NativeFunction.Natives.IS_PAUSE_MENU_ACTIVE<bool>();
            if (_settings.PostalMapOnlyWhenPaused && !pauseMenuActive)
            {
                if (_wasPauseMenuActive || _mapBlips.Count > 0 || _mapLayerStarted) ResetMapLayer();
                _wasPauseMenuActive = false;
                return;
            }

            _wasPauseMenuActive = pauseMenuActive;
            if (!_mapLayerStarted) BeginMapLayer();
            CreateNextMapBatch();
        }

        /// <summary>
        /// Copies the list under the lock so that sorting never touches the shared list. Codes are
        /// three-digit zero-padded, so string order equals numeric order. With step 3 and 946
        /// points, indices 0, 3, ..., 945 give 316 blips, codes 001, 004, ..., 946.
        /// </summary>
        private void BeginMapLayer()
        {
            RemoveMapBlips();

            List<StandalonePostalPoint> all;
            lock (_sync) all = new List<StandalonePostalPoint>(_points);
            all.Sort((left, right) => string.Compare(left.Code, right.Code, StringComparison.OrdinalIgnoreCase));

            _mapQueue = new List<StandalonePostalPoint>();
            int step = _settings.PostalMapFullDetail ? 1 : 3;
            for (int i = 0; i < all.Count; i += step) _mapQueue.Add(all[i]);
            _mapQueueIndex = 0;
            _mapLayerStarted = true;
        }

        /// <summary>
        /// The batch size is at least 1 even if the setting is 0 or negative. Example: batch 50
        /// with 946 queued points needs 19 updates, about 1.9 s at the 100 ms throttle. Once the
        /// queue is used up this does nothing.
        /// </summary>
        private void CreateNextMapBatch()
        {
            int batch = Math.Max(1, _settings.PostalMapBatchSize);
            int created = 0;
            while (_mapQueueIndex < _mapQueue.Count && created < batch)
            {
                CreateMapBlip(_mapQueue[_mapQueueIndex++]);
                created++;
            }
        }

        /// <summary>
        /// A zero handle means no blip was created; it is skipped and not tracked.
        /// </summary>
        private void CreateMapBlip(StandalonePostalPoint point)
        {
            int blip = NativeFunction.Natives.ADD_BLIP_FOR_COORD<int>(point.Position.X, point.Position.Y, point.Position.Z);
            if (blip == 0) return;

            NativeFunction.Natives.SET_BLIP_SPRITE(blip, 1);
            NativeFunction.Natives.SET_BLIP_COLOUR(blip, 0);
            NativeFunction.Natives.SET_BLIP_ALPHA(blip, 220);
            NativeFunction.Natives.SET_BLIP_SCALE(blip, _settings.PostalMapBlipScale);
            NativeFunction.Natives.SET_BLIP_DISPLAY(blip, 4);
            NativeFunction.Natives.SET_BLIP_AS_SHORT_RANGE(blip, false);
            NativeFunction.Natives.SET_BLIP_HIGH_DETAIL(blip, true);
            NativeFunction.Natives.SET_BLIP_HIDDEN_ON_LEGEND(blip, true);
            NativeFunction.Natives.SET_BLIP_PRIORITY(blip, 1);

            int numeric;
            // The number is shown only when the code parses; the blip name reads like "Postal
            // 012".
            if (int.TryParse(point.Code, out numeric)) NativeFunction.Natives.SHOW_NUMBER_ON_BLIP(blip, numeric);
            NativeFunction.Natives.BEGIN_TEXT_COMMAND_SET_BLIP_NAME("STRING");
            NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME("Postal " + point.Code);
            NativeFunction.Natives.END_TEXT_COMMAND_SET_BLIP_NAME(blip);
            _mapBlips.Add(blip);
        }

        /// <summary>
        /// Only handles that still exist are removed, but the list is emptied either way.
        /// </summary>
        private void RemoveMapBlips()
        {
            for (int i = _mapBlips.Count - 1; i >= 0; i--)
            {
                int blip = _mapBlips[i];
                if (NativeFunction.Natives.DOES_BLIP_EXIST<bool>(blip))
                {
                    NativeFunction.Natives.REMOVE_BLIP(ref blip);
                }
            }
            _mapBlips.Clear();
        }

        /// <summary>
        /// The nearest code and the two-code summary come from the same list inside one lock.
        /// </summary>
        private void UpdateCurrentPostal(Vector3 position)
        {
            lock (_sync)
            {
                StandalonePostalPoint nearest = FindNearestPointNoLock(position);
                _closestPostal = nearest == null ? string.Empty : nearest.Code;
                _nearbyPostalSummary = BuildNearbySummaryNoLock(position, 2);
            }
        }

        /// <summary>
        /// Errors while resolving the path or reading the timestamp are swallowed and the current
        /// data stays. A reload also runs when a different file now wins the path search; paths are
        /// compared without case.
        /// </summary>
        private void ReloadIfChanged()
        {
            string path = ResolveAuthoritativePath();
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                string full = Path.GetFullPath(path);
                DateTime write = File.GetLastWriteTimeUtc(path);
                string currentPath;
                DateTime currentWrite;
                lock (_sync)
                {
                    currentPath = _activePostalFile;
                    currentWrite = _activeWriteUtc;
                }
                if (!string.Equals(full, currentPath, StringComparison.OrdinalIgnoreCase) || write != currentWrite)
                    ReloadDatabase();
            }
            catch { }
        }

        /// <summary>
        /// The first existing candidate wins, in this order: the game folder's Plugins\RenvoLix,
        /// the configured file, the assembly folder, then its RenvoLix subfolder. A relative
        /// configured path is resolved against the process working directory. A path that throws in
        /// GetFullPath is skipped.
        /// </summary>
        private string ResolveAuthoritativePath()
        {
            string assemblyDirectory = Path.GetDirectoryName(typeof(StandalonePostalService).Assembly.Location) ?? string.Empty;
            string gameDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(gameDirectory, "Plugins\\RenvoLix\\Postals.json"),
                _settings.PostalDataFile,
                Path.Combine(assemblyDirectory, "Postals.json"),
                Path.Combine(assemblyDirectory, "RenvoLix\\Postals.json")
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(candidates[i])) continue;
                try
                {
                    string full = Path.GetFullPath(candidates[i]);
                    if (File.Exists(full)) return full;
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// A regex scan, not a full JSON parser. An object needs x, y and code; z is optional.
        /// Codes outside 1 to 946 are dropped here, while duplicates are kept for
        /// IsCompleteDatabase to reject.
        /// </summary>
        private static List<StandalonePostalPoint> ParsePostalJson(string json)
        {
            var result = new List<StandalonePostalPoint>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            MatchCollection objects = ObjectPattern.Matches(json);
            for (int i = 0; i < objects.Count; i++)
            {
                string body = objects[i].Groups["body"].Value;
                Match xMatch = XPattern.Match(body);
                Match yMatch = YPattern.Match(body);
                Match zMatch = ZPattern.Match(body);
                Match codeMatch = CodePattern.Match(body);
                if (!xMatch.Success || !yMatch.Success || !codeMatch.Success) continue;

                float x;
                float y;
                float z = 0.0f;
                if (!float.TryParse(xMatch.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                if (!float.TryParse(yMatch.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                // A failed parse leaves z at 0, since TryParse writes 0 on failure.
                if (zMatch.Success) float.TryParse(zMatch.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out z);

                string normalized = NormalizePostalCode(codeMatch.Groups["value"].Value);
                if (normalized.Length == 0) continue;
                result.Add(new StandalonePostalPoint(normalized, new Vector3(x, y, z)));
            }
            return result;
        }

        /// <summary>
        /// seen is indexed by code value from 1 to 946; slot 0 is unused. With exactly 946 entries
        /// and no duplicates every code is already present, and the final loop confirms it.
        /// </summary>
        private static bool IsCompleteDatabase(List<StandalonePostalPoint> points)
        {
            if (points == null || points.Count != 946) return false;
            var seen = new bool[947];
            for (int i = 0; i < points.Count; i++)
            {
                StandalonePostalPoint point = points[i];
                int value;
                if (point == null || !int.TryParse(point.Code, out value) || value < 1 || value > 946 || seen[value]) return false;
                seen[value] = true;
            }
            for (int i = 1; i <= 946; i++) if (!seen[i]) return false;
            return true;
        }

        /// <summary>
        /// Z is ignored. With strict less-than, a tie keeps the earlier point in the list. An empty
        /// list returns null.
        /// </summary>
        private StandalonePostalPoint FindNearestPointNoLock(Vector3 position)
        {
            StandalonePostalPoint nearest = null;
            float best = float.MaxValue;
            for (int i = 0; i < _points.Count; i++)
            {
                StandalonePostalPoint point = _points[i];
                float dx = position.X - point.Position.X;
                float dy = position.Y - point.Position.Y;
                float distance = dx * dx + dy * dy;
                if (distance < best)
                {
                    best = distance;
                    nearest = point;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Linear scan by exact text, so callers must pass normalized codes; "12" would not match
        /// "012".
        /// </summary>
        private StandalonePostalPoint FindByCodeNoLock(string code)
        {
            for (int i = 0; i < _points.Count; i++) if (string.Equals(_points[i].Code, code, StringComparison.OrdinalIgnoreCase)) return _points[i];
            return null;
        }

        /// <summary>
        /// The caller must hold _sync. Same ranking as GetNearestPostals, joined with " / ", for
        /// example "012 / 013"; an empty list gives an empty string.
        /// </summary>
        private string BuildNearbySummaryNoLock(Vector3 position, int maximum)
        {
            var distances = new List<Tuple<float, string>>();
            for (int i = 0; i < _points.Count; i++)
            {
                float dx = position.X - _points[i].Position.X;
                float dy = position.Y - _points[i].Position.Y;
                distances.Add(Tuple.Create(dx * dx + dy * dy, _points[i].Code));
            }
            distances.Sort((left, right) => left.Item1.CompareTo(right.Item1));

            string summary = string.Empty;
            int count = Math.Min(maximum, distances.Count);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) summary += " / ";
                summary += distances[i].Item2;
            }
            return summary;
        }

        /// <summary>
        /// Examples: " 7 " gives "007" and "0946" gives "946"; "947", "-1" and "abc" give an empty
        /// string. A sign is accepted by the parse but negative values fail the range check.
        /// </summary>
        public static string NormalizePostalCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            int value;
            if (!int.TryParse(code.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1 || value > 946) return string.Empty;
            return value.ToString("000", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Keeps one map blip on each fixed forecourt position and finds the nearest of those positions to
 * a point. Initialize creates the blips into a shared static list, and Shutdown deletes them and
 * empties that list. TryGetNearestStation reads only the position table, so it gives the same
 * answers whether or not the blips exist. Nothing here is locked, so every call shares the list
 * without any guard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rage;

namespace RenvoLix
{
    /// <summary>
    /// Marks GTA V's gas stations on the map and answers which one is nearest, for refueling.
    /// </summary>
    internal static class GasStationMapService
    {
        /// <summary>
        /// One position per station forecourt, at the pumps.
        /// </summary>
        private static readonly Vector3[] Stations = new Vector3[]
        {
            new Vector3(49.42f, 2778.79f, 58.04f), new Vector3(263.89f, 2606.46f, 44.98f),
            new Vector3(1039.96f, 2671.13f, 39.55f), new Vector3(1207.26f, 2660.18f, 37.90f),
            new Vector3(2539.69f, 2594.19f, 37.94f), new Vector3(2679.86f, 3263.95f, 55.24f),
            new Vector3(2005.06f, 3773.89f, 32.40f), new Vector3(1687.16f, 4929.39f, 42.08f),
            new Vector3(1701.31f, 6416.03f, 32.76f), new Vector3(179.86f, 6602.84f, 31.87f),
            new Vector3(-94.46f, 6419.59f, 31.49f), new Vector3(-2555.00f, 2334.40f, 33.08f),
            new Vector3(-1800.38f, 803.66f, 138.65f), new Vector3(-1437.62f, -276.75f, 46.21f),
            new Vector3(-2096.24f, -320.29f, 13.17f), new Vector3(-724.62f, -935.16f, 19.21f),
            new Vector3(-526.02f, -1211.00f, 18.18f), new Vector3(-70.21f, -1761.79f, 29.53f),
            new Vector3(265.65f, -1261.31f, 29.29f), new Vector3(819.65f, -1028.85f, 26.40f),
            new Vector3(1208.95f, -1402.57f, 35.22f), new Vector3(1181.38f, -330.85f, 69.32f),
            new Vector3(620.84f, 269.10f, 103.09f), new Vector3(2581.32f, 362.04f, 108.47f),
            new Vector3(176.63f, -1562.03f, 29.26f), new Vector3(-319.29f, -1471.72f, 30.55f),
            new Vector3(1784.32f, 3330.55f, 41.25f)
        };

        /// <summary>
        /// Holds only the blips created by Initialize, so Shutdown removes exactly these and leaves
        /// any other blips on the map alone.
        /// </summary>
        private static readonly List<Blip> Blips = new List<Blip>();

        /// <summary>
        /// Any blips from an earlier call are removed first, so each station has one blip.
        /// </summary>
        public static void Initialize()
        {
            Shutdown();
            foreach (Vector3 station in Stations)
            {
                Blip blip = new Blip(station);
                blip.Sprite = BlipSprite.JerryCan;
                blip.Color = Color.White;
                blip.Scale = 0.8f;
                blip.Name = "Gas Station";
                Blips.Add(blip);
            }
            // Logs the list count, which is 27 with the current table.
            Game.LogTrivial("[RenvoLix] Gas station map: " + Blips.Count.ToString() + " stations marked.");
        }

        public static void Shutdown()
        {
            foreach (Blip blip in Blips)
            {
                // A blip may already have been removed by other code, so only live ones are
                // deleted. The list is cleared either way, so a later Initialize starts empty.
                if (blip.Exists())
                    blip.Delete();
            }
            Blips.Clear();
        }

        /// <summary>
        /// The outputs always hold the nearest station and its distance; the result says whether
        /// it lies within maxDistance.
        /// </summary>
        public static bool TryGetNearestStation(Vector3 position, float maxDistance, out Vector3 stationPosition, out float distance)
        {
            stationPosition = default(Vector3);
            // Starting at float.MaxValue lets the first station always win its comparison. If
            // position has a NaN coordinate, every comparison fails and the outputs stay at
            // default(Vector3) and float.MaxValue.
            distance = float.MaxValue;
            foreach (Vector3 station in Stations)
            {
                float dx = position.X - station.X;
                float dy = position.Y - station.Y;
                float dz = position.Z - station.Z;
                // Straight-line distance including height: a point 3 units directly above the
                // first station gives exactly 3.
                float current = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Strict less-than keeps the earlier table entry when two stations are equally
                // far.
                if (current < distance)
                {
                    distance = current;
                    stationPosition = station;
                }
            }
            // Example: a nearest station 40 away with maxDistance 25 returns false, yet
            // stationPosition and distance still describe that 40-unit station.
            return distance <= maxDistance;
        }
    }
}

/*
 * Reads an INI-style file and turns each key=value line under an [AddOnVehicles] section into a
 * vehicle definition, returning the list sorted by display name. Only the value is used and keys
 * are ignored. Each value has the form "model|display", and the display name falls back to the
 * model name. A missing file gives an empty list, and duplicate entries are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenvoLix
{
    internal sealed class AddOnVehicleDefinition
    {
        public string ModelName { get; private set; }
        public string DisplayName { get; private set; }

        public AddOnVehicleDefinition(string modelName, string displayName)
        {
            ModelName = modelName;
            DisplayName = displayName;
        }
    }

    internal static class AddOnVehicleService
    {
        public static List<AddOnVehicleDefinition> Load(string iniPath)
        {
            List<AddOnVehicleDefinition> results = new List<AddOnVehicleDefinition>();

            if (!File.Exists(iniPath))
            {
                return results;
            }

            bool inSection = false;

            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Any header switches the state, so entries under other sections are skipped.
                    // Several [AddOnVehicles] sections all count, matched ignoring case.
                    inSection = line.Equals("[AddOnVehicles]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inSection)
                {
                    continue;
                }

                int equalsIndex = line.IndexOf('=');
                // Skips lines with no '=' or with nothing after it.
                if (equalsIndex < 0 || equalsIndex == line.Length - 1)
                {
                    continue;
                }

                string value = line.Substring(equalsIndex + 1).Trim();
                if (value.Length == 0)
                {
                    continue;
                }

                // Splitting into at most two parts lets display names contain '|': "car1|Fast|X"
                // gives model "car1" and display "Fast|X".
                string[] parts = value.Split(new[] { '|' }, 2);
                string modelName = parts[0].Trim();
                string displayName = parts.Length > 1 ? parts[1].Trim() : modelName;

                if (modelName.Length == 0)
                {
                    continue;
                }

                results.Add(new AddOnVehicleDefinition(modelName, displayName));
            }

            // The sort ignores case and is not stable, so entries with equal display names may
            // come out in any order.
            results.Sort(delegate (AddOnVehicleDefinition a, AddOnVehicleDefinition b)
            {
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });

            return results;
        }
    }
}

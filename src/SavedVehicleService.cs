/*
 * Adds a vehicle model to an INI list of numbered keys, using the game library's
 * InitializationFile for the reads and the single write. All 200 slots are read on every call
 * before anything is written, so the duplicate check also sees entries after the first gap.
 * Failures return false with a message, and exceptions are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal static class SavedVehicleService
    {
        /// <summary>
        /// Saves a model to [AddOnVehicles] as "model|name" in the first free slot of Vehicle1 to
        /// Vehicle200; false on empty model, duplicate, full list or error.
        /// </summary>
        public static bool SaveVehicle(string iniPath, string modelName, string displayName, out string message)
        {
            message = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(modelName))
                {
                    message = "Vehicle model name is empty.";
                    return false;
                }

                // The trimmed model is stored and compared, and a blank display name falls back to
                // it, so "  car1 " with no name is saved as "car1|car1".
                string model = modelName.Trim();
                string name = string.IsNullOrWhiteSpace(displayName)
                    ? model
                    : displayName.Trim();

                InitializationFile settingsFile = new InitializationFile(iniPath);
                settingsFile.Create();

                List<string> usedModels = new List<string>();
                int firstFreeSlot = 0;

                // The loop does not stop at the first gap: with slots 1 and 2 used, slot 3 empty
                // and slot 4 holding the same model, the call fails as a duplicate instead of
                // filling slot 3.
                for (int slot = 1; slot <= 200; slot++)
                {
                    string key = "Vehicle" + slot.ToString();
                    string value = settingsFile.ReadString("AddOnVehicles", key, string.Empty);

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        // Only the first empty slot is kept; firstFreeSlot stays 0 when all 200 are
                        // used.
                        if (firstFreeSlot == 0)
                            firstFreeSlot = slot;
                        continue;
                    }

                    // Only the text before the first '|' is compared; a value with no '|' counts
                    // as a bare model.
                    string savedModel = value.Split('|')[0].Trim();
                    usedModels.Add(savedModel);

                    // Case is ignored, so CAR1 and car1 count as the same model.
                    if (string.Equals(savedModel, model, StringComparison.OrdinalIgnoreCase))
                    {
                        message = "That vehicle is already saved.";
                        return false;
                    }
                }

                if (firstFreeSlot == 0)
                {
                    message = "The vehicle list is full.";
                    return false;
                }

                string saveKey = "Vehicle" + firstFreeSlot.ToString();
                settingsFile.Write("AddOnVehicles", saveKey, model + "|" + name);

                message = name + " saved to the vehicle list.";
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[RenvoLix] Save vehicle error: " + ex);
                message = "Failed to save vehicle: " + ex.Message;
                return false;
            }
        }
    }
}

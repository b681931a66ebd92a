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
        /// Appends a model to [AddOnVehicles] as "model|name" in slots Vehicle1 to Vehicle200;
        /// false on empty model, duplicate or error.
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

                string model = modelName.Trim();
                // A blank display name falls back to the trimmed model name.
                string name = string.IsNullOrWhiteSpace(displayName)
                    ? model
                    : displayName.Trim();

                InitializationFile settingsFile = new InitializationFile(iniPath);
                settingsFile.Create();

                List<string> usedModels = new List<string>();
                int firstFreeSlot = 0;

                for (int slot = 1; slot <= 200; slot++)
                {
                    string key = "Vehicle" + slot.ToString();
                    string value = settingsFile.ReadString("AddOnVehicles", key, string.Empty);

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        // firstFreeSlot is 0 until a later assignment, so a gap is remembered only
                        // if no used slot came before it.
                        if (firstFreeSlot == 0)
                            firstFreeSlot = slot;
                        continue;
                    }

                    // Duplicate check compares only the part before the first "|", ignoring case.
                    string savedModel = value.Split('|')[0].Trim();
                    usedModels.Add(savedModel);

                    if (string.Equals(savedModel, model, StringComparison.OrdinalIgnoreCase))
                    {
                        message = "That vehicle is already saved.";
                        return false;
                    }

                    // After a used slot the candidate becomes the next one, e.g. slots 1 and 2
                    // used gives Vehicle3; with all 200 used it writes Vehicle201.
                    firstFreeSlot = slot + 1;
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

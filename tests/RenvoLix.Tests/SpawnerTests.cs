/*
 * Exercises vehicle spawning from the menu and the two ini-backed vehicle lists. The menu tests
 * set StandIn.VehicleModels and StandIn.KeyboardAnswer to decide which typed models exist and what
 * the on-screen keyboard returns. AddOnVehicleService.Load and SavedVehicleService.SaveVehicle are
 * also called directly on scratch ini files. A typed model spawns only when the game knows it, and
 * the last accepted one is kept for reuse.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class SpawnerTests
    {
        [Fact]
        public void BaseGameRowSpawnsTheModelAndSeatsThePlayer()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(1, 0, 3, 8);
                Assert.Equal("buffalo", StandIn.Player.Character.CurrentVehicle.Model);
                Assert.Contains(Ui.Said("Buffalo spawned."), game.Log);
            }
        }

        [Fact]
        public void TypedModelSpawnsOnlyAGameModelAndIsKeptAsLastTyped()
        {
            using (GameSession game = new GameSession())
            {
                StandIn.VehicleModels.Add("myaddon");
                game.Load();
                // The reuse row has nothing to spawn until a model has been typed.
                game.Select(1, 0, 1);
                Assert.Contains(Ui.Said("No vehicle model has been entered yet."), game.Log);
                StandIn.KeyboardCancel = true;
                Ui.Go(game, -1);
                Assert.Contains(Ui.Said("Vehicle entry canceled."), game.Log);
                StandIn.KeyboardAnswer = "nosuchcar";
                game.Press(Keys.Enter);
                Assert.Contains(Ui.Said("\"nosuchcar\" is not a vehicle model in the game files."), game.Log);
                Assert.Empty(StandIn.Vehicles);
                // Spaces around the typed model are trimmed before the check, and the accepted
                // name also appears in the menu.
                StandIn.KeyboardAnswer = " myaddon ";
                game.Press(Keys.Enter);
                Assert.Equal("myaddon", StandIn.Player.Character.CurrentVehicle.Model);
                Assert.True(Ui.Shows("myaddon"));
                // Row 1 spawns the kept model again, so a second myaddon appears beside the first.
                Ui.Go(game, 1);
                Assert.Equal(2, StandIn.Vehicles.Count(v => v.Model == "myaddon"));
            }
        }

        [Fact]
        public void SavedTypedModelIsListedSpawnedAndReloaded()
        {
            using (GameSession game = new GameSession())
            {
                StandIn.VehicleModels.Add("myaddon");
                game.Load();
                StandIn.KeyboardAnswer = "myaddon";
                game.Select(1, 0, 0);
                StandIn.KeyboardAnswer = "My Addon";
                // Row 2 saves the typed model into the plugin ini, under the name taken from the
                // keyboard.
                Ui.Go(game, 2);
                string ini = Path.Combine(game.Folder, "Plugins", "RenvoLix.ini");
                Assert.Matches(@"\[AddOnVehicles\]\s+Vehicle\d+=myaddon\|My Addon", File.ReadAllText(ini));
                StandIn.KeyboardAnswer = "Again";
                game.Press(Keys.Enter);
                Assert.Contains(Ui.Said("That vehicle is already saved."), game.Log);
                File.AppendAllText(ini, "Vehicle8=banshee|Zed Car\n");
                // Row 4 opens the saved list, which also picks up the line appended by hand.
                Ui.Go(game, 2);
                Assert.True(Ui.Shows("My Addon") && Ui.Shows("Zed Car"));
                Ui.Go(game, 1);
                Assert.Equal(2, StandIn.Vehicles.Count);
                Assert.Contains(Ui.Said("My Addon spawned."), game.Log);
                // A line appended while the list is open stays hidden until row 0 is selected, and
                // then it appears.
                File.AppendAllText(ini, "Vehicle9=adder|Adder X\n");
                Assert.False(Ui.Shows("Adder X"));
                Ui.Go(game, -1);
                Assert.True(Ui.Shows("Adder X"));
            }
        }

        [Fact]
        public void AddOnListKeepsItsSectionSkipsCommentsAndEmptyModelsAndSortsByName()
        {
            using (GameSession game = new GameSession())
            {
                string ini = game.PathOf("addons.ini");
                Assert.Empty(AddOnVehicleService.Load(ini));
                // Only lines under [addonvehicles] count, in any case, up to the next section
                // header. Lines starting with ; or #, entries with no model and lines without =
                // are dropped.
                File.WriteAllText(ini, "[Other]\nVehicle1=other\n[addonvehicles]\n; Vehicle1=semi\n# Vehicle1=hash\nVehicle1=zeta|Zeta Car\n" +
                    "Vehicle2= alpha \nVehicle3=|No Model\nVehicle4=\nVehicle5=beta|Beta|Extra\nloose line\n[Next]\nVehicle6=gamma\n");
                string[] got = AddOnVehicleService.Load(ini).Select(v => v.ModelName + "/" + v.DisplayName).ToArray();
                // A model with no display name uses the model name for both. Only the first |
                // splits, so Beta|Extra stays whole, and results come back in alphabetical order.
                Assert.Equal(new[] { "alpha/alpha", "beta/Beta|Extra", "zeta/Zeta Car" }, got);
            }
        }

        [Fact]
        public void SaveVehicleTakesTheNextSlotAndRefusesDuplicatesAndEmptyModels()
        {
            using (GameSession game = new GameSession())
            {
                string ini = game.PathOf("saved.ini");
                string message;
                // Both parts are trimmed, and a blank display name becomes the model name.
                Assert.True(SavedVehicleService.SaveVehicle(ini, " first ", " ", out message));
                Assert.Equal("first saved to the vehicle list.", message);
                Assert.True(SavedVehicleService.SaveVehicle(ini, "second", "Second", out message));
                // Duplicates are matched in any case, so FIRST counts as first.
                Assert.False(SavedVehicleService.SaveVehicle(ini, "FIRST", "Again", out message));
                Assert.Equal("That vehicle is already saved.", message);
                Assert.False(SavedVehicleService.SaveVehicle(ini, "  ", "Name", out message));
                Assert.Equal("Vehicle model name is empty.", message);
                // Each save takes the next VehicleN slot under a single [AddOnVehicles] header;
                // refused saves write nothing.
                Assert.Equal(new[] { "[AddOnVehicles]", "Vehicle1=first|first", "Vehicle2=second|Second" }, File.ReadAllLines(ini));
            }
        }
    }
}

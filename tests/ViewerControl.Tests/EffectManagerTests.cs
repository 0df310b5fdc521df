/*
 * Runs the real MainWindow through MainWindowHarness, opens the Effects page and edits its grid
 * the way a user would. The tests then read the saved settings back from
 * data/signed-out-effects.json. The collection runs these tests one at a time, because they write
 * beside the test assembly. They cover price and cooldown validation, and exporting and importing
 * a profile through the answered file dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Desktop;
using Xunit;
using static ViewerControl.Tests.MainWindowHarness;

namespace ViewerControl.Tests
{
    /// <summary>
    /// The effect manager (Effects page) with the game's stand-in selected and the app signed
    /// out, so effect settings live in data/signed-out-effects.json.
    /// </summary>
    [Collection("web-viewer.json")]
    public class EffectManagerTests
    {
        /// <summary>
        /// OnWindow deletes the data folder before each window, so each test starts with no saved
        /// settings.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "signed-out-effects.json");

        private static EffectPreferences Saved(string effectId)
        {
            // The file is read fresh on each call, so the assertions see what was written to disk.
            // Entries are keyed by game id, a slash, then effect id.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, EffectPreferences>>(File.ReadAllText(SettingsFile))["twilight_princess_dusklight/" + effectId];
        }

        private static DataGridView OpenManager(MainWindow window)
        {
            SelectGame(window);
            Call(window, "ShowPage", "effects");
            // The grid is read from the window's private field by name.
            return (DataGridView)Field(window, "managerGrid");
        }

        private static DataGridViewRow Row(DataGridView grid, string effectId)
        {
            // Each row's Tag holds its EffectDefinition; First throws if the effect is not listed.
            return grid.Rows.Cast<DataGridViewRow>().First(r => ((EffectDefinition)r.Tag).EffectId == effectId);
        }

        /// <summary>Edits a cell as a double-click or F2 does and commits it; false when the grid refuses it.</summary>
        private static bool Edit(DataGridView grid, DataGridViewCell cell, string text)
        {
            grid.CurrentCell = cell;
            // BeginEdit(true) selects the cell's text, so setting Text replaces it.
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            if (grid.EndEdit()) return true;
            // On a refusal, the edit is cancelled and then ended so the cell shows its old value
            // again. This also lets the next edit start cleanly.
            grid.CancelEdit();
            grid.EndEdit();
            return false;
        }

        [Fact]
        public void PriceAndCooldownEditsAreSavedAndBadValuesRefused()
        {
            OnWindow(window =>
            {
                DataGridView grid = OpenManager(window);
                Label message = (Label)Field(window, "managerMessage");
                DataGridViewRow keese = Row(grid, "tp_spawn_keese");

                Assert.True(Edit(grid, keese.Cells["price"], "25"));
                // The cooldown is entered in seconds and saved in milliseconds: 2.5 becomes 2500.
                Assert.True(Edit(grid, keese.Cells["cooldown"], "2.5"));
                Assert.Equal(25, Saved("tp_spawn_keese").Price);
                Assert.Equal(2500, Saved("tp_spawn_keese").CooldownMs);
                Assert.Equal("Saved Spawn Keese · viewer catalog updates automatically.", message.Text);

                // Prices must be whole numbers: 0 and 2.5 are both refused.
                Assert.False(Edit(grid, keese.Cells["price"], "0"));
                Assert.Equal("Price must be a whole number from 1 to 1,000,000.", message.Text);
                Assert.False(Edit(grid, keese.Cells["price"], "2.5"));
                // 86400.5 is just over the 86,400-second limit.
                Assert.False(Edit(grid, keese.Cells["cooldown"], "86400.5"));
                Assert.StartsWith("Cooldown must be 0–86,400 seconds", message.Text);
                Assert.False(Edit(grid, keese.Cells["cooldown"], "soon"));
                Assert.Equal("Enter a number.", message.Text);
                // None of the refused edits reached the file or the cell.
                Assert.Equal(25, Saved("tp_spawn_keese").Price);
                Assert.Equal(2500, Saved("tp_spawn_keese").CooldownMs);
                Assert.Equal("25", Convert.ToString(keese.Cells["price"].Value));
            });
        }
        [Fact]
        public void AnEffectProfileIsExportedAndImportedBack()
        {
            // A unique temp path, deleted in finally even if the window fails.
            string profile = Path.Combine(Path.GetTempPath(), "vc-profile-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                OnWindow(window =>
                {
                    DataGridView grid = OpenManager(window);
                    Label message = (Label)Field(window, "managerMessage");
                    Panel page = (Panel)Field(window, "managerPage");
                    Assert.True(Edit(grid, Row(grid, "tp_spawn_keese").Cells["price"], "40"));
                    Assert.True(Edit(grid, Row(grid, "tp_iron_boots").Cells["cooldown"], "30"));

                    // The next file dialog returns OK with this path and never opens.
                    FileDialogs.Choose(profile);
                    Titled<Button>(page, "Export").PerformClick();
                    Assert.Equal("Exported 3 effect settings to " + Path.GetFileName(profile) + ".", message.Text);
                    var exported = new JavaScriptSerializer().Deserialize<EffectProfile>(File.ReadAllText(profile));
                    Assert.Equal("twilight_princess_dusklight", exported.GameId);
                    Assert.Equal(40, exported.Effects["tp_spawn_keese"].Price);

                    // Changed since, then the profile brings the exported settings back after review.
                    Assert.True(Edit(grid, Row(grid, "tp_spawn_keese").Cells["price"], "5"));
                    // Zero is accepted, as the bottom of the 0 to 86,400 second range.
                    Assert.True(Edit(grid, Row(grid, "tp_iron_boots").Cells["cooldown"], "0"));
                    string review = null;
                    FileDialogs.Choose(profile);
                    // Import opens exactly one modal review dialog. Its title is recorded and its
                    // Apply button is pressed.
                    Answering(Titled<Button>(page, "Import").PerformClick, next => { review = next.Text; Find<Button>(next, b => b.AccessibleName == "Apply effect profile").PerformClick(); });
                    Assert.Equal("Import effect profile", review);
                    Assert.Equal(40, Saved("tp_spawn_keese").Price);
                    // The exported 30 seconds comes back as 30000 ms.
                    Assert.Equal(30000, Saved("tp_iron_boots").CooldownMs);
                    Assert.Equal("40", Convert.ToString(Row(grid, "tp_spawn_keese").Cells["price"].Value));
                    Assert.StartsWith("Saved 3 effect settings.", message.Text);

                    // A profile for another game is refused and nothing changes.
                    File.WriteAllText(profile, File.ReadAllText(profile).Replace("twilight_princess_dusklight", "another_game"));
                    FileDialogs.Choose(profile);
                    // A plain click: the harness answers no dialog here, and the refusal shows as
                    // a message instead.
                    Titled<Button>(page, "Import").PerformClick();
                    Assert.Equal("The profile must be for this game and use Viewer Link profile format 1.", message.Text);
                    Assert.Equal(40, Saved("tp_spawn_keese").Price);
                });
            }
            finally { File.Delete(profile); }
        }
    }
}

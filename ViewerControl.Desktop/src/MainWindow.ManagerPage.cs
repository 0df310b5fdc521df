/*
 * Builds, or brings back, the full-page effect manager, where per-game effect settings are listed
 * in a filterable grid and changed one at a time or in bulk. OpenEffectManagerTab reuses an
 * existing page or a parked one when it can; otherwise it stacks a game header, a filter card, a
 * toolbar row and a grid card, and wraps them in two tabs. Grid events read and save each effect's
 * preferences through webViewer.Settings, keyed by selectedGameId. Edit state is shared through
 * managerSelection (chosen effect ids), managerEditing, managerEditTargets and
 * managerOriginalValue. The filter reset, toolbar buttons, tab switches and Test clicks all call
 * managerGrid.EndEdit first and stop when it fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop {
    internal sealed partial class MainWindow {
        /// <summary>
        /// tabIndex is a page index in managerTabs: 0 is the EFFECTS page and 1 is the TIKTOK page,
        /// in the order they are added below.
        /// </summary>
        private void OpenEffectManagerTab(int tabIndex) {
            if (managerPage != null) {
                // EndEdit returns false when the open edit can't be committed, so the method
                // returns and the page stays where it is with the rejected value still shown.
                if (managerGrid != null && !managerGrid.EndEdit()) { return; }
                PrepareManagerTab(tabIndex);
                managerTabs.SelectedIndex = tabIndex;
                managerPage.BringToFront();
                SyncNav();
                return;
            }
            // When ReopenParkedManager returns true nothing is built. Otherwise any ids left in
            // managerSelection are dropped before the new grid exists.
            if (ReopenParkedManager(tabIndex)) { return; }
            managerSelection.Clear();
            // The panel stays hidden until the whole page is built and the tab is prepared at the
            // end of the method.
            managerPage = new Panel { Visible=false, Dock=DockStyle.Fill, BackColor=RalmevelUi.Ink, ForeColor=RalmevelUi.Body, Padding=new Padding(24), AccessibleName="Effect manager" };
            var stack = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4, BackColor=RalmevelUi.Ink, Margin=Padding.Empty, Padding=Padding.Empty };
            // Fixed heights are 76 px for the header, 84 px for the filter card and 58 px for the
            // toolbar. The grid card takes all remaining height.
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The Effects header shows the connected game; clicking the cover
            // opens the game picker.
            var header = new PageHeader("Effects", gameHeader.Text) { Dock = DockStyle.Fill };
            // Without a connector the header keeps only the text copied from gameHeader.
            if (core.Connector != null) header.SetGame(core.Connector.Descriptor.GameId, core.Connector.Descriptor.DisplayName);
            header.CoverClicked += delegate { OpenGamePicker("effects"); };
            managerGameHeader = header;
            // The field is cleared only if it still points at this header, so disposing an old
            // header can't null out a newer one.
            header.Disposed += delegate { if (ReferenceEquals(managerGameHeader, header)) managerGameHeader = null; };
            stack.Controls.Add(header, 0, 0);

            var filters = new RoundCard { Dock=DockStyle.Fill, Margin=new Padding(0,0,0,14) };
            managerSearch=new TextBox { AccessibleName="Search effect manager" };
            var searchField=new RalmevelField(managerSearch,"search",null,false);
            RalmevelUi.Cue(managerSearch,"Search effects");
            managerCategory=new FlatCombo { Width=165, DropDownStyle=ComboBoxStyle.DropDownList, AccessibleName="Effect category filter" };
            managerCategory.Items.Add("All categories");
            // Null categories map to "", so they collapse into one entry, and "" sorts ahead of
            // the named categories, just after "All categories".
            foreach(var category in allEffects.Select(x=>x.Category ?? "").Distinct().OrderBy(x=>x)) managerCategory.Items.Add(category);
            managerCategory.SelectedIndex=0;
            managerAvailability=new FlatCombo { Width=140, DropDownStyle=ComboBoxStyle.DropDownList, AccessibleName="Effect availability filter" };
            managerAvailability.Items.AddRange(new object[] { "All effects", "Enabled", "Disabled", "Timed", "Instant" });
            managerAvailability.SelectedIndex=0;
            managerSort=new FlatCombo { Width=165, DropDownStyle=ComboBoxStyle.DropDownList, AccessibleName="Sort effects" };
            managerSort.Items.AddRange(new object[] { "Name A–Z", "Name Z–A", "Price: low to high", "Price: high to low" });
            managerSort.SelectedIndex=0;
            foreach (var filter in new[] { managerCategory, managerAvailability, managerSort }) PageKit.Combo(filter);
            // The sort order is left as it is. Each reset raises its own change event, and each of
            // those re-runs FilterManagerRows once the handlers below are attached.
            var clear=PageKit.Button("Clear filters",RalmevelButton.Kind.Ghost,null); clear.AccessibleName="Clear filters"; clear.Click+=delegate { if(!managerGrid.EndEdit())return; managerSearch.Clear(); managerCategory.SelectedIndex=managerAvailability.SelectedIndex=0; };
            managerCount=new Label { AutoSize=false, AutoEllipsis=true, TextAlign=ContentAlignment.MiddleRight, AccessibleName="Effect manager count", BackColor=RalmevelUi.Card, ForeColor=RalmevelUi.Muted, Font=RalmevelUi.FontOf(RalmevelFace.BodyBold,13F), UseMnemonic=false };
            Theme.Lock(managerCount);
            filters.Controls.AddRange(new System.Windows.Forms.Control[] { searchField, managerCategory, managerAvailability, managerSort, clear, managerCount });
            // Measured from the card's live width and each element's real height, so
            // nothing depends on a fixed card size or the platform's combobox metrics.
            filters.Arrange += delegate
            {
                int h = filters.Height, right = 16;
                // The search field gets what remains after the three combo widths, the Clear
                // button, gaps and room for the count, clamped to 150–260 px. For example, width
                // 1200 with a 110-wide button gives 398, so 260; width 900 gives 98, so 150.
                int fieldWidth = Math.Max(150, Math.Min(260, filters.Width - 32 - 165 - 140 - 165 - clear.Width - 40 - 150));
                searchField.SetBounds(right, (h - 40) / 2, fieldWidth, 40); right += fieldWidth + 10;
                foreach (var c in new Control[] { managerCategory, managerAvailability, managerSort }) { c.SetBounds(right, (h - c.Height) / 2, c.Width, c.Height); right += c.Width + 10; }
                clear.SetBounds(right, (h - clear.Height) / 2, clear.Width, clear.Height); right += clear.Width + 12;
                // The count label fills whatever is left, up to a 16 px right margin, and is never
                // narrower than 10 px.
                managerCount.SetBounds(right, 0, Math.Max(10, filters.Width - 16 - right), h);
            };
            stack.Controls.Add(filters,0,1);
            var tools=new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, BackColor=RalmevelUi.Ink, Margin=Padding.Empty, Padding=Padding.Empty };
            Theme.Lock(tools);
            // Export/import move a whole effect profile (prices, timers, cooldowns and
            // on/off settings).
            Func<string,string,Action,Button> tool = (name, hint, action) =>
            {
                // Every toolbar action runs only after EndEdit has committed any open cell edit.
                var button=PageKit.Button(name,RalmevelButton.Kind.Ghost,null); button.Surface=RalmevelUi.Ink; button.Margin=new Padding(0,2,8,0); button.Click+=delegate { if(managerGrid.EndEdit()) action(); };
                hints.SetToolTip(button,hint); tools.Controls.Add(button); return button;
            };
            tool("Export","Save this game's prices, timers, cooldowns and on/off settings to a file.",ExportEffectProfile);
            tool("Import","Load prices and settings from a saved profile.",ImportEffectProfile);
            // Selection, on/off and price changes for many effects at once; each change is
            // reviewed before it is saved.
            tool("Select shown","Select every effect the filters show.",()=>SelectManagerRows(true));
            tool("Clear selection","Deselect every effect, including hidden ones.",()=>SelectManagerRows(false));
            tool("Enable shown","Turn on every effect the filters show.",()=>SetShownEnabled(true));
            tool("Disable shown","Turn off every effect the filters show.",()=>SetShownEnabled(false));
            tool("Price shown","Change the price of every effect the filters show.",OpenBulkPrices);
            tool("Price selected","Change the price of the selected effects, including hidden ones.",OpenSelectedPrices);
            stack.Controls.Add(tools,0,2);
            // Dock is None because tableCard.Arrange positions the grid by hand.
            managerGrid=new EffectManagerGrid { Dock=DockStyle.None, AllowUserToAddRows=false, AllowUserToDeleteRows=false, AllowUserToResizeRows=false, RowHeadersVisible=false, AutoGenerateColumns=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, MultiSelect=true, EditMode=DataGridViewEditMode.EditOnKeystrokeOrF2, AccessibleName="Effect prices and durations", AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill };
            PageKit.Grid(managerGrid);
            RalmevelUi.DarkScrollbars(managerGrid);
            managerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name="effect", HeaderText="EFFECT", ReadOnly=true, FillWeight=58 });
            managerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name="price", HeaderText="SPARKS / UNIT*", FillWeight=18 });
            managerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name="duration", HeaderText="TIMER (S)", FillWeight=16 });
            managerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name="amount", HeaderText="AMOUNT", FillWeight=15 });
            managerGrid.Columns.Add(new DataGridViewButtonColumn { Name="test", HeaderText="", FlatStyle=FlatStyle.Flat, Text="Test", UseColumnTextForButtonValue=true, FillWeight=12 });
            // The code below uses column indexes 4 (test) and 5 (enabled) as literals. Those
            // follow the Add order, not DisplayIndex, so inserting a column earlier in this list
            // would break them.
            managerGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name="enabled", HeaderText="ON", FillWeight=8, ReadOnly=true });
            managerGrid.Columns["enabled"].DisplayIndex=0;
            managerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name="cooldown", HeaderText="COOLDOWN (S)", FillWeight=16 });
            // The Test button is moved to display position 6 while keeping its column index of 4.
            managerGrid.Columns["test"].DisplayIndex=6;
            managerMessage=new Label { AutoSize=false, AutoEllipsis=true, BackColor=RalmevelUi.Card, ForeColor=RalmevelUi.Muted, Font=RalmevelUi.FontOf(RalmevelFace.BodyBold,12.5F), UseMnemonic=false, TextAlign=ContentAlignment.MiddleLeft, Text="Ctrl-click adds or removes effects, Shift-click selects a range. Double-click a price or timer (or press F2) to edit the selection. Effects without editable timers are skipped." };
            Theme.Lock(managerMessage);
            managerMessageDefault=managerMessage.Text;
            managerGrid.Columns.Add(new DataGridViewImageColumn { Name="art", HeaderText="", ReadOnly=true, Width=52, AutoSizeMode=DataGridViewAutoSizeColumnMode.None, ImageLayout=DataGridViewImageCellLayout.Zoom, DisplayIndex=0 });
            managerGrid.Columns["art"].DefaultCellStyle.Padding=new Padding(8,6,6,6);
            // Each row shows the effect's art.
            var artGrid=managerGrid;
            artGrid.CellFormatting+=(s,e)=>
            {
                // Header cells (row -1), other columns and rows without an EffectDefinition tag
                // keep their normal value.
                if (e.RowIndex < 0 || e.ColumnIndex != artGrid.Columns["art"].Index) return;
                var framed = artGrid.Rows[e.RowIndex].Tag as EffectDefinition;
                if (framed == null) return;
                // The art is requested at 36 px and zoomed into the 52 px column inside its
                // padding.
                e.Value = EffectArt.Get(framed.DisplayName, framed.EffectId, framed.Category, 36);
                e.FormattingApplied = true;
            };
            // The Test and ON cells draw as the app's own button and switch.
            managerGrid.CellPainting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var column = managerGrid.Columns[e.ColumnIndex].Name;
                if (column != "test" && column != "enabled") return;
                // The background is painted with the selection colour when the row is selected.
                // Handled then stops the stock button and checkbox from drawing over the custom
                // one. The Test button looks enabled only while sendEffect is enabled, which is
                // the same check made before sending.
                e.PaintBackground(e.CellBounds, (e.State & DataGridViewElementStates.Selected) != 0);
                if (column == "test") PageKit.PaintButtonCell(e.Graphics, e.CellBounds, "Test", sendEffect.Enabled);
                else PageKit.PaintSwitch(e.Graphics, e.CellBounds, Convert.ToBoolean(e.Value));
                e.Handled = true;
            };
            var tableCard = new RoundCard { Dock = DockStyle.Fill, Margin = Padding.Empty };
            tableCard.Controls.AddRange(new Control[] { managerGrid, managerMessage });
            tableCard.Arrange += delegate
            {
                int width = tableCard.Width, height = tableCard.Height;
                // The bottom 52 px are left for the message label, which sits 48 px from the
                // bottom edge and is 40 px tall. Both controls are kept at least 20 px wide.
                managerGrid.SetBounds(12, 10, Math.Max(20, width - 24), Math.Max(20, height - 10 - 52));
                managerMessage.SetBounds(20, height - 48, Math.Max(20, width - 40), 40);
            };
            stack.Controls.Add(tableCard,0,3);
            managerTabs=new TabControl { Dock=DockStyle.Fill, AccessibleName="Effect manager tabs", Padding=new Point(24,8) };
            var effectPage=new TabPage("EFFECTS") { BackColor=RalmevelUi.Ink, UseVisualStyleBackColor=false };
            var twitchPage=new TabPage("TIKTOK") { BackColor=RalmevelUi.Ink, UseVisualStyleBackColor=false };
            Theme.Lock(effectPage); Theme.Lock(twitchPage);
            effectPage.Controls.Add(stack);
            managerTabs.TabPages.AddRange(new[] { effectPage, twitchPage });
            var tabBar=Theme.ClipTabs(managerTabs); tabBar.BackColor=RalmevelUi.Ink; Theme.Lock(tabBar);
            managerPage.Controls.Add(tabBar);
            // A failed commit cancels the switch, so the tab stays put. PrepareManagerTab runs
            // before the new page is shown.
            managerTabs.Selecting+=(s,e)=>{ if(managerGrid!=null && !managerGrid.EndEdit()){ e.Cancel=true; return; } PrepareManagerTab(e.TabPageIndex); };
            managerTabs.SelectedIndexChanged+=(s,e)=>SyncNav();
            Controls.Add(managerPage);
            // Open at the dot-grid page's bounds instead of relying on layout
            // events that may not have run.
            var anchor=Controls.OfType<DotGridLayout>().FirstOrDefault();
            if (anchor != null) managerPage.Bounds = anchor.Bounds;
            LoadManagerRows();
            // Snapshot the settings and the revision the manager starts from.
            managerEntrySettings=webViewer.Settings;
            managerEntryRevision=webViewer.Settings.Revision;
            SyncNav();
            managerSearch.TextChanged+=delegate { FilterManagerRows(); };
            managerCategory.SelectedIndexChanged+=delegate { FilterManagerRows(); };
            managerAvailability.SelectedIndexChanged+=delegate { FilterManagerRows(); };
            managerSort.SelectedIndexChanged+=delegate { FilterManagerRows(); };
            managerGrid.CellValidating+=ValidateManagerEdit;
            // Clicks outside the grid may bypass validation; this commits whatever
            // edit stayed open.
            managerGrid.ValidatePendingEdit=()=>managerGrid.CurrentCell==null
                || SaveManagerEdit(managerGrid.CurrentCell.RowIndex,managerGrid.CurrentCell.ColumnIndex,
                    managerGrid.EditingControl==null ? managerGrid.CurrentCell.FormattedValue : managerGrid.EditingControl.Text);
            managerGrid.CurrentCellDirtyStateChanged+=delegate
            {
                // A checkbox edit is committed at once, so CellValueChanged fires on the toggle
                // itself rather than only when the cell loses focus.
                if (managerGrid.IsCurrentCellDirty && managerGrid.CurrentCell.OwningColumn.Name=="enabled") managerGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            managerGrid.SelectionChanged+=delegate
            {
                // The selection is not touched while rows are loading or while the grid keeps its
                // selection. Otherwise managerSelection is replaced, not merged, with the ids of
                // the rows now selected.
                if (managerLoading || managerGrid.PreservingSelection) return;
                managerSelection.Clear();
                foreach (DataGridViewRow selected in managerGrid.SelectedRows)
                    if (selected.Tag is EffectDefinition) managerSelection.Add(((EffectDefinition)selected.Tag).EffectId);
                UpdateManagerCount();
            };
            managerGrid.CellBeginEdit+=(s,e)=>
            {
                managerEditing=true; managerAppliedValue=null;
                managerOriginalValue=Convert.ToString(managerGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].FormattedValue);
                var column=managerGrid.Columns[e.ColumnIndex].Name;
                // Price and timer edits apply to the selection plus the edited row, with
                // duplicates removed. For example, selection {a,b} with row c being edited gives
                // {a,b,c}, and editing b gives {a,b}. Other columns get null.
                managerEditTargets=(column=="price"||column=="duration") ? managerSelection.Concat(new[]{((EffectDefinition)managerGrid.Rows[e.RowIndex].Tag).EffectId}).Distinct().ToArray() : null;
            };
            // The edit opens only on a plain double-click, so Ctrl and Shift clicks keep
            // selecting. Read-only cells are skipped.
            managerGrid.CellDoubleClick+=(s,e)=>{ if(e.RowIndex>=0&&e.ColumnIndex>=0&&ModifierKeys==Keys.None&&!managerGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly) managerGrid.BeginEdit(true); };
            // The enabled column is read-only to the user, so a plain click flips its value in
            // code. That change raises CellValueChanged, which saves it. The toggle is skipped
            // while a cell is being edited.
            managerGrid.CellContentClick+=(s,e)=>{ if(e.RowIndex>=0&&e.ColumnIndex==5&&ModifierKeys==Keys.None&&!managerGrid.IsCurrentCellInEditMode){ var c=managerGrid.Rows[e.RowIndex].Cells[5]; c.Value=!Convert.ToBoolean(c.Value);} };
            // F2 goes to EditSelectedValue, and the key is suppressed so the grid doesn't start
            // its own single-cell edit as well.
            managerGrid.KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.F2&&!managerGrid.IsCurrentCellInEditMode){ managerGrid.EditSelectedValue(); e.Handled=e.SuppressKeyPress=true;} };
            managerGrid.CellValueChanged+=(s,e)=>
            {
                // managerLoading screens out writes made in code, including the rollback in the
                // catch below.
                if (managerLoading || e.RowIndex < 0 || e.ColumnIndex != 5) return;
                var effect=(EffectDefinition)managerGrid.Rows[e.RowIndex].Tag;
                // This is a read-modify-save of one effect's preferences for the selected game.
                // Only Enabled changes.
                var preferences=webViewer.Settings.Read(selectedGameId,effect);
                try
                {
                    preferences.Enabled=Convert.ToBoolean(managerGrid.Rows[e.RowIndex].Cells["enabled"].Value);
                    webViewer.Settings.Save(selectedGameId,effect,preferences);
                    managerMessage.Text=(preferences.Enabled ? "Enabled " : "Disabled ")+effect.DisplayName+" for future viewer requests. Existing queued requests keep their admitted settings.";
                    effectSelector.Invalidate();
                    // Refiltering is deferred until this event has returned. With an Enabled or
                    // Disabled filter active, the toggled row can then drop out of view.
                    BeginInvoke(new Action(FilterManagerRows));
                }
                catch (Exception ex) { managerMessage.Text=ex.Message; managerLoading=true; managerGrid.Rows[e.RowIndex].Cells["enabled"].Value=webViewer.Settings.Read(selectedGameId,effect).Enabled; managerLoading=false; }
            };
            // BeginInvoke needs a window handle, so the deferred refresh is skipped while closing
            // or before the handle exists.
            managerGrid.CellEndEdit+=(s,e)=>{ managerEditing=false; managerEditTargets=null; managerAppliedValue=null; if(!closing&&IsHandleCreated) BeginInvoke(new Action(RefreshSyncedSettingsViews)); };
            managerGrid.CellContentClick+=(s,e)=>
            {
                // Index 4 is the Test column.
                if (e.RowIndex < 0 || e.ColumnIndex != 4) return;
                if (!managerGrid.EndEdit()) return;
                var effect=(EffectDefinition)managerGrid.Rows[e.RowIndex].Tag;
                // The main search and category filters are reset so the effect is listed in
                // effectSelector before it is found by id. If no entry matches, the current
                // selection stays.
                search.Clear(); categories.SelectedIndex=0;
                for(int i=0;i<effectSelector.Items.Count;i++) if(((EffectEntry)effectSelector.Items[i]).Definition.EffectId==effect.EffectId){effectSelector.SelectedIndex=i;break;}
                RenderParameters();
                // The selector and parameters are already switched to this effect even when
                // sending is disabled.
                if(!sendEffect.Enabled){managerMessage.Text="Connect the selected game before testing this effect.";return;}
                SendSelectedEffect();
                managerMessage.Text="Local test requested: "+effect.DisplayName+". Follow its status on the session dashboard.";
            };
            // Order: controls are prepared, then the tab is prepared and selected, then controls
            // are prepared again, and only then is the page shown and brought to the front.
            PrepareManagerControls(managerPage);
            PrepareManagerTab(tabIndex); managerTabs.SelectedIndex=tabIndex;
            PrepareManagerControls(managerPage); managerPage.Visible=true; managerPage.BringToFront(); SyncNav();
        }
        /// <summary>
        /// Returns the first integer field in schema order named duration_seconds, duration_ms or
        /// duration. It returns the type's default when there is none.
        /// </summary>
        private static ParameterField DurationField(EffectDefinition effect)
        {
            return ParameterSchemaReader.Read(effect.ParameterSchema)
                .FirstOrDefault(f => f.Type=="integer" && (f.Name=="duration_seconds" || f.Name=="duration_ms" || f.Name=="duration"));
        }
        // The native single-field validator is still useful while focus moves.
        private void ValidateManagerEdit(object sender,DataGridViewCellValidatingEventArgs e){ e.Cancel=!SaveManagerEdit(e.RowIndex,e.ColumnIndex,e.FormattedValue); }
    }
}

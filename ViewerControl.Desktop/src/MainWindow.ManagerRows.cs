/*
 * Backs the effect manager grid: it builds one row per effect from the stored settings, checks and
 * saves inline cell edits, rewrites cells when settings change elsewhere, and filters, sorts and
 * selects rows. Bulk changes go through a review dialog that shows a before-and-after preview and
 * then saves them in one batch. The managerLoading flag is raised while rows are changed from
 * code, and the edit, sync and filter methods return early while it is set. managerSelection keeps
 * effect ids apart from grid visibility, so hidden rows stay selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Returns true when the edit is saved or ignored, and false when parsing, range checks or
    /// saving fail, with the error shown in managerMessage. Columns 1, 2, 3 and 6 hold price,
    /// timer, amount and cooldown, matching the value order LoadManagerRows uses.
    /// </summary>
    private bool SaveManagerEdit(int rowIndex, int columnIndex, object formattedValue)
    {
        // Cells edited outside a user edit, during loading, in other columns or marked read-only
        // are let through with no save.
        if (managerLoading || !managerEditing ||
            rowIndex<0 || (columnIndex!=1 && columnIndex!=2 && columnIndex!=3 && columnIndex!=6) ||
            managerGrid.Rows[rowIndex].Cells[columnIndex].ReadOnly) return true;
        var requested=Convert.ToString(formattedValue);
        // Text that was already applied is skipped. Text that matches the original is skipped only
        // for a single target; with several targets it is still pushed to the others.
        if(requested==managerAppliedValue || (requested==managerOriginalValue &&
            (managerEditTargets==null || managerEditTargets.Length<=1))) return true;
        var row=managerGrid.Rows[rowIndex];
        var effect=(EffectDefinition)row.Tag;
        try
        {
            // Read before parsing, but only the amount and cooldown branches change and save this
            // object.
            var settings=webViewer.Settings.Read(selectedGameId,effect);
            if(!decimal.TryParse(Convert.ToString(formattedValue),out var value))
                throw new InvalidDataException("Enter a number.");
            if(columnIndex==1)
            {
                // Whole Sparks only: 12.5 and 0 fail, and 250 passes.
                if(value!=decimal.Truncate(value) || value<1 || value>1000000)
                    throw new InvalidDataException("Price must be a whole number from 1 to 1,000,000.");
                // With no multi-row targets, only the edited row's effect is changed.
                var ids=managerEditTargets??new[]{effect.EffectId};
                // Ids are matched against allEffects, so a target id that is not in the catalog is
                // dropped.
                var updates=allEffects.Where(e=>ids.Contains(e.EffectId)).ToDictionary(e=>e.EffectId,
                    e=>webViewer.Settings.Read(selectedGameId,e));
                foreach(var setting in updates.Values) setting.Price=(int)value;
                webViewer.Settings.SaveBatch(selectedGameId,allEffects,updates);
                // The edited row is skipped because the grid commits the typed value into its own
                // cell. Other target rows get the new price copied in.
                foreach(DataGridViewRow other in managerGrid.Rows)
                {
                    if(!ReferenceEquals(other,row) && updates.ContainsKey(((EffectDefinition)other.Tag).EffectId))
                        other.Cells["price"].Value=(int)value;
                }
                managerMessage.Text="Set "+updates.Count+" selected effect prices to "+value+" Sparks. Viewer catalog updates automatically.";
                effectSelector.Invalidate();
                // Records the applied text so that validating the same value again returns early
                // at the check above.
                managerAppliedValue=requested;
                return true;
            }
            else if(columnIndex==2)
            {
                var ids=managerEditTargets??new[]{effect.EffectId};
                var updates=new Dictionary<string,EffectPreferences>();
                foreach(var item in allEffects.Where(x=>ids.Contains(x.EffectId)))
                {
                    // Effects with no editable duration field are left out of updates and counted
                    // as skipped below.
                    var duration=DurationField(item); if(duration==null)continue;
                    // A duration_ms field is stored in milliseconds, so seconds are scaled by
                    // 1000. Other duration fields take the typed value unscaled. For example, 2.5
                    // becomes 2500, which passes a MultipleOf of 500, while 2.0005 becomes 2000.5
                    // and fails.
                    var scale=duration.Name=="duration_ms"?1000m:1m;
                    var ms=value*scale;
                    // Every target is checked before SaveBatch runs, so one failing effect throws
                    // before anything is saved.
                    if(ms!=decimal.Truncate(ms) || ms<duration.Minimum || ms>duration.Maximum || ms%duration.MultipleOf!=0)
                        throw new InvalidDataException(item.DisplayName+": timer must be "+(duration.Minimum/scale).ToString("0.###")+"–"+(duration.Maximum/scale).ToString("0.###")+" seconds in "+(duration.MultipleOf/scale).ToString("0.###")+"-second increments. No selected timers were changed.");
                    var result=webViewer.Settings.Read(selectedGameId,item);
                    result.Parameters[duration.Name]=(int)ms;
                    updates.Add(item.EffectId,result);
                }
                webViewer.Settings.SaveBatch(selectedGameId,allEffects,updates);
                foreach(DataGridViewRow other in managerGrid.Rows)
                {
                    if(!ReferenceEquals(other,row) && updates.ContainsKey(((EffectDefinition)other.Tag).EffectId))
                        other.Cells["duration"].Value=value.ToString("0.###");
                }
                // For example, 5 targets of which 2 have no timer gives 3 updates and the text
                // "Skipped 2".
                var skipped=ids.Length-updates.Count;
                managerMessage.Text="Set "+updates.Count+" selected timers to "+value+" seconds."+(skipped>0?" Skipped "+skipped+" effects without an editable timer.":"")+" Viewer catalog updates automatically.";
                effectSelector.Invalidate();
                managerAppliedValue=requested;
                return true;
            }
            else if(columnIndex==3)
            {
                // First throws when the schema has no field named amount. The catch below turns
                // that into the shown message.
                var amount=ParameterSchemaReader.Read(effect.ParameterSchema).First(f=>f.Name=="amount");
                // For example, with a minimum of 5, a maximum of 50 and a MultipleOf of 5, 15
                // passes and 12 fails.
                if(value!=decimal.Truncate(value) || value<amount.Minimum || value>amount.Maximum || value%amount.MultipleOf!=0)
                    throw new InvalidDataException("Amount must fit the game-supported range and increments.");
                // The amount and cooldown branches change only the edited row, not
                // managerEditTargets.
                settings.Parameters["amount"]=(int)value;
            }
            else
            {
                // Seconds are turned into milliseconds, capped at 86,400 seconds (one day). 1.2345
                // becomes 1234.5 ms and fails.
                var ms=value*1000m;
                if(ms!=decimal.Truncate(ms) || ms<0 || ms>86400000) throw new InvalidDataException("Cooldown must be 0–86,400 seconds, in millisecond increments.");
                settings.CooldownMs=(int)ms;
            }
            webViewer.Settings.Save(selectedGameId,effect,settings);
            managerMessage.Text="Saved "+effect.DisplayName+" · viewer catalog updates automatically.";
            effectSelector.Invalidate();
                managerAppliedValue=requested;
            return true;
        }
        catch(Exception exception){managerMessage.Text=exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds every row from allEffects. The rows are built outside the grid and added with one
    /// AddRange. After that, the current filter, sort and selection are applied again.
    /// </summary>
    private void LoadManagerRows()
    {
        managerLoading=true; managerGrid.Rows.Clear();
        // Enabled and cooldown cells are found by column name; the other cells are set by
        // position.
        var enabledIndex=managerGrid.Columns["enabled"].Index;
        var cooldownIndex=managerGrid.Columns["cooldown"].Index;
        var rows=new List<DataGridViewRow>(allEffects.Count);
        foreach(var effect in allEffects)
        {
            var settings=webViewer.Settings.Read(selectedGameId,effect);
            var duration=DurationField(effect);
            // This can be positive even when DurationField finds nothing, which gives the "fixed
            // duration" tooltip below.
            var authoredDuration=StreamerSettings.Duration(effect,settings.Parameters);
            var row=(DataGridViewRow)managerGrid.RowTemplate.Clone();
            // Cells first, then values: under Mono a button cell's value comes from its column,
            // which a row in no grid yet lacks, so setting it throws. The Test cell shows the
            // column's text either way and is skipped.
            row.CreateCells(managerGrid);
            // The order must match the column positions 0 to 6. A stored 2500 ms appears as "2.5",
            // and effects with no timer or amount show "N/A".
            var values=new object[]{effect.DisplayName,settings.Price,
                authoredDuration>0?(authoredDuration/1000m).ToString("0.###"):"N/A",
                settings.Parameters.ContainsKey("amount")?Convert.ToString(settings.Parameters["amount"]):"N/A","TEST",
                settings.Enabled,(settings.CooldownMs/1000m).ToString("0.###")};
            for(int i=0;i<values.Length;i++) if(!(row.Cells[i] is DataGridViewButtonCell)) row.Cells[i].Value=values[i];
            row.Tag=effect;
            row.Cells[0].ToolTipText=effect.Description;
            row.Cells[1].ToolTipText=settings.Parameters.ContainsKey("amount") ?
                "Sparks per item or enemy (minimum 1)" : "Sparks for one activation (minimum 1)";
            // The amount cell is editable only when the stored parameters include amount.
            row.Cells[3].ReadOnly=!settings.Parameters.ContainsKey("amount");
            if(row.Cells[3].ReadOnly) row.Cells[3].Style.ForeColor=Theme.Muted;
            // The timer is editable only when the effect has a duration field that DurationField
            // returns.
            row.Cells[2].ReadOnly=duration==null;
            if(duration==null)
            {
                row.Cells[2].Style.ForeColor=Theme.Muted;
                row.Cells[2].ToolTipText=authoredDuration>0?
                    "This effect has a fixed duration":"This effect has no timer";
            }
            row.Cells[enabledIndex].ToolTipText="Allow new viewer requests. The game must be connected and ready to run the effect.";
            row.Cells[cooldownIndex].ToolTipText="Minimum pause between starting this effect. The game's minimum cooldown still applies. Viewers can continue queuing requests.";
            rows.Add(row);
        }
        managerGrid.Rows.AddRange(rows.ToArray());
        // Cleared before filtering, because FilterManagerRows does nothing while managerLoading is
        // set.
        managerLoading=false;
        FilterManagerRows();
    }

    /// <summary>
    /// Rewrites cell values in place after the settings change somewhere else. It acts on the live
    /// grid, or on the parked grid when no live grid exists. It stays out of the way during an edit
    /// so typed input is not overwritten.
    /// </summary>
    private void RefreshSyncedSettingsViews()
    {
        if(closing || IsDisposed) return;
        // The Sparks callback runs even when no grid needs refreshing.
        if(sparksCloudChanged!=null) sparksCloudChanged();
        var grid=managerGrid ?? parkedManagerGrid;
        if(grid==null || grid.IsDisposed ||
            managerLoading || managerEditing || grid.IsCurrentCellInEditMode) return;
        var active=managerGrid!=null; var settings=webViewer.Settings; var revision=settings.Revision;
        // The same settings object at the same revision as the last sync for this grid means
        // nothing changed.
        if(ReferenceEquals(active ? managerEntrySettings : parkedManagerSettings,settings) &&
            (active ? managerEntryRevision : parkedManagerRevision)==revision) return;
        // A parked grid keeps the game it was showing, which may differ from selectedGameId.
        var gameId=active ? selectedGameId : parkedManagerGame;
        // Set so that cell writes are not taken as user edits. The finally clears it even if a
        // read throws.
        managerLoading=true;
        try
        {
            foreach(DataGridViewRow row in grid.Rows)
            {
                var effect=row.Tag as EffectDefinition; if(effect==null) continue;
                var result=settings.Read(gameId,effect);
                var synced=StreamerSettings.Duration(effect,result.Parameters);
                SetSyncedManagerCell(row,"price",result.Price);
                SetSyncedManagerCell(row,"duration",synced>0?(synced/1000m).ToString("0.###"):"N/A");
                SetSyncedManagerCell(row,"amount",result.Parameters.ContainsKey("amount") ? Convert.ToString(result.Parameters["amount"]) : "N/A");
                SetSyncedManagerCell(row,"enabled",result.Enabled);
                SetSyncedManagerCell(row,"cooldown",(result.CooldownMs/1000m).ToString("0.###"));
            }
            if(active)
            {
                // The store and revision are recorded separately for each grid, so the live and
                // parked grids sync on their own.
                managerEntrySettings=settings;managerEntryRevision=revision;
            }
            else
            {
                parkedManagerSettings=settings;parkedManagerRevision=revision;
            }
        }
        finally{managerLoading=false;}
        // Reached only after a real refresh; the early returns above skip it.
        RenderParameters(); effectSelector.Invalidate();
    }

    private static void SetSyncedManagerCell(DataGridViewRow row,string column,object value)
    {
        // Writing only on a real change avoids a value-changed event for an equal value. Boxed
        // numbers compare by value here.
        if(!Equals(row.Cells[column].Value,value)) row.Cells[column].Value=value;
    }
    private void FilterManagerRows()
    {
        // EndEdit commits any open edit first. If the commit is refused, filtering is abandoned.
        if(managerGrid==null||managerGrid.IsDisposed||managerLoading||!managerGrid.EndEdit())return;
        // The current effect id and column are remembered so the cursor can return to that row
        // after sorting.
        var focused=managerGrid.CurrentRow==null?null:((EffectDefinition)managerGrid.CurrentRow.Tag).EffectId;
        var focusedColumn=managerGrid.CurrentCell==null?0:managerGrid.CurrentCell.ColumnIndex;
        // Clearing the current cell first lets the current row be hidden, which DataGridView
        // otherwise refuses.
        managerLoading=true;managerGrid.CurrentCell=null;
        foreach(DataGridViewRow row in managerGrid.Rows)
        {
            var effect=(EffectDefinition)row.Tag;
            var settings=webViewer.Settings.Read(selectedGameId,effect);
            var availability=managerAvailability.SelectedIndex;
            var hasTimer=StreamerSettings.Duration(effect,settings.Parameters)>0;
            // An empty search matches every row, because IndexOf of "" returns 0. Category index 0
            // means any category. Availability 0 to 4 means all, enabled, disabled, with a timer,
            // and without a timer.
            row.Visible=(effect.DisplayName+" "+effect.Description+" "+effect.Category).IndexOf(
                    managerSearch.Text,StringComparison.OrdinalIgnoreCase)>=0 &&
                (managerCategory.SelectedIndex==0 || effect.Category==Convert.ToString(managerCategory.SelectedItem)) &&
                (availability==0 || (availability==1 && settings.Enabled) ||
                    (availability==2 && !settings.Enabled) || (availability==3 && hasTimer) ||
                    (availability==4 && !hasTimer));
        }
        managerGrid.Sort(new ManagerRowComparer(managerSort.SelectedIndex));
        // The cursor comes back only if the remembered effect is still visible.
        var target=managerGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>r.Visible &&
            ((EffectDefinition)r.Tag).EffectId==focused);
        if(target!=null) managerGrid.CurrentCell=target.Cells[focusedColumn];
        managerGrid.ClearSelection();
        // Grid selection is rebuilt from managerSelection, so selections survive filtering and
        // re-sorting.
        foreach(DataGridViewRow row in managerGrid.Rows)
            row.Selected=managerSelection.Contains(((EffectDefinition)row.Tag).EffectId);
        managerLoading=false;UpdateManagerCount();
    }
    private void UpdateManagerCount()
    {
        var shown=managerGrid.Rows.Cast<DataGridViewRow>().Count(r=>r.Visible);
        var hiddenSelected=managerGrid.Rows.Cast<DataGridViewRow>().Count(r=>!r.Visible &&
            managerSelection.Contains(((EffectDefinition)r.Tag).EffectId));
        // For example: "12 / 40 shown · 5 selected (2 hidden)".
        managerCount.Text=shown+" / "+managerGrid.Rows.Count+" shown · "+managerSelection.Count+" selected"+(hiddenSelected>0?" ("+hiddenSelected+" hidden)":"");
    }
    /// <summary>
    /// With true, visible rows are added to the existing selection. With false, every id is
    /// cleared, hidden rows included.
    /// </summary>
    private void SelectManagerRows(bool shown)
    {
        managerLoading=true;
        foreach(DataGridViewRow row in managerGrid.Rows)
        {
            var id=((EffectDefinition)row.Tag).EffectId;
            if(shown && row.Visible) managerSelection.Add(id);
            else if(!shown) managerSelection.Remove(id);
            row.Selected=managerSelection.Contains(id);
        }
        managerLoading=false;UpdateManagerCount();
    }
    /// <summary>
    /// Returned in the grid's current sort order.
    /// </summary>
    private List<EffectDefinition> ShownManagerEffects()
    {
        return managerGrid.Rows.Cast<DataGridViewRow>().Where(r=>r.Visible)
            .Select(r=>(EffectDefinition)r.Tag).ToList();
    }

    /// <summary>
    /// A read-only grid with six columns. The effect name column gets a larger fill weight.
    /// </summary>
    private DataGridView ProfilePreviewGrid()
    {
        var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,
            AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor=Theme.Panel,AccessibleName="Effect settings preview"};
        grid.DefaultCellStyle.BackColor=Theme.Panel;grid.DefaultCellStyle.ForeColor=Theme.Ink;
        grid.DefaultCellStyle.SelectionBackColor=Theme.Select;grid.DefaultCellStyle.SelectionForeColor=Color.White;
        grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Theme.Panel2;
        grid.ColumnHeadersDefaultCellStyle.ForeColor=Theme.Ink;grid.RowTemplate.Height=32;
        foreach(string column in new[]{"Effect","Sparks before","Sparks after","Timer (s)","Cooldown (s)","On"})
            grid.Columns.Add(column,column);
        grid.Columns[0].FillWeight=220;
        return grid;
    }
    /// <summary>
    /// "Before" comes from the stored settings, so this must run before the changes are saved. Rows
    /// follow allEffects order.
    /// </summary>
    private void FillProfilePreview(DataGridView grid,Dictionary<string,EffectPreferences> changes)
    {
        grid.Rows.Clear();
        foreach(var effect in allEffects.Where(e=>changes.ContainsKey(e.EffectId)))
        {
            var before=webViewer.Settings.Read(selectedGameId,effect);
            var after=changes[effect.EffectId];
            var duration=StreamerSettings.Duration(effect,after.Parameters);
            grid.Rows.Add(effect.DisplayName,before.Price,after.Price,
                duration>0?(duration/1000m).ToString("0.###"):"N/A",
                (after.CooldownMs/1000m).ToString("0.###"),after.Enabled?"Yes":"No");
        }
    }
    /// <summary>
    /// Saved as one batch, then every row is rebuilt so the grid shows the stored values.
    /// </summary>
    private void ApplyManagerChanges(Dictionary<string,EffectPreferences> changes)
    {
        webViewer.Settings.SaveBatch(selectedGameId,allEffects,changes);
        LoadManagerRows();effectSelector.Invalidate();
        managerMessage.Text="Saved "+changes.Count+" effect settings. Viewer catalog updates automatically; previously queued requests keep their admitted settings.";
    }
    /// <summary>
    /// Nothing is saved unless APPLY is clicked. A failed apply leaves the dialog open with the
    /// error shown.
    /// </summary>
    private void ReviewManagerChanges(string title,Dictionary<string,EffectPreferences> changes)
    {
        if(changes.Count==0){managerMessage.Text="No effects match the current filters.";return;}
        using var dialog=new Form{Text=title,ClientSize=new Size(860,510),MinimumSize=new Size(720,420),
            StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Shell,ForeColor=ForeColor,Font=Font};
        var message=new Label{Dock=DockStyle.Top,Height=60,
            Text="Review "+changes.Count+" effects for "+gameHeader.Text+".\nOnly these effect settings will change. Other games, Sparks wallets and credentials are preserved.",Padding=new Padding(10)};
        var preview=ProfilePreviewGrid(); FillProfilePreview(preview,changes);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(6)};
        var apply=new Button{Text="APPLY CHANGES",AutoSize=true,AccessibleName="Apply effect profile"};
        var cancel=new Button{Text="CANCEL",AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.AddRange(new Control[]{apply,cancel});
        apply.Click+=(s,e)=>{try{ApplyManagerChanges(changes);dialog.Close();}
            catch(Exception exception){message.Text=exception.Message;}};
        // The Fill preview is added first, so the label and buttons added later take the top and
        // bottom edges before the preview fills the rest.
        dialog.Controls.Add(preview);dialog.Controls.Add(message);dialog.Controls.Add(buttons);
        dialog.CancelButton=cancel;ApplyDarkTheme(buttons);dialog.ShowDialog(this);
    }
    /// <summary>
    /// Copies of the stored settings for the visible effects get the new Enabled flag. They are
    /// then only previewed until the review dialog applies them.
    /// </summary>
    private void SetShownEnabled(bool enabled)
    {
        var changes=ShownManagerEffects().ToDictionary(e=>e.EffectId,e=>webViewer.Settings.Read(selectedGameId,e));
        foreach(var settings in changes.Values) settings.Enabled=enabled;
        ReviewManagerChanges(enabled?"Enable shown effects":"Disable shown effects",changes);
    }
    private void OpenBulkPrices()
    {
        // Uses only the rows the current filters leave visible.
        OpenPriceEditor(ShownManagerEffects(),false);
    }
    private void OpenSelectedPrices()
    {
        // Uses every selected effect, hidden ones included, in allEffects order.
        OpenPriceEditor(allEffects.Where(e=>managerSelection.Contains(e.EffectId)).ToList(),true);
    }
}

/*
 * Runs the TikTok trigger list page and the Sparks settings page nested in the main window.
 * Editing, switching rules on or off and removal go through RunBatch, which sets busy, records the
 * current account context and queues a BatchRequest on the thread pool. That worker sends each
 * step to webViewer.TikTokCommand in order, stops at the first error and hands its result back
 * through BeginInvoke to BatchAnswer.Apply on the UI thread. Single commands go through
 * CommandRequest the same way. Status reads carry a generation number, so one that was in flight
 * when a batch started is dropped. The Sparks page's SyncPlan reads the plan from the form's
 * TikTok status, clamps the free values and switches the controls between the user's preferred
 * values and the plan's values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ViewerControl.Desktop {
    internal sealed partial class MainWindow : Form {
        // The TikTok rule list: the event and test controls and the handlers behind them. Status, enabling and removal run on one worker at a time, so two requests cannot reorder each other.
        private sealed partial class TikTokTriggersPage {
            /// <summary>
            /// Leaves the gift-choosing mode that AdoptGift enters, refreshes the bundle and kind
            /// views, then puts focus back on the open editor's first field.
            /// </summary>
            public void StopChoosingGift(object s, EventArgs e) {
                choosingGift = false;
                updateBundle();
                updateKind();
                if (editor != null) { editor.FocusFirst(); }
            }

            /// <summary>
            /// Handles a new selection in the kind list. If the open editor is a new draft of the
            /// same kind, only the kind view is refreshed. If an editor is saving, or the user
            /// declines to discard it, the list is put back to the editor's kind. Otherwise the
            /// editor is closed. A fresh editor opens for every kind except gift, which opens none
            /// here.
            /// </summary>
            public void KindChanged(object s, EventArgs e) {
                if (revertingKind) { return; }
                var next = selectedKind();
                if (editor != null && editor.IsNew && editor.Kind == next) { updateKind(); return; }
                if (editor != null) {
                    if (editor.Saving() || !confirmDiscard()) {
                        // Assigning SelectedItem raises this handler again; the flag makes that
                        // nested call return at once instead of treating the revert as a new
                        // choice.
                        revertingKind = true;
                        foreach (TikChoice choice in kind.Items) {
                            if (choice.Id == editor.Kind) { kind.SelectedItem = choice; break; }
                        }
                        revertingKind = false;
                        return;
                    }
                    closeEditor();
                }
                updateKind();
                if (next != "gift") { openNew(next); }
            }

            public void RefreshClicked(object s, EventArgs e) {
                // Uses showCatalog as its answer handler, the same one LoadCatalog uses.
                call("refresh", null, showCatalog);
            }

            /// <summary>
            /// Does nothing while a request is running or when there is no row. The row's Tag holds
            /// the rule dictionary that RowPainter.Paint stored. A rule for a game other than the
            /// current one is not opened; the status line turns coral instead. The editor gets a
            /// new dictionary with the same entries, so editing does not touch the row's
            /// dictionary.
            /// </summary>
            public void EditSavedTrigger(DataGridViewRow row) {
                if (busy || row == null) { return; }
                var rule = row.Tag as Dictionary<string, object>;
                if (rule == null) { return; }
                if (Convert.ToString(rule["gameId"]) != game) {
                    status.ForeColor = RalmevelUi.CoralText;
                    status.Text = "This game's triggers are not available in this release.";
                    return;
                }
                openEditor(new Dictionary<string, object>(rule));
            }

            public void RuleDoubleClicked(object s, DataGridViewCellEventArgs e) {
                // Row index -1 is the header. A double-click that lands on the enabled pill is
                // ignored, because the single clicks have already toggled it. Cursor.Position is
                // in screen coordinates and is converted to grid coordinates for onPill.
                if (e.RowIndex < 0 || onPill(e.RowIndex, rules.PointToClient(Cursor.Position))) { return; }
                EditSavedTrigger(rules.Rows[e.RowIndex]);
            }

            public void EditClicked(object s, EventArgs e) {
                // Acts only when exactly one row is selected; with none or several it does
                // nothing.
                var chosen = rules.SelectedRows.Cast<DataGridViewRow>().ToList();
                if (chosen.Count == 1) { EditSavedTrigger(chosen[0]); }
            }

            public void EditCurrentRule(object s, EventArgs e) {
                // CurrentRow can be null, and EditSavedTrigger then returns without acting.
                EditSavedTrigger(rules.CurrentRow);
            }

            /// <summary>
            /// Runs the steps one after another on a thread pool worker. If busy or given no steps
            /// it returns silently, and finished is never called. Raising statusGeneration makes
            /// any status read already in flight throw away its answer. The account context is
            /// captured here on the UI thread so the worker can detect an account switch before
            /// each step.
            /// </summary>
            public void RunBatch(List<KeyValuePair<string, Dictionary<string, object>>> steps, Action<int, string> finished) {
                var batch = new BatchRequest { triggersPage = this, steps = steps, finished = finished };
                if (busy || steps.Count == 0) { return; }
                busy = true; statusGeneration++; updateDisable();
                batch.requestContext = owner.CurrentPageAccountContext();
                ThreadPool.QueueUserWorkItem(batch.Run);
            }

            /// <summary>
            /// The direction is chosen for the whole selection. If any chosen rule is on, the rules
            /// that are on are switched off. Only when all are off are they switched on. Example:
            /// three rules, one on, gives one disable step, and the two that are off are passed
            /// over without a note. Switching off sends only the id; switching on saves a copy of
            /// the whole rule.
            /// </summary>
            public void ToggleRules(List<Dictionary<string, object>> chosen) {
                if (busy || chosen.Count == 0) { return; }
                var turnOff = chosen.Any(rule => TikFlag(rule, "enabled"));
                // Set only when one rule is chosen. It selects the single-rule messages and drops
                // the title prefix from skip reasons.
                string single = chosen.Count == 1 ? describe(chosen[0]).Title : null;
                var steps = new List<KeyValuePair<string, Dictionary<string, object>>>();
                var skipped = new List<string>();
                foreach (var rule in chosen) {
                    if (turnOff) {
                        if (!TikFlag(rule, "enabled")) { continue; }
                        steps.Add(new KeyValuePair<string, Dictionary<string, object>>("disable", new Dictionary<string, object> { { "id", rule["id"] } }));
                        continue;
                    }
                    // The reasons here let a bulk switch-on report which triggers were skipped instead of failing on the first.
                    var ruleKind = Convert.ToString(rule["kind"]);
                    // Checks run in order: a different game, then an unknown plan or a kind the
                    // plan does not allow (likes names Pro or Ultimate, other kinds Ultimate),
                    // then more effects than owner.tikTokEffectsPerTrigger. The first match is the
                    // reason; null means the rule can be switched on.
                    var problem = Convert.ToString(rule["gameId"]) != game ? "select that game in Viewer Link to switch it on"
                        : !planKnown || !allowedKinds.Contains(ruleKind) ? TikTokTriggerName(ruleKind) + " triggers need " + (ruleKind == "likes" ? "Pro or Ultimate" : "Ultimate")
                        : ReadTikTokEffects(rule).Count > owner.tikTokEffectsPerTrigger ? "it sends more than one effect, which needs Ultimate; edit it down to one effect first" : null;
                    if (problem != null) { skipped.Add((single != null ? "" : describe(rule).Title + ": ") + problem); continue; }
                    // The copy leaves the row's dictionary untouched. planDisabledReason is
                    // removed so the saved rule does not carry the old plan note.
                    var on = new Dictionary<string, object>(rule);
                    on["enabled"] = true;
                    on.Remove("planDisabledReason");
                    steps.Add(new KeyValuePair<string, Dictionary<string, object>>("save", new Dictionary<string, object> { { "rule", on } }));
                }
                // Steps can only be empty when switching on with every rule skipped, so skipped
                // always has at least one reason here and nothing is sent.
                if (steps.Count == 0) {
                    status.ForeColor = RalmevelUi.CoralText;
                    status.Text = single != null ? single + " can't be switched on: " + skipped[0] + "."
                        : "None of the selected triggers can be switched on. " + String.Join("; ", skipped) + ".";
                    return;
                }
                // completed counts the steps that succeeded before the first error. With several
                // rules, a partial failure shows the success message followed by "Then:" and the
                // error. With one rule, only the error is shown.
                RunBatch(steps, delegate(int completed, string error) {
                    var message = single != null ? single + (turnOff ? " is off. Its effects are kept." : " is on.")
                        : TikPlural(completed, "trigger", "triggers") + " switched " + (turnOff ? "off" : "on") + ".";
                    if (skipped.Count > 0) { message += " Not switched: " + String.Join("; ", skipped) + "."; }
                    if (error != null) { status.ForeColor = RalmevelUi.CoralText; status.Text = (completed > 0 && single == null ? message + " Then: " : "") + error; }
                    else { report(message); }
                });
            }

            /// <summary>
            /// Asks for confirmation with No as the default button; any answer but Yes cancels.
            /// Each rule becomes a remove step by id. The title is built before the batch runs, so
            /// the message names what was chosen. On error only the error is shown, even if some
            /// rules were already removed.
            /// </summary>
            public void RemoveClicked(object s, EventArgs e) {
                var chosen = selectedRules();
                if (busy || chosen.Count == 0) { return; }
                string title = chosen.Count == 1 ? "“" + describe(chosen[0]).Title + "”" : chosen.Count + " triggers";
                if (MessageBox.Show(owner, "Remove " + title + "? Saved effects are deleted. To keep " + (chosen.Count == 1 ? "it" : "them") + " for later, use Turn off instead.", "Remove TikTok trigger", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
                RunBatch(chosen.Select(rule => new KeyValuePair<string, Dictionary<string, object>>("remove", new Dictionary<string, object> { { "id", rule["id"] } })).ToList(), delegate(int completed, string error) {
                    if (error != null) { status.ForeColor = RalmevelUi.CoralText; status.Text = error; return; }
                    report("Removed " + title + ".");
                });
            }

            public void RuleMouseClicked(object s, DataGridViewCellMouseEventArgs e) {
                // Only plain left clicks on a cell count. Shift and Ctrl clicks are left to the
                // grid's multi-selection. The event's X and Y are relative to the cell, so they
                // are added to the cell's display rectangle to get grid coordinates for onPill.
                if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex < 0 || (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0) { return; }
                Rectangle cell = rules.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
                if (onPill(e.RowIndex, new Point(cell.X + e.X, cell.Y + e.Y))) {
                    var rule = rules.Rows[e.RowIndex].Tag as Dictionary<string, object>;
                    // Toggles only the clicked row, whatever else is selected.
                    if (rule != null) { ToggleRules(new List<Dictionary<string, object>> { rule }); }
                }
            }

            public void RulesKeyDown(object s, KeyEventArgs e) {
                // Space toggles the selection. SuppressKeyPress keeps the grid from also handling
                // the key.
                if (e.KeyCode == Keys.Space) {
                    ToggleRules(selectedRules());
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                // Delete goes through the Remove button's click, so the confirmation still runs,
                // and only while that button is enabled.
                if (e.KeyCode == Keys.Delete && remove.Enabled) {
                    remove.PerformClick();
                    e.Handled = true;
                }
            }

            public void DisableClicked(object s, EventArgs e) {
                ToggleRules(selectedRules());
            }

            public void StatusTimerTicked(object s, EventArgs e) {
                // Polls status only while the page is shown and the window is not minimized.
                if (page.Visible && owner.WindowState != FormWindowState.Minimized) {
                    call("status", null, showStatus);
                }
            }

            public void PageResumed(object s, EventArgs e) {
                // Requires a loaded catalog, so resuming before the first load sends no status
                // read.
                if (page.Visible && page.IsHandleCreated && !page.IsDisposed && catalog.Count > 0) {
                    call("status", null, showStatus);
                }
            }

            public void PageDisposed(object s, EventArgs e) {
                // Stopped before disposal so no further tick reaches the handler.
                timer.Stop();
                timer.Dispose();
            }

            public void LoadCatalog(object s, EventArgs e) {
                // The timer starts with the first catalog request, so polling begins together with
                // loading.
                call("catalog", null, showCatalog);
                timer.Start();
            }

            /// <summary>
            /// The index is zero-based and shown one-based: index 0 gives "1. " plus the
            /// description.
            /// </summary>
            private static string NumberedEffect(TikGiftEffect effect, int index) {
                return (index + 1) + ". " + effect.Description;
            }

            private static string EffectDescription(TikGiftEffect effect) {
                return effect.Description;
            }

            /// <summary>
            /// Compares the gift id as a string with draftGiftId, which AdoptGift and EditorSaved
            /// set.
            /// </summary>
            public bool IsDraftGift(Dictionary<string, object> gift) {
                return Convert.ToString(gift["id"]) == draftGiftId;
            }

            private static bool IsDuskGame(Dictionary<string, object> rule) {
                return Convert.ToString(rule["gameId"]) == "twilight_princess_dusklight";
            }

            /// <summary>
            /// Returns null for a row whose Tag is not a rule dictionary.
            /// </summary>
            private static string RowId(DataGridViewRow row) {
                var rule = row.Tag as Dictionary<string, object>;
                if (rule != null) { return Convert.ToString(rule["id"]); }
                return null;
            }

            private static bool IsNotNull(string value) {
                return value != null;
            }

            /// <summary>
            /// False while the plan is unknown, whatever allowedKinds holds.
            /// </summary>
            public bool KindAllowed(string triggerKind) {
                return planKnown && allowedKinds.Contains(triggerKind);
            }

            /// <summary>
            /// data is the answer to the save. If its _tiktokProfileContext differs from the
            /// current account context, only the message is shown and the editor stays open. A gift
            /// save records its gift id as draftGiftId and refilters the catalog. With an empty
            /// triggerName, the message uses the kind's name in lower case followed by "trigger".
            /// Afterwards a fresh editor opens for every kind but gift.
            /// </summary>
            public void EditorSaved(Dictionary<string, object> rule, Dictionary<string, object> data) {
                if (data != null && !object.Equals(PlanValue(data, "_tiktokProfileContext"), owner.CurrentPageAccountContext())) { report("Account changed. Reopen the effect manager to refresh your triggers."); return; }
                var ruleKind = Convert.ToString(rule["kind"]);
                var triggerName = Convert.ToString(rule["triggerName"]);
                var effects = ReadTikTokEffects(rule).Count;
                if (ruleKind == "gift") { draftGiftId = Convert.ToString(rule["giftId"]); }
                closeEditor();
                if (data != null) { showStatus(data); }
                report("Saved " + (String.IsNullOrEmpty(triggerName) ? TikTokTriggerName(ruleKind).ToLowerInvariant() + " trigger" : triggerName) + " · " + TikPlural(effects, "effect", "effects") + ".");
                if (ruleKind == "gift") { filter(); }
                if (selectedKind() != "gift") { openNew(selectedKind()); }
            }

            public void EditorCanceled() {
                // Follows the same reopening rule as a save.
                closeEditor();
                if (selectedKind() != "gift") { openNew(selectedKind()); }
            }

            /// <summary>
            /// Enters gift-choosing mode with the editor's current gift as the draft, refilters the
            /// catalog and focuses the gift list. An editor must be open, since it is read without
            /// a null check.
            /// </summary>
            public void AdoptGift() {
                // Only opens the catalog, and says why: otherwise the row just refuses to take the highlight and looks mute.
                choosingGift = true;
                draftGiftId = editor.GiftId();
                filter();
                updateBundle(); updateKind();
                gifts.Focus();
            }

            internal sealed class GiftMatch {
                public TikTokTriggersPage triggersPage;
                public string giftKey;

                public bool Matches(Dictionary<string, object> gift) {
                    // Compares as strings, so a numeric id matches its text form.
                    return Convert.ToString(gift["id"]) == giftKey;
                }
            }

            internal sealed class RowPainter {
                public TikTokTriggersPage triggersPage;
                public Func<DataGridViewRow, string> idOf;

                /// <summary>
                /// Fills one grid row from a rule and stores the rule in the row's Tag, which the
                /// click and edit handlers read back. Amount shows "Per effect" when there is more
                /// than one effect; otherwise it shows the rule's amount, or "N/A" when that is
                /// null. Plan note is blank when the rule has no planDisabledReason. The Effect
                /// cell keeps the view in its Tag and shows the view's accessible text.
                /// </summary>
                public void Paint(DataGridViewRow row, Dictionary<string, object> rule) {
                    TikTriggerView view = triggersPage.describe(rule);
                    bool several = view.Effects.Count > 1;
                    row.Tag = rule;
                    row.Cells["Trigger"].Value = view.EventName;
                    row.Cells["Every"].Value = rule["threshold"];
                    row.Cells["Amount"].Value = several ? "Per effect" : rule["amount"] ?? "N/A";
                    row.Cells["Enabled"].Value = rule["enabled"];
                    row.Cells["Plan note"].Value = rule.ContainsKey("planDisabledReason") ? rule["planDisabledReason"] : "";
                    row.Cells["Game"].Value = rule["gameId"];
                    DataGridViewCell effect = row.Cells["Effect"];
                    effect.Tag = view;
                    effect.Value = view.Accessible;
                    effect.ToolTipText = view.Tooltip;
                    row.Cells["Amount"].ToolTipText = view.Details;
                    row.Cells["art"].Value = EffectArt.Get(Convert.ToString(rule["effectName"]), Convert.ToString(rule["effectId"]), "", 36);
                    row.Cells["gift"].Value = view.Kind == "gift" ? view.Art : null;
                    // Comment rules add their text after the event name in the tooltip; other
                    // kinds show the event name alone.
                    row.Cells["gift"].ToolTipText = view.EventName + (view.Kind == "comment" && rule.ContainsKey("commentText") ? ": " + Convert.ToString(rule["commentText"]) : "");
                }
            }

            internal sealed class CurrentRowMatch {
                public RowPainter painter;
                public TikTokTriggersPage triggersPage;
                public string currentId;

                public bool Matches(DataGridViewRow row) {
                    // False whenever currentId is null, so a row without an id never matches.
                    return currentId != null && painter.idOf(row) == currentId;
                }
            }

            // One request and its answer. A status read keeps the page locked until its own answer arrives; any other request frees the worker when it lands.
            internal sealed class CommandRequest {
                public TikTokTriggersPage triggersPage;
                /// <summary>
                /// True for status polls, which neither set nor clear busy.
                /// </summary>
                public bool statusRead;
                /// <summary>
                /// The page's statusGeneration when the request was sent, compared again when the
                /// answer arrives.
                /// </summary>
                public int generation;
                public string requestContext;
                public string command;
                public Dictionary<string, object> data;
                public Action<Dictionary<string, object>> done;

                /// <summary>
                /// Runs on a pool thread. Any exception from the command becomes the error text.
                /// The answer is dropped if the page is already disposed. BeginInvoke throws
                /// InvalidOperationException when the handle is gone; that is caught so the worker
                /// does not fail. Apply then runs on the UI thread.
                /// </summary>
                public void Run(object state) {
                    var answer = new CommandAnswer { request = this, triggersPage = triggersPage };
                    try { answer.result = triggersPage.owner.webViewer.TikTokCommand(command, data); }
                    catch (Exception ex) { answer.error = ex.Message; }
                    if (triggersPage.page.IsDisposed) { return; }
                    try { triggersPage.page.BeginInvoke(new Action(answer.Apply)); }
                    catch (InvalidOperationException) { }
                }

                internal sealed class CommandAnswer {
                    public CommandRequest request;
                    public TikTokTriggersPage triggersPage;
                    public Dictionary<string, object> result;
                    public string error;

                    /// <summary>
                    /// A status read first clears statusPending, then is dropped if a batch started
                    /// since it was sent or one is running. Every other command clears busy first,
                    /// so even a failure frees the page. A missing or changed account context
                    /// clears the owner's status, the plan and the allowed kinds, and done is not
                    /// called.
                    /// </summary>
                    public void Apply() {
                        if (request.statusRead) {
                            triggersPage.statusPending = false;
                            if (request.generation != triggersPage.statusGeneration || triggersPage.busy) { return; }
                        } else { triggersPage.busy = false; }
                        if (request.requestContext == null || request.requestContext != triggersPage.owner.CurrentPageAccountContext()) {
                            triggersPage.owner.ApplyTikTokStatus(null); triggersPage.status.ForeColor = RalmevelUi.CoralText; triggersPage.status.Text = "Account changed. Reopen the effect manager to refresh your triggers."; triggersPage.planKnown = false; triggersPage.allowedKinds.Clear(); triggersPage.updateKind(); triggersPage.updateDisable(); return;
                        }
                        if (error != null) {
                            // Both labels are written only when their text differs from the error.
                            if (triggersPage.status.Text != error) { triggersPage.status.ForeColor = RalmevelUi.CoralText; triggersPage.status.Text = error; }
                            if (triggersPage.note.Text != error) { triggersPage.note.ForeColor = RalmevelUi.CoralText; triggersPage.note.Text = error; }
                            // A failed status read marks the plan unknown, clears the badge and
                            // refreshes the kinds, so plan-limited choices stay off until a read
                            // succeeds.
                            if (request.statusRead) {
                                if (triggersPage.planKnown) { triggersPage.planKnown = false; triggersPage.allowedKinds.Clear(); triggersPage.updateKind(); }
                                if (triggersPage.planText.Text != "Plan unavailable. Active event permissions must be verified before saving.") { triggersPage.planText.Text = "Plan unavailable. Active event permissions must be verified before saving."; }
                                triggersPage.planBadge.Set("", 0);
                            }
                        } else if (request.done != null) {
                            request.done(result);
                        }
                        // Status reads leave busy unchanged, so only other commands refresh the
                        // enabled state.
                        if (!request.statusRead) { triggersPage.updateDisable(); }
                    }
                }
            }

            internal sealed class BatchRequest {
                public TikTokTriggersPage triggersPage;
                public string requestContext;
                public List<KeyValuePair<string, Dictionary<string, object>>> steps;
                public Action<int, string> finished;

                /// <summary>
                /// The account context is checked before every step, so switching accounts partway
                /// stops the rest with an error. The first failure ends the loop. completed counts
                /// successful steps, and last keeps the answer of the last one.
                /// </summary>
                public void Run(object state) {
                    var answer = new BatchAnswer { batch = this, triggersPage = triggersPage };
                    foreach (var step in steps) {
                        try {
                            if (requestContext == null || requestContext != triggersPage.owner.CurrentPageAccountContext()) { throw new InvalidOperationException("Account changed. Reopen the effect manager."); }
                            answer.last = triggersPage.owner.webViewer.TikTokCommand(step.Key, step.Value); answer.completed++;
                        }
                        catch (Exception ex) { answer.error = ex.Message; break; }
                    }
                    if (triggersPage.page.IsDisposed) { return; }
                    try { triggersPage.page.BeginInvoke(new Action(answer.Apply)); }
                    catch (InvalidOperationException) { }
                }

                internal sealed class BatchAnswer {
                    public BatchRequest batch;
                    public TikTokTriggersPage triggersPage;
                    public Dictionary<string, object> last;
                    public string error;
                    public int completed;

                    /// <summary>
                    /// Clears busy whatever the outcome. On an account change, finished is not
                    /// called. Otherwise the last successful answer's status is shown even if a
                    /// later step failed, then finished gets the count and the error.
                    /// </summary>
                    public void Apply() {
                        triggersPage.busy = false;
                        if (batch.requestContext == null || batch.requestContext != triggersPage.owner.CurrentPageAccountContext()) {
                            triggersPage.owner.ApplyTikTokStatus(null); triggersPage.report("Account changed. Reopen the effect manager to refresh your triggers."); triggersPage.updateDisable(); return;
                        }
                        if (last != null) { triggersPage.showStatus(last); }
                        batch.finished(completed, error); triggersPage.updateDisable();
                    }
                }
            }
        }

        // The TikTok Sparks page: the amount each refill grants and the refill timing, both limited by the plan.
        private sealed partial class SparksPage {
            /// <summary>
            /// The stored preferences that HasDraft compares against.
            /// </summary>
            public SparksPreferences saved;
            public Panel page;
            public TableLayoutPanel root;
            public PageHeader header;
            public TableLayoutPanel body;
            public TableLayoutPanel left;
            public OverlayCard amountCard;
            public OverlayTitle amountTitle;
            public SparksAmountDisplay display;
            public NumericUpDown amount;
            public SparksStepButton minus;
            public SparksStepButton plus;
            public List<SparksChip> amountChips;
            public SparksLockStrip lockStrip;
            public Label startHelp;
            public OverlayCard refillCard;
            public OverlayTitle refillTitle;
            public OverlaySwitch enabled;
            public SparksRefillDial dial;
            public Label intervalCaption;
            public NumericUpDown interval;
            public Label minutesLabel;
            public List<SparksChip> presets;
            public Label refillHelp;
            public Panel right;
            public Panel saveRow;
            public RalmevelButton save;
            public Label status;
            /// <summary>
            /// Whether the plan lets the user choose the amount; when false the amount is locked to
            /// the plan's free value.
            /// </summary>
            public bool customAmount;
            public bool customInterval;
            public bool planKnown;
            /// <summary>
            /// The fingerprint of the plan values SyncPlan last applied; the controls are reset
            /// only when it changes.
            /// </summary>
            public string planKey;
            public string planTier;
            /// <summary>
            /// The user's own amount, kept while the plan locks the control so it can come back
            /// later.
            /// </summary>
            public int preferredAmount;
            public int preferredInterval;
            public string savedPolicyKey;
            public Func<bool> sparksDraft;
            public Action refresh;
            public Action update;
            public MainWindow form;

            public void StepDown(object s, EventArgs e) {
                // The value 10 lower goes through Fit before assignment; a NumericUpDown throws if
                // Value leaves its Minimum to Maximum range.
                amount.Value = Fit(amount, (int)amount.Value - 10);
            }

            public void StepUp(object s, EventArgs e) {
                amount.Value = Fit(amount, (int)amount.Value + 10);
            }

            /// <summary>
            /// The title takes 52 px. The amount display fills the left, and the stepper takes the
            /// right 192 px column: minus at 0, field at 44 and 104 wide, plus at 156 and 36 wide,
            /// ending at 192. Chip width is (width - 40) / 6 held within 44 to 78, so a width of
            /// 500 gives 76. The lock strip covers the chip row from 4 px above it down to the
            /// bottom, and is at least 42 px tall.
            /// </summary>
            public void LayoutAmountCard(object sender, LayoutEventArgs e) {
                Rectangle bounds = amountCard.DisplayRectangle;
                int x = bounds.X, width = bounds.Width;
                amountTitle.SetBounds(x, bounds.Y, width, 52);
                const int dialColumn = 192;
                display.SetBounds(x, bounds.Y + 56, Math.Max(120, width - dialColumn - 16), 84);
                int cluster = bounds.Right - dialColumn, clusterY = bounds.Y + 56 + 20;
                minus.SetBounds(cluster, clusterY, 36, 36);
                amount.SetBounds(cluster + 44, clusterY + 1, 104, 34);
                plus.SetBounds(cluster + 156, clusterY, 36, 36);
                int amountY = bounds.Y + 150, chipWidth = Math.Max(44, Math.Min(78, (width - 40) / 6));
                for (int i = 0; i < amountChips.Count; i++) { amountChips[i].SetBounds(x + i * (chipWidth + 8), amountY, chipWidth, 34); }
                lockStrip.SetBounds(x, amountY - 4, width, Math.Max(42, bounds.Bottom - amountY + 4));
            }

            /// <summary>
            /// The dial is 118 px, with the interval table 22 px to its right. Presets use 6
            /// columns when the table is at least 372 px wide, otherwise 3. Chip width is
            /// (tableWidth - (columns - 1) * 8) / columns held within 52 to 76; a width of 400
            /// gives 6 columns of 60. Each preset row is 42 px.
            /// </summary>
            public void LayoutRefillCard(object sender, LayoutEventArgs e) {
                Rectangle bounds = refillCard.DisplayRectangle;
                int x = bounds.X, width = bounds.Width;
                refillTitle.SetBounds(x, bounds.Y, width, 52);
                enabled.SetBounds(x, bounds.Y + 54, Math.Min(width, 320), 32);
                const int diameter = 118;
                int rowY = bounds.Y + 96;
                dial.SetBounds(x, rowY, diameter, diameter);
                int tableX = x + diameter + 22, tableWidth = Math.Max(120, bounds.Right - tableX);
                intervalCaption.SetBounds(tableX, rowY + 2, 96, 34);
                interval.SetBounds(tableX + 98, rowY + 2, 90, 34);
                minutesLabel.SetBounds(tableX + 196, rowY + 2, Math.Max(40, tableWidth - 196), 34);
                int columns = tableWidth >= 372 ? 6 : 3, chipWidth = Math.Max(52, Math.Min(76, (tableWidth - (columns - 1) * 8) / columns));
                for (int i = 0; i < presets.Count; i++) {
                    presets[i].SetBounds(tableX + i % columns * (chipWidth + 8), rowY + 50 + i / columns * 42, chipWidth, 34);
                }
                // The help text starts below whichever ends lower. Example with 6 presets in 3
                // columns: two rows give rowY + 140, below the dial's rowY + 128.
                int helpY = Math.Max(rowY + diameter + 10, rowY + 50 + (presets.Count + columns - 1) / columns * 42 + 6);
                refillHelp.SetBounds(x, helpY, width, Math.Max(20, Math.Min(44, bounds.Bottom - helpY)));
            }

            public void LayoutSaveRow(object sender, LayoutEventArgs e) {
                // Status fills the rest of the row, 16 px after the button, and is at least 20 px
                // wide.
                save.Location = new Point(0, 12); status.SetBounds(save.Right + 16, 12, Math.Max(20, saveRow.Width - save.Right - 16), save.Height);
            }

            public bool HasDraft() {
                // A locked value is compared as the preferred value rather than what the control
                // shows, so the plan's free value alone does not count as an unsaved change.
                return enabled.Checked != saved.RefillEnabled || (customAmount ? (int)amount.Value : preferredAmount) != saved.StartingSparks || (customInterval ? (int)interval.Value : preferredInterval) != saved.IntervalMinutes;
            }

            public void RefreshView() {
                // A locked amount hides the chips and shows the lock strip, whose compare link
                // appears only when the plan is known. The steppers are enabled only for a custom
                // amount that is not at its limit. Presets show as selected only while refill is
                // on. The pill follows the tier, and any known tier other than ultimate or pro
                // shows as Free.
                bool stripped = !customAmount; display.Value = (int)amount.Value; display.Locked = stripped; display.Detail = !planKnown ? "Last known amount" : (customAmount ? "Choose 50–300 on your plan" : "Free plan amount");
                foreach (SparksChip option in amountChips) { option.Visible = !stripped; option.Selected = option.Amount == (int)amount.Value; } lockStrip.Visible = stripped; lockStrip.Compare.Visible = planKnown; minus.Enabled = customAmount && amount.Value > amount.Minimum; plus.Enabled = customAmount && amount.Value < amount.Maximum;
                dial.Minutes = (int)interval.Value; dial.On = enabled.Checked; dial.Locked = !customInterval;
                foreach (SparksChip preset in presets) { preset.Selected = enabled.Checked && preset.Amount == (int)interval.Value; preset.Enabled = customInterval && enabled.Checked; }
                if (!planKnown) { header.SetPill("Plan unavailable", RalmevelUi.InsetAlt, RalmevelUi.Muted); }
                else if (planTier == "ultimate") { header.SetPill("Ultimate plan", RalmevelUi.YellowChip, RalmevelUi.Pro); }
                else if (planTier == "pro") { header.SetPill("Pro plan", RalmevelUi.DeepGreen, RalmevelUi.SelectText); }
                else { header.SetPill("Free plan", RalmevelUi.InsetAlt, RalmevelUi.Body); }
            }

            public void UpdateEditing() {
                // The interval can be edited only when the plan allows custom intervals and refill
                // is on.
                amount.Enabled = customAmount; interval.Enabled = customInterval && enabled.Checked; refresh();
            }

            public void OnSettingChanged(object s, EventArgs e) {
                // Setting changes call update, while value changes call only refresh.
                update();
            }

            public void OnValueChanged(object s, EventArgs e) {
                refresh();
            }

            public void OnIntervalValueChanged(object s, EventArgs e) {
                refresh();
            }

            public void SyncPlan() {
                // The plan is read only when the form's status is available and holds a "plan"
                // dictionary. It counts as known only when both custom flags are booleans.
                object value; Dictionary<string, object> plan = form.currentTikTokStatusAvailable && form.currentTikTokStatus != null && form.currentTikTokStatus.TryGetValue("plan", out value) ? value as Dictionary<string, object> : null;
                bool known = plan != null && PlanValue(plan, "sparksCustomAmount") is bool && PlanValue(plan, "sparksCustomInterval") is bool;
                bool customA = known && TikFlag(plan, "sparksCustomAmount"), customI = known && TikFlag(plan, "sparksCustomInterval");
                // Without a known plan the free values default to 50 Sparks and 120 minutes. Both
                // are then clamped to 50–300 and 15–120.
                int freeAmount = known ? PlanNumber(plan, "sparksFreeAmount") : 50;
                int freeInterval = known ? PlanNumber(plan, "sparksFreeIntervalMinutes") : 120;
                freeAmount = Math.Max(50, Math.Min(300, freeAmount)); freeInterval = Math.Max(15, Math.Min(120, freeInterval));
                planTier = known ? Convert.ToString(PlanValue(plan, "tier")) : null;
                // For example, "True:False:False:50:120" for a known plan with both values locked.
                string key = known + ":" + customA + ":" + customI + ":" + freeAmount + ":" + freeInterval;
                if (key != planKey) {
                    // The current custom values are saved before the flags change, since
                    // afterwards the controls would hold the plan's free values instead of the
                    // user's.
                    if (customAmount) { preferredAmount = (int)amount.Value; } if (customInterval) { preferredInterval = (int)interval.Value; }
                    customAmount = customA; customInterval = customI; planKnown = known; planKey = key;
                    // With an unknown plan the controls keep their current values.
                    if (known) { amount.Value = Fit(amount, customAmount ? preferredAmount : freeAmount); interval.Value = Fit(interval, customInterval ? preferredInterval : freeInterval); }
                }
                // 120 minutes reads "2 hours (120 minutes)", and 45 reads "45 minutes".
                string cadence = freeInterval == 120 ? "2 hours (120 minutes)" : freeInterval + " minutes";
                startHelp.Text = !known ? "Plan unavailable. Showing last known or saved values; custom settings are kept. Editing resumes once your plan is verified." : customAmount ? "Pro and Ultimate: choose 50–300 Sparks." : "Free plan: " + freeAmount + " Sparks every " + (freeInterval == 120 ? "2 hours" : freeInterval + " minutes") + ". Pro and Ultimate choose 50–300 Sparks and 15–120 minutes. Your saved custom choices are kept.";
                refillHelp.Text = !known ? "Refill editing resumes when your plan is verified. Saved preferences and current refill deadlines stay unchanged." : customInterval ? "Any whole number from 15 to 120 minutes. Changes apply after each viewer's next claim; current timers keep their deadline." : "Free refills become ready every " + cadence + ". Pro and Ultimate can choose the interval.";
                // Runs on every call, even when the plan key is unchanged, so new help text and
                // tier reach the view.
                update();
            }
        }
    }
}

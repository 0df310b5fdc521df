/*
 * Runs the game-session half of the main form: it starts and stops a session, keeps the viewer web
 * session in step with the game connector, loads connector plugins and the effect catalog, and
 * owner-draws the effect list. StartSession sets sessionRequested, bumps sessionGeneration and
 * starts the core connection, then UpdateConnection and SyncSessionConnection start the viewer
 * once the connector reports Connected. SyncSessionConnection stops the session through
 * StopSessionWithMessage whenever the connector, game, access or session id drifts.
 * StopSessionWithMessage is the shared teardown, and the stoppingSession flag turns away
 * re-entrant calls made while it runs. UpdateWebStatusTone then rebuilds the status pill and
 * button states from these flags, and LoadCatalog uses a fingerprint to skip rebuilding unchanged
 * effect lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Theme.DarkTitleBar needs the native window handle, so it runs here after the base class
        /// has created it; a recreated handle passes through this override again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.DarkTitleBar(this.Handle);
        }

        void UpdateWebStatusTone()
        {
            // A null status is treated as OFFLINE, which counts as a problem below and suppresses
            // the yellow paused tone.
            string status = webViewer.Status ?? "OFFLINE";
            bool online = core.OnlineAccessAllowed;
            bool problem = status == "OFFLINE";
            webStatus.ForeColor = !problem && webViewer.Paused ? RalmevelUi.Yellow : RalmevelUi.Soft;
            webStatus.Text = SessionLine();

            // Stopping means the user no longer requests a session but the viewer is still
            // running, as happens while webViewer.End is still finishing.
            bool stopping = !sessionRequested && webViewer.IsRunning;
            if (sessionPill != null)
            {
                // The checks are a priority order and the first match wins. For example, a running
                // viewer with no request shows Stopping even when online access is paused. With a
                // request, a started web session, status "ONLINE" and no pause, the pill reads
                // Live. Any status string not handled here is shown through Sentence.
                if (stopping)
                    sessionPill.Set("Stopping", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else if (!online)
                    sessionPill.Set("Access paused", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else if (!sessionRequested)
                    sessionPill.Set("Stopped", RalmevelUi.Edge, RalmevelUi.Soft);
                else if (!sessionWebStarted)
                    sessionPill.Set("Connecting game", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else if (problem || status == "CONNECTING")
                    sessionPill.Set("Connecting viewers", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else if (webViewer.Paused)
                    sessionPill.Set("Paused", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else if (status == "ONLINE")
                    sessionPill.Set("Live", RalmevelUi.SelectFill, RalmevelUi.SelectText);
                else
                    sessionPill.Set(Sentence(status), RalmevelUi.YellowChip, RalmevelUi.Yellow);
                // The pill's text and width can change, so its parent is laid out again.
                if (sessionPill.Parent != null) sessionPill.Parent.PerformLayout();
            }

            // These conditions mirror the early returns in StartSession, so Start is only
            // clickable when a call would actually begin a session.
            webStart.Enabled = online && core.Connector != null && !sessionRequested && !stoppingSession && !webViewer.IsRunning;
            // Stop stays enabled while any piece is still live: a pending request, an enabled
            // connection, an active or running viewer. This lets leftovers be torn down.
            webStop.Enabled = sessionRequested || core.ConnectionEnabled || webViewer.SessionActive || webViewer.IsRunning;
            if (pauseButton != null)
            {
                // SessionActive is only set true by SyncSessionConnection after the game connects,
                // so pausing is unavailable while connecting.
                pauseButton.Enabled = sessionRequested && webViewer.SessionActive;
                pauseButton.Variant = webViewer.Paused ? RalmevelButton.Kind.Primary : RalmevelButton.Kind.Secondary;
                pauseButton.Text = webViewer.Paused ? "Resume viewer effects" : "Pause viewer effects";
            }
            bool hasViewer = !string.IsNullOrEmpty(webViewer.ViewerUrl);
            foreach (RalmevelButton button in new RalmevelButton[] { copyLinkButton, openPageButton })
                if (button != null) button.Enabled = hasViewer;
            // While openingViewerPage is set, the open-page button stays disabled even when a
            // viewer URL exists.
            if (openPageButton != null && openingViewerPage) openPageButton.Enabled = false;
            if (qrButton != null) qrButton.Enabled = !string.IsNullOrEmpty(webViewer.QrUrl);
            RefreshRalmevel();
        }

        /// <summary>
        /// Begins a session only if none is requested, running or stopping; each blocked case
        /// leaves a note in sessionNote for the status line instead of throwing.
        /// </summary>
        void StartSession()
        {
            if (closing || stoppingSession || sessionRequested || webViewer.IsRunning) return;
            // A profile sync that is present but not ready blocks the start, and its own status
            // text is shown.
            if (webViewer.ProfileSync != null && !webViewer.ProfileSync.Ready)
            {
                sessionNote = webViewer.ProfileSync.Status;
                UpdateWebStatusTone();
                return;
            }
            if (!core.OnlineAccessAllowed)
            {
                sessionNote = core.OnlineAccessReason;
                UpdateWebStatusTone();
                return;
            }
            Contracts.IGameConnector selected = core.Connector;
            if (selected == null)
            {
                sessionNote = "Choose a game, then start the session.";
                UpdateWebStatusTone();
                return;
            }

            // A new generation number marks this session apart from earlier ones;
            // SyncSessionConnection copies it into establishedSessionGeneration once the game is
            // connected.
            System.Threading.Interlocked.Increment(ref sessionGeneration);
            sessionNote = null;
            sessionNativeId = null;
            // SyncSessionConnection compares core.Connector to this reference and stops the
            // session if a different connector instance becomes current.
            sessionConnector = selected;
            sessionRequested = true;
            sessionWebStarted = false;
            // With hadGameConnection false, early non-connected phases are waited out rather than
            // treated as a disconnect.
            hadGameConnection = false;
            webViewer.SessionActive = false;
            webViewer.Paused = false;
            playerRefresh.Start();
            try
            {
                // UpdateConnection pushes the current state and calls SyncSessionConnection
                // itself, but it returns early when the game id does not match, so the explicit
                // call afterwards still reconciles the session.
                core.StartConnection();
                UpdateConnection(selected.Connection);
                SyncSessionConnection();
            }
            catch (Exception exception)
            {
                // Teardown runs first; its finally block refreshes the connection labels, so ERROR
                // and the message are written afterwards to remain visible.
                string message = "Could not start the session: " + exception.GetBaseException().Message;
                StopSessionWithMessage(message);
                connection.Text = "ERROR";
                connectionDetail.Text = message;
                AddEvent("ERROR", message);
            }
            UpdateWebStatusTone();
        }

        /// <summary>
        /// Ordinary user stop, with the default note shown in the status line.
        /// </summary>
        void StopSession() { StopSessionWithMessage("Session stopped. Start session when you're ready."); }

        void StopSessionWithMessage(string message)
        {
            // Re-entrant calls during teardown, for example from UpdateConnection or
            // SyncSessionConnection, return here.
            if (stoppingSession) return;
            stoppingSession = true;
            // Bumping the generation again separates anything tied to the ending session from a
            // later one.
            System.Threading.Interlocked.Increment(ref sessionGeneration);
            sessionRequested = false;
            sessionWebStarted = false;
            sessionConnector = null;
            sessionNativeId = null;
            hadGameConnection = false;
            sessionNote = message;
            webViewer.SessionActive = false;

            // End the viewer session before stopping the game connection.
            try
            {
                // The viewer session ends before the game connection stops. Each step logs its own
                // failure as WARN, and the finally chain ensures StopConnection and the flag reset
                // run even if the viewer step fails.
                try { webViewer.End(); }
                catch (Exception exception) { AddEvent("WARN", "Viewer session cleanup: " + exception.GetBaseException().Message); }
            }
            finally
            {
                try { core.StopConnection(); }
                catch (Exception exception) { AddEvent("WARN", "Game connection cleanup: " + exception.GetBaseException().Message); }
                finally
                {
                    // The flag is cleared before the UI refresh because webStart.Enabled requires
                    // !stoppingSession.
                    stoppingSession = false;
                    // The player refresh keeps running while the viewer is still shutting down and
                    // stops once it is not running.
                    if (webViewer.IsRunning) playerRefresh.Start(); else playerRefresh.Stop();
                    if (core.Connector != null) UpdateConnection(core.Connector.Connection);
                    UpdateWebStatusTone();
                }
            }
        }

        /// <summary>
        /// Reconciles an active request with the connector's live state. Every mismatch ends in
        /// StopSessionWithMessage, and the viewer web session is started only after the game is
        /// connected.
        /// </summary>
        void SyncSessionConnection()
        {
            // Nothing is reconciled while the form is closing, during teardown, or when no session
            // is requested.
            if (closing || stoppingSession || !sessionRequested) return;
            Contracts.IGameConnector current = core.Connector;
            if (!core.OnlineAccessAllowed)
            {
                StopSessionWithMessage(core.OnlineAccessReason);
                return;
            }
            // The session is tied to the exact connector instance and game chosen at start;
            // switching either, or turning the connection off, ends it.
            if (current == null || !ReferenceEquals(current, sessionConnector)
                || current.Descriptor.GameId != selectedGameId
                || !core.ConnectionEnabled)
            {
                StopSessionWithMessage("Game connection stopped. Start session to connect again.");
                return;
            }

            Contracts.ConnectionInfo state = current.Connection;
            bool connected = state != null && state.Phase == Contracts.ConnectionPhase.Connected;
            // Before the first Connected phase this is just connecting and returns quietly; after
            // it, losing the connection stops the session.
            if (!connected)
            {
                if (hadGameConnection)
                    StopSessionWithMessage("Game disconnected. Session stopped; start it again when the game is ready.");
                return;
            }
            // The first Connected state records its SessionId. For example, after recording "A", a
            // later Connected state reporting "B" is a different game session and stops this one.
            if (hadGameConnection && !string.IsNullOrEmpty(sessionNativeId)
                && !string.Equals(sessionNativeId, state.SessionId, StringComparison.Ordinal))
            {
                StopSessionWithMessage("The game session changed. Start session to connect again.");
                return;
            }
            hadGameConnection = true;
            sessionNativeId = state.SessionId;
            // This publishes the current generation as the one that reached a connected game.
            System.Threading.Volatile.Write(ref establishedSessionGeneration, sessionGeneration);
            // The viewer web session is started at most once per session request, guarded by
            // sessionWebStarted.
            if (!sessionWebStarted)
            {
                if (webViewer.IsRunning)
                {
                    // Do not start a second viewer session while the
                    // previous one is still stopping.
                    StopSessionWithMessage("The previous session is still stopping. Start again when it finishes.");
                    return;
                }
                sessionWebStarted = true;
                webViewer.SessionActive = true;
                try { webViewer.Start(); }
                catch (Exception ex) { StopSessionWithMessage("Could not connect viewers: " + ex.GetBaseException().Message); return; }
            }
            // This catches a viewer that started but is no longer running, and also a Start call
            // that returned without running.
            if (!webViewer.IsRunning)
                StopSessionWithMessage("Viewer connection stopped. Check your connection, then start the session again.");
        }

        /// <summary>
        /// Builds one underline header per tab page in the strip. Clicking a header selects its
        /// page, and sync marks the header whose index equals tabs.SelectedIndex as active.
        /// </summary>
        void BuildLogTabs(TabStrip bar, TabControl tabs)
        {
            List<UnderlineTab> headers = new List<UnderlineTab>();
            foreach (TabPage page in tabs.TabPages)
            {
                UnderlineTab header = new UnderlineTab { Text = page.Text, AccessibleName = page.Text };
                header.Click += (s, e) => { tabs.SelectedTab = page; };
                headers.Add(header);
                bar.Controls.Add(header);
            }
            // The last header loses its margin so the strip has no trailing gap.
            if (headers.Count > 0) headers[headers.Count - 1].Margin = Padding.Empty;
            Action sync = () => { for (int i = 0; i < headers.Count; i++) headers[i].Active = i == tabs.SelectedIndex; };
            tabs.SelectedIndexChanged += (s, e) => { sync(); };
            // The initial call marks the already selected tab before any change event fires.
            sync();
        }

        /// <summary>
        /// Only the default Control background is replaced, so colors set explicitly elsewhere are
        /// kept; buttons are excluded here and styled by StyleThemeTree instead.
        /// </summary>
        static void ApplyDarkTheme(Control root)
        {
            if (!(root is Button) && root.BackColor == SystemColors.Control) root.BackColor = Theme.Shell;
            root.ForeColor = Theme.Ink;
            StyleThemeTree(root);
        }

        /// <summary>
        /// Restyles a control by type unless Theme.IsLocked says otherwise. The recursion still
        /// descends into the children of locked controls.
        /// </summary>
        static void StyleThemeTree(Control control)
        {
            if (!Theme.IsLocked(control))
            {
                TabPage tab = control as TabPage;
                if (tab != null) { tab.UseVisualStyleBackColor = false; tab.BackColor = Theme.Panel; }
                if (control is TextBox || control is ComboBox || control is NumericUpDown || control is ListBox)
                { control.BackColor = Theme.FieldBg; control.ForeColor = Theme.Ink; }
                TextBox text = control as TextBox;
                // Only the Fixed3D border is flattened; None stays as it is.
                if (text != null && text.BorderStyle == BorderStyle.Fixed3D) text.BorderStyle = BorderStyle.FixedSingle;
                NumericUpDown numeric = control as NumericUpDown;
                if (numeric != null) { numeric.BorderStyle = BorderStyle.FixedSingle; PageKit.DarkArrows(numeric); }
                ComboBox combo = control as ComboBox;
                if (combo != null) combo.FlatStyle = FlatStyle.Flat;
                Button button = control as Button;
                if (button != null) Theme.Secondary(button);
            }
            foreach (Control child in control.Controls) StyleThemeTree(child);
        }

        void DiscoverConnectors()
        {
            // Connectors are looked for in a "connectors" folder beside the executable.
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connectors");
            HashSet<string> ids = new HashSet<string>();
            bool builtInFailed = false;
            connectorDiscoveryIssue = null;
            // The folder is created if missing so the file listing below does not fail on a fresh
            // install.
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            // Load only an explicit allow-list so extra local DLLs are ignored.
            foreach (string file in Directory.GetFiles(directory, "*.dll"))
            {
                if (!string.Equals(Path.GetFileName(file), "ViewerControl.Dusklight.dll", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    Assembly assembly = Updates.DesktopUpdateBootstrap.LoadConnector(
                        AppDomain.CurrentDomain.BaseDirectory, file);
                    foreach (Type type in assembly.GetExportedTypes())
                    {
                        // Only concrete exported types that implement IGameConnector and have a
                        // public parameterless constructor are instantiated.
                        if (!typeof(Contracts.IGameConnector).IsAssignableFrom(type)
                            || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                            continue;
                        // The instance exists only to read its descriptor and is disposed right
                        // away; the list entry keeps the Type, not the instance.
                        using (Contracts.IGameConnector candidate = (Contracts.IGameConnector)Activator.CreateInstance(type))
                        {
                            Contracts.GameDescriptor descriptor = candidate.Descriptor;
                            // Only the Twilight Princess connector is offered.
                            if (descriptor != null && descriptor.GameId != "twilight_princess_dusklight")
                                continue;
                            // A missing descriptor, a blank id or a repeated id throws, and the
                            // catch marks the load as failed.
                            if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.GameId) || !ids.Add(descriptor.GameId))
                                throw new InvalidOperationException("Invalid or duplicate game connector ID.");
                            games.Items.Add(new ConnectorEntry { Type = type, Descriptor = descriptor });
                            AddEvent("INFO", "Loaded connector: " + descriptor.GameId + " from " + Path.GetFileName(file));
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failed load sets this flag so the final message can tell a broken
                    // connector from a missing one.
                    builtInFailed = true;
                    AddEvent("ERROR", "Connector discovery: " + Path.GetFileName(file) + " — " + exception.GetBaseException().Message);
                }
            }
            if (games.Items.Count > 0)
            {
                // VIEWER_LINK_START_GAME can preselect a game by id; with no match, or the
                // variable unset, the first entry is chosen.
                string preferred = Environment.GetEnvironmentVariable("VIEWER_LINK_START_GAME");
                int select = 0;
                for (int i = 0; i < games.Items.Count; i++)
                    if (((ConnectorEntry)games.Items[i]).Descriptor.GameId == preferred) { select = i; break; }
                games.SelectedIndex = select;
            }
            else
            {
                // Without this the page would keep waiting for a connector
                // that never loads.
                connectorDiscoveryIssue = builtInFailed
                    ? "Twilight Princess could not be loaded. Check Logs for details or download Viewer Link again."
                    : "Twilight Princess support is missing. Extract the complete Viewer Link download, then reopen it.";
                // The message depends on whether the allowed DLL was found but failed, or was
                // absent.
                connectionDetail.Text = connectorDiscoveryIssue;
            }
            AddEvent("INFO", "Session journal: " + core.LogFile);
        }

        /// <summary>
        /// Clears all game-specific state before a connector is prepared. populating is held true
        /// while the lists are emptied, the same flag LoadCatalog sets around its category rebuild.
        /// </summary>
        void ResetGamePanel()
        {
            populating = true;
            selectedTarget = "host";
            allEffects.Clear();
            effectSelector.Items.Clear();
            categories.Items.Clear();
            search.Clear();
            ClearParameters();
            schemaValid = false;
            parameterFields = new List<Core.ParameterField>();
            selectionDescription.Text = "Loading effects...";
            effectCount.Text = "Loading effects...";
            catalogError = null;
            // Clearing the loaded flag and fingerprint makes the next LoadCatalog rebuild the
            // lists instead of skipping them as unchanged.
            catalogLoaded = false;
            catalogFingerprint = null;
            paintedPreferences.Clear();
            command.Clear();
            response.Clear();
            sendEffect.Enabled = false;
            requestState.Text = "No effect requested for this game.";
            requestState.ForeColor = Theme.Ink2;
            connection.Text = "Disconnected";
            connectionDetail.Text = "Preparing selected connector...";
            populating = false;
            if (categoryChips != null) categoryChips.RefreshChips();
            if (effectsCard != null)
            { effectsCard.PerformLayout(); }
        }

        /// <summary>
        /// Loads a connector's catalog, filters and validates it, and rebuilds the category and
        /// effect lists. Any failure leaves the effect list empty with the error text shown and
        /// sending disabled.
        /// </summary>
        void LoadCatalog(Contracts.IGameConnector connector)
        {
            try
            {
                Contracts.IEffectCatalogProvider rich = connector as Contracts.IEffectCatalogProvider;
                // A connector that also implements IEffectCatalogProvider supplies its catalog
                // through GetEffectCatalog; others use GetAvailableEffects.
                IList<Contracts.EffectDefinition> catalog = rich == null
                    ? connector.GetAvailableEffects()
                    : rich.GetEffectCatalog();

                // Overlay the live availability from the connected game onto
                // copies of the connector's static catalog.
                if (rich != null && core.ConnectionEnabled
                    && connector.Connection != null
                    && connector.Connection.Phase == Contracts.ConnectionPhase.Connected)
                {
                    // Repeated effect ids make ToDictionary throw, which the catch reports as a
                    // catalog failure.
                    Dictionary<string, Contracts.EffectDefinition> live = connector.GetAvailableEffects()
                        .ToDictionary(x => x.EffectId);
                    System.Web.Script.Serialization.JavaScriptSerializer copier
                        = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                    catalog = catalog.Select(item =>
                    {
                        // A JSON round trip copies each entry, so the availability overrides land
                        // on copies rather than on the objects the connector returned;
                        // MaxJsonLength allows 4 × 1024 × 1024 = 4,194,304 characters.
                        Contracts.EffectDefinition copy = copier.Deserialize<Contracts.EffectDefinition>(copier.Serialize(item));
                        Contracts.EffectDefinition current;
                        if (live.TryGetValue(item.EffectId, out current))
                        {
                            copy.Available = current.Available;
                            copy.AvailabilityStatus = current.AvailabilityStatus;
                            copy.UnavailableReason = current.UnavailableReason;
                        }
                        else
                        {
                            // Effects in the static catalog but absent from the live list are
                            // shown as unavailable.
                            copy.Available = false;
                            copy.AvailabilityStatus = "unavailable";
                            copy.UnavailableReason = "Not currently available in the connected game.";
                        }
                        return copy;
                    }).ToList();
                }
                // Admin-only and developer-only entries are never listed.
                if (catalog != null)
                    catalog = catalog.Where(x => x == null || (!x.AdminOnly && !x.DeveloperOnly)).ToList();
                // Filtering skips a null catalog, so the null case is rejected here.
                if (catalog == null) throw new InvalidDataException("Connector returned a null catalog.");
                System.Web.Script.Serialization.JavaScriptSerializer fingerprintSerializer
                    = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                // Sorting by EffectId first means a pure reordering gives the same fingerprint,
                // while changed availability fields give a new one.
                string fingerprint = fingerprintSerializer.Serialize(catalog.OrderBy(x => x == null ? "" : x.EffectId).ToList());
                if (catalogLoaded && catalogFingerprint == fingerprint) return; // avoid filter flicker on status refreshes
                HashSet<string> ids = new HashSet<string>();
                foreach (Contracts.EffectDefinition effect in catalog)
                {
                    // One bad entry fails the whole catalog: no null, blank id, duplicate id, or
                    // blank name, description or category is accepted.
                    if (effect == null || string.IsNullOrWhiteSpace(effect.EffectId) || !ids.Add(effect.EffectId)
                        || string.IsNullOrWhiteSpace(effect.DisplayName) || string.IsNullOrWhiteSpace(effect.Description)
                        || string.IsNullOrWhiteSpace(effect.Category))
                        throw new InvalidDataException("Effect metadata is missing or contains duplicate IDs.");
                }
                // The selected category is remembered across rebuilds.
                string previousCategory = categories.SelectedItem as string;
                allEffects.Clear();
                allEffects.AddRange(catalog.OrderBy(x => x.Category).ThenBy(x => x.DisplayName));
                catalogFingerprint = fingerprint;
                paintedPreferences.Clear();
                populating = true;
                categories.Items.Clear();
                categories.Items.Add("All");
                foreach (string category in allEffects.Select(x => x.Category).Distinct())
                    categories.Items.Add(category);
                // If the remembered category no longer exists, the selection falls back to All at
                // index 0.
                categories.SelectedIndex = categories.Items.Contains(previousCategory ?? "") ? categories.Items.IndexOf(previousCategory) : 0;
                populating = false;
                catalogError = null;
                catalogLoaded = true;
                FilterEffects();
                effectSelector.Enabled = allEffects.Count > 0;
            }
            catch (Exception exception)
            {
                string message = "Failed to load " + connector.Descriptor.DisplayName + " effects: " + exception.GetBaseException().Message;
                // Details are logged only when the message differs from the last failure, so
                // repeated refreshes of a broken catalog do not flood the log.
                if (catalogError != message)
                {
                    AddEvent("ERROR", exception.ToString());
                    try
                    {
                        // The full exception is also appended to logs/catalog-errors.log; I/O and
                        // permission errors are ignored.
                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "catalog-errors.log"),
                            DateTime.UtcNow.ToString("o") + " " + connector.Descriptor.GameId + Environment.NewLine + exception + Environment.NewLine);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                populating = false;
                catalogLoaded = false;
                catalogError = message;
                allEffects.Clear();
                effectSelector.Items.Clear();
                ClearParameters();
                schemaValid = false;
                sendEffect.Enabled = false;
                effectSelector.Enabled = false;
                selectionDescription.Text = message;
                effectCount.Text = "Catalog unavailable";
            }
            // A valid but empty catalog gets its own text instead of the error text.
            if (allEffects.Count == 0 && catalogError == null)
            { effectCount.Text = "0 effects"; selectionDescription.Text = "No effects available."; }
            if (categoryChips != null) categoryChips.RefreshChips();
            if (effectsCard != null) { effectsCard.PerformLayout(); }
            RefreshGameCard();
        }

        /// <summary>
        /// Owner-draws an effect row: a rounded background with a green outline when selected, a
        /// duration pill and price at the right, and art, name and category at the left.
        /// </summary>
        void DrawEffect(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= effectSelector.Items.Count) return;
            Contracts.EffectDefinition effect = ((EffectEntry)effectSelector.Items[e.Index]).Definition;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool live = core.ConnectionEnabled && core.Connector != null && core.Connector.Connection != null
                && core.Connector.Connection.Phase == Contracts.ConnectionPhase.Connected;
            // Effects are dimmed only while a game is live; offline, every name uses the normal
            // color.
            bool unavailable = live && !effect.Available;
            Graphics graphics = e.Graphics;
            Rectangle bounds = e.Bounds;
            using (SolidBrush backdrop = new SolidBrush(effectSelector.BackColor))
                graphics.FillRectangle(backdrop, bounds);
            // Rows are drawn 4 px shorter than their bounds to leave a gap between them, with a
            // minimum height of 10.
            Rectangle row = new Rectangle(bounds.X, bounds.Y, bounds.Width, Math.Max(10, bounds.Height - 4));
            // The graphics state is saved because Smooth changes rendering settings; it is
            // restored before the text is drawn.
            GraphicsState state = graphics.Save();
            RalmevelUi.Smooth(graphics);
            RalmevelUi.Fill(graphics, row, 14, selected ? RalmevelUi.SelectFill : RalmevelUi.Inset);
            if (selected)
                RalmevelUi.Stroke(graphics, new RectangleF(row.X + 1, row.Y + 1, row.Width - 2, row.Height - 2), 13, RalmevelUi.Green, 2f);

            int version = webViewer.Settings.Revision;
            // Preferences are cached per effect and dropped whenever the settings revision
            // changes.
            if (paintedSettingsVersion != version) { paintedPreferences.Clear(); paintedSettingsVersion = version; }
            EffectPreferences saved;
            if (!paintedPreferences.TryGetValue(effect.EffectId, out saved))
                paintedPreferences[effect.EffectId] = saved = webViewer.Settings.Read(selectedGameId, effect);
            int duration = StreamerSettings.Duration(effect, saved.Parameters);

            // duration pill, then price between name and card edge.
            Font pillFont = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 12);
            // Durations are in milliseconds. For example, 1500 gives "1.5s" and 2000 gives "2s";
            // zero or a negative value gives "N/A" with no pill fill.
            string durationText = duration > 0 ? (duration / 1000.0).ToString("0.###") + "s" : "N/A";
            int pillWidth = RalmevelUi.Width(durationText, pillFont, 0) + 14;
            int priceRight = row.Right - 12;
            // The pill is 22 px tall, vertically centered, and ends 12 px in from the row's right
            // edge.
            Rectangle pillRect = new Rectangle(priceRight - pillWidth, row.Y + (row.Height - 22) / 2, pillWidth, 22);
            if (duration > 0)
                RalmevelUi.Fill(graphics, pillRect, 11, Color.FromArgb(33, RalmevelUi.Yellow));
            graphics.Restore(state);
            RalmevelUi.Line(graphics, durationText, pillFont, duration > 0 ? RalmevelUi.Yellow : RalmevelUi.Muted, pillRect, 0, false, true);
            Font priceFont = RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 12);
            string priceText = saved.Price + " Sparks";
            int priceWidth = RalmevelUi.Width(priceText, priceFont, 0);
            // The price's right edge sits a fixed 60 px left of the pill's right edge. For
            // example, with row.Right 400, priceRight is 388 and the price ends at x 328.
            int priceSlot = priceRight - 50 - 10;
            RalmevelUi.Line(graphics, priceText, priceFont, RalmevelUi.Muted, new Rectangle(priceSlot - priceWidth, row.Y, priceWidth, row.Height), 0, false, false);

            // art square, name + category
            Image art = EffectArt.Get(effect.DisplayName, effect.EffectId, effect.Category, 36);
            // The art is 36 px square at x+8, so the text starts at 8 + 36 + 10 = 54.
            if (art != null) graphics.DrawImage(art, new Rectangle(row.X + 8, row.Y + (row.Height - 36) / 2, 36, 36));
            int textLeft = row.X + 54;
            int textWidth = Math.Max(10, priceSlot - priceWidth - 10 - textLeft);
            bool hasCategory = !string.IsNullOrEmpty(effect.Category);
            // A name and category block is 18 + 15 = 33 px tall, and a name alone is 18 px; either
            // is centered vertically.
            int blockTop = hasCategory ? row.Y + (row.Height - 33) / 2 : row.Y + (row.Height - 18) / 2;
            RalmevelUi.Line(graphics, effect.DisplayName, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14), unavailable ? RalmevelUi.Soft : RalmevelUi.Cream,
                new Rectangle(textLeft, blockTop, textWidth, 18), 0, false, false);
            if (hasCategory)
                RalmevelUi.Line(graphics, effect.Category, RalmevelUi.FontOf(RalmevelFace.BodyBold, 11.5f), RalmevelUi.Muted,
                    new Rectangle(textLeft, blockTop + 18, textWidth, 15), 0, false, false);
        }

        void ClearParameters()
        {
            ShowAmountRow(false);
            playerTargets = null;
            // The controls are copied to an array first because disposing one removes it from the
            // collection being enumerated.
            foreach (Control control in parametersPanel.Controls.Cast<Control>().ToArray()) control.Dispose();
            parametersPanel.Controls.Clear();
            enumEditors.Clear();
            integerEditors.Clear();
        }

        /// <summary>
        /// Applies a connection update for the selected game. Updates for another game are ignored.
        /// It reconciles the session, refreshes labels and the catalog, and recomputes whether an
        /// effect can be sent.
        /// </summary>
        void UpdateConnection(Contracts.ConnectionInfo value)
        {
            if (value == null) value = new Contracts.ConnectionInfo { GameId = selectedGameId, Phase = Contracts.ConnectionPhase.Disconnected };
            if (value.GameId != selectedGameId || core.Connector == null || core.Connector.Descriptor.GameId != selectedGameId) return;
            // The connector's own current state takes precedence over the passed value, and it is
            // read again after SyncSessionConnection, which may have stopped the session.
            value = core.Connector.Connection ?? value;
            SyncSessionConnection();
            value = core.Connector.Connection ?? value;
            cancelTimed.Enabled = core.ConnectionEnabled && value.Phase == Contracts.ConnectionPhase.Connected;
            // Clear spawns requires cancelTimed's conditions, the dusklight game, and a live
            // available effect with that id.
            clearSpawns.Enabled = cancelTimed.Enabled && selectedGameId == "twilight_princess_dusklight"
                && core.Connector.GetAvailableEffects().Any(x => x.EffectId == "tp_clear_all_spawns" && x.Available);
            connection.Text = core.ConnectionEnabled ? value.Phase.ToString().ToUpperInvariant() : "CONNECTION OFF";
            UpdateConnectionGlow(value);
            connectionDetail.Text = !core.ConnectionEnabled ? "Connection is OFF. Choose a game, then press Start session."
                : value.Message + (value.Phase == Contracts.ConnectionPhase.Connected
                    ? "  Mod " + value.ModVersion + " · session " + Short(value.SessionId) : "");
            // Send is disabled while the catalog reloads and re-enabled below only if every
            // condition holds.
            sendEffect.Enabled = false;
            LoadCatalog(core.Connector);
            UpdateSelectionDescription();
            effectSelector.Invalidate();
            EffectEntry selectedEffect = effectSelector.SelectedItem as EffectEntry;
            sendEffect.Enabled = core.OnlineAccessAllowed && core.ConnectionEnabled && value.Phase == Contracts.ConnectionPhase.Connected
                && schemaValid && selectedEffect != null && selectedEffect.Definition.Available;
            UpdateWebStatusTone();
        }

        /// <summary>
        /// Patches availability on the existing allEffects entries in place, without the rebuild or
        /// fingerprint check that LoadCatalog does. It runs only while the connection is enabled
        /// and connected.
        /// </summary>
        void RefreshEffectAvailability() {
            // Snapshot the connector once.
            Contracts.IGameConnector connector = core.Connector;
            if (!core.ConnectionEnabled
                || connector == null
                || connector.Connection == null
                || connector.Connection.Phase != Contracts.ConnectionPhase.Connected) return;
            Dictionary<string, Contracts.EffectDefinition> available = connector.GetAvailableEffects().ToDictionary(x => x.EffectId);
            bool changed = false;
            foreach (Contracts.EffectDefinition current in allEffects) {
                Contracts.EffectDefinition now;
                if (available.TryGetValue(current.EffectId, out now)) {
                    changed |= current.Available != now.Available || current.AvailabilityStatus != now.AvailabilityStatus || current.UnavailableReason != now.UnavailableReason;
                    current.Available = now.Available;
                    current.AvailabilityStatus = now.AvailabilityStatus;
                    current.UnavailableReason = now.UnavailableReason;
                } else {
                    // Never leave a stale "available" state when a catalog
                    // shrinks mid-session.
                    changed |= current.Available;
                    current.Available = false;
                    current.UnavailableReason = "Not currently available in the connected game.";
                }
            }
            EffectEntry selected = effectSelector.SelectedItem as EffectEntry;
            // Connection enabled and connected is already ensured by the early return, so it is
            // not checked again here.
            sendEffect.Enabled = core.OnlineAccessAllowed && schemaValid && selected != null
                && selected.Definition.Available;
            // The description and list are repainted only when some entry's availability actually
            // changed.
            if (changed) { UpdateSelectionDescription(); effectSelector.Invalidate(); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
    // The shell around the pages: sidebar, notices, event log and mascot, and the dashboard's
    // effect test, live activity and viewer avatars, plus the effect manager's profile and price
    // tools.
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Runs an action on the UI thread. Callbacks from worker and event threads come through
        /// here; one that arrives while the window is closing, or before it has a handle, is
        /// dropped.
        /// </summary>
        private void Ui(Action action)
        {
            if (IsDisposed || closing || !IsHandleCreated) return;
            try
            {
                BeginInvoke((Action)delegate
                {
                    if (!closing && !IsDisposed) action();
                });
            }
            catch (InvalidOperationException) { }
        }

        private void AddEvent(string level, string message)
        {
            AddEventFrom(level, message, null);
        }

        /// <summary>
        /// Adds a line to the event log. The source ("Web", "Game", "Account") is kept in the
        /// row's Tag, which the logs page reads before guessing one from the text.
        /// </summary>
        private void AddEventFrom(string level, string message, string source)
        {
            ListViewItem item = new ListViewItem(new[] { DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), level ?? "", message ?? "" });
            item.Tag = source;
            events.Items.Add(item);
            Theme.FitColumn(events, item);
            if (logRows != null) logRows.RefreshRows();
            NoteLogEvent(level, message);
        }

        /// <summary>
        /// Shows the notice card at the top of the sidebar's cards. It stays for the notice timer's
        /// 20 seconds, until it is closed, or until the logs page is opened.
        /// </summary>
        private void ShowNotice(string caption, string title, string message, Color accent)
        {
            if (noticeCard == null) return;
            noticeCard.Caption = caption;
            noticeCard.CaptionInk = accent;
            noticeCard.Title = title;
            noticeCard.Detail = message;
            noticeShown = true;
            // Restarted, so a newer notice gets its full time.
            noticeTimer.Stop();
            noticeTimer.Start();
            RefreshShellStatus();
        }

        private void HideNotice()
        {
            noticeShown = false;
            noticeTimer.Stop();
            RefreshShellStatus();
        }

        /// <summary>
        /// Fills the sidebar: one row for each page ShowPage knows (the TikTok account page is a
        /// detail of the TikTok page and has no row), the plan badge and upgrade action, and the
        /// status cards RefreshShellStatus stacks.
        /// </summary>
        private void BuildSidebar()
        {
            string[][] pages =
            {
                new[] { "Dashboard", "dashboard" },
                new[] { "Effects", "effects" },
                new[] { "TikTok triggers", "tiktok" },
                new[] { "Sparks", "sparks" },
                new[] { "Overlays", "overlay" },
                new[] { "Logs", "logs" },
                new[] { "Settings", "settings" }
            };
            foreach (string[] entry in pages)
            {
                string page = entry[1];
                NavItem item = sidebar.AddNav(entry[0], page, null, true);
                item.Click += delegate { ShowPage(page); };
                if (page == "logs") logsNav = item;
            }
            sidebar.PlanBadgeClick += delegate { OpenPlanPopup(); };
            sidebar.Upgrade.Click += delegate { OpenPlanPopup(); };

            tiktokStatusCard = new SideStatusCard { Caption = "TikTok" };
            tiktokStatusCard.Action.Click += delegate { ShowPage("tiktok-account"); };
            planStatusCard = new SideStatusCard { Caption = "TikTok plan" };
            planStatusCard.Action.Click += delegate { OpenPlanPopup(); };
            noticeCard = new SideStatusCard { Dismissible = true };
            noticeCard.Dismissed += delegate { HideNotice(); };
            noticeTimer.Tick += delegate { HideNotice(); };

            // The account card follows the signed-in profile: the timer asks the service for it
            // again (WebViewerClient keeps that to once every 30 seconds), and Changed repaints it.
            streamerAccountCard = new SideStatusCard { Caption = "Viewer Link account", ActionText = "Settings" };
            streamerAccountCard.Action.Click += delegate { ShowPage("settings"); };
            streamerAccountCard.Disposed += delegate
            {
                streamerAccountDisposed = true;
                if (streamerAccountPhoto != null) { streamerAccountPhoto.Dispose(); streamerAccountPhoto = null; }
            };
            webViewer.Changed += delegate { Ui(RefreshStreamerAccountCard); };
            streamerAccountTimer.Tick += delegate
            {
                if (webViewer.HasStreamerCredentials) webViewer.RefreshStreamerAccount();
                RefreshStreamerAccountCard();
            };
            streamerAccountTimer.Start();
            FormClosed += delegate
            {
                streamerAccountTimer.Dispose();
                noticeTimer.Dispose();
            };
            RefreshStreamerAccountCard();
            SyncNav();
        }

        /// <summary>
        /// The sidebar's account card: the signed-in profile's name, state and photo. The photo
        /// loads once per account and address; a load that returns after the account changed is
        /// dropped, and a failed one is tried again a minute later.
        /// </summary>
        private void RefreshStreamerAccountCard()
        {
            if (streamerAccountCard == null || streamerAccountDisposed) return;
            StreamerAccountProfile account = webViewer.StreamerAccount;
            bool signedIn = webViewer.HasStreamerCredentials;
            streamerAccountCard.Title = signedIn && account.Verified ? account.DisplayName : null;
            if (!signedIn) streamerAccountCard.SetStatus("Signed out", RalmevelUi.Coral, RalmevelUi.CoralText);
            else if (account.Verified && account.Available) streamerAccountCard.SetStatus("Profile connected", RalmevelUi.Green, RalmevelUi.Green);
            else streamerAccountCard.SetStatus(account.Verified ? "Last known" : "Checking account...", RalmevelUi.Yellow, RalmevelUi.Yellow);
            Uri uri = signedIn && account.Verified ? StreamerIdentity.TrustedAvatar(account.Provider, account.Avatar) : null;
            string key = uri == null ? null : account.StreamerId + ":" + account.Provider + ":" + account.ChannelId + "\n" + uri.AbsoluteUri;
            if (key != streamerPhotoKey)
            {
                streamerPhotoKey = key;
                streamerPhotoGeneration++;
                streamerPhotoPending = false;
                streamerPhotoRetry = DateTime.MinValue;
                streamerAccountCard.Photo = null;
                if (streamerAccountPhoto != null) { streamerAccountPhoto.Dispose(); streamerAccountPhoto = null; }
            }
            if (uri == null || streamerAccountPhoto != null || streamerPhotoPending || DateTime.UtcNow < streamerPhotoRetry) return;
            streamerPhotoPending = true;
            int requested = streamerPhotoGeneration;
            LoadAvatar(uri, delegate(Bitmap image)
            {
                if (requested != streamerPhotoGeneration || streamerAccountDisposed)
                {
                    if (image != null) image.Dispose();
                    if (requested == streamerPhotoGeneration) streamerPhotoPending = false;
                    return;
                }
                streamerPhotoPending = false;
                if (image == null) { streamerPhotoRetry = DateTime.UtcNow.AddMinutes(1); return; }
                streamerAccountPhoto = image;
                streamerAccountCard.Photo = image;
            });
        }

        /// <summary>
        /// Puts the mascot's mood, message and the four readiness checks on the stage. A flash
        /// from FlashRalmevel wins until its timer ends; otherwise the session's state decides.
        /// </summary>
        private void RefreshRalmevel()
        {
            if (ralmevelStage == null) return;
            ConnectionInfo connection = core.Connector == null ? null : core.Connector.Connection;
            bool gameConnected = core.ConnectionEnabled && connection != null && connection.Phase == ConnectionPhase.Connected;
            bool viewersLive = sessionRequested && sessionWebStarted && webViewer.Status == "ONLINE";
            bool access = core.OnlineAccessAllowed;
            // State 2 is ready, 1 is on its way, 0 is missing.
            RalmevelCheck[] checks =
            {
                new RalmevelCheck { Label = "Game", State = core.Connector == null ? 0 : catalogLoaded ? 2 : 1 },
                new RalmevelCheck { Label = "Game link", State = gameConnected ? 2 : sessionRequested ? 1 : 0 },
                new RalmevelCheck { Label = "Viewers", State = viewersLive ? 2 : sessionWebStarted ? 1 : 0, Note = viewersLive ? webViewer.ViewerCount.ToString(CultureInfo.InvariantCulture) : null },
                new RalmevelCheck { Label = "Access", State = access ? 2 : 0 }
            };
            string mood, title, detail;
            bool good = false;
            if (ralmevelFlash != null)
            {
                mood = ralmevelFlash; title = ralmevelFlashTitle; detail = ralmevelFlashDetail; good = true;
            }
            else if (core.Connector == null)
            {
                mood = "napping"; title = "No game yet";
                detail = connectorDiscoveryIssue ?? "Choose a game to get started.";
            }
            else if (!access)
            {
                mood = "napping"; title = "Access paused"; detail = SessionLine();
            }
            else if (!sessionRequested)
            {
                mood = "napping"; title = "Not live yet"; detail = SessionLine();
            }
            else if (!viewersLive)
            {
                mood = "waving"; title = gameConnected ? "Almost live" : "Waiting for the game"; detail = SessionLine();
            }
            else if (webViewer.Paused)
            {
                mood = "napping"; title = "Effects paused"; detail = "Viewers can still open your page. Resume viewer effects when you're ready.";
            }
            else
            {
                mood = "excited"; title = "You're live"; good = true;
                detail = webViewer.ViewerCount + (webViewer.ViewerCount == 1 ? " viewer" : " viewers") + " can send effects to your game.";
            }
            ralmevelStage.SetState(mood, title, good, detail, checks);
        }

        /// <summary>
        /// Reads data/desktop-preferences.json, which the settings page writes, as a backup
        /// reads it (SettingsBackupDocument.ReadPreferences); a missing or unreadable file gives
        /// no preferences.
        /// </summary>
        private static Dictionary<string, bool> LoadDesktopPreferences()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "desktop-preferences.json");
            try
            {
                if (File.Exists(file)) return SettingsBackupDocument.ReadPreferences(File.ReadAllText(file));
            }
            catch (Exception) { }
            return new Dictionary<string, bool>();
        }

        /// <summary>
        /// The "remaining_ms" of a status, when it holds a time. Otherwise false, with -1, which
        /// the live timers read as "the game keeps its own duration".
        /// </summary>
        private static bool TryGetRemainingMilliseconds(Dictionary<string, object> data, out double milliseconds)
        {
            milliseconds = -1;
            object value;
            double number;
            if (data == null || !data.TryGetValue("remaining_ms", out value) || value == null) return false;
            if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || double.IsNaN(number) || double.IsInfinity(number) || number < 0) return false;
            milliseconds = number;
            return true;
        }

        // A session id as the connection line shows it: the first 8 characters.
        private static string Short(string id)
        {
            if (string.IsNullOrEmpty(id)) return "—";
            return id.Length <= 8 ? id : id.Substring(0, 8) + "…";
        }

        // A true flag in a TikTok status or plan map; a missing map, key or non-bool reads false.
        private static bool TikFlag(Dictionary<string, object> map, string key)
        {
            object value = PlanValue(map, key);
            return value is bool && (bool)value;
        }

        private static Dictionary<string, object> TikTokPlan(Dictionary<string, object> status)
        {
            return PlanValue(status, "plan") as Dictionary<string, object>;
        }

        /// <summary>
        /// Fills the effect list from the loaded catalog, filtered by the category and the search
        /// text. The selected effect stays selected while it is listed; otherwise the first one is.
        /// </summary>
        private void FilterEffects()
        {
            EffectDefinition selected = SelectedEffect();
            string category = categories.SelectedIndex > 0 ? categories.SelectedItem as string : null;
            string query = (search.Text ?? "").Trim();
            List<EffectDefinition> shown = allEffects.Where(effect =>
                (category == null || effect.Category == category) &&
                (query.Length == 0 || (effect.DisplayName + " " + effect.Description + " " + effect.Category)
                    .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            effectSelector.BeginUpdate();
            try
            {
                effectSelector.Items.Clear();
                foreach (EffectDefinition effect in shown) effectSelector.Items.Add(new EffectEntry { Definition = effect });
                int index = selected == null ? -1 : shown.FindIndex(effect => effect.EffectId == selected.EffectId);
                effectSelector.SelectedIndex = index >= 0 ? index : shown.Count > 0 ? 0 : -1;
            }
            finally { effectSelector.EndUpdate(); }
            effectCount.Text = shown.Count == allEffects.Count
                ? allEffects.Count + (allEffects.Count == 1 ? " effect" : " effects")
                : shown.Count + " of " + allEffects.Count;
        }

        private void UpdateSelectionDescription()
        {
            EffectDefinition effect = SelectedEffect();
            if (effect == null)
            {
                // A catalog error or "No effects available." says more, so it stays.
                if (allEffects.Count > 0) selectionDescription.Text = "Choose an effect to get started.";
                return;
            }
            bool live = core.ConnectionEnabled && core.Connector != null && core.Connector.Connection != null
                && core.Connector.Connection.Phase == ConnectionPhase.Connected;
            string text = effect.DisplayName + " · " + effect.Category + Environment.NewLine + effect.Description;
            if (!schemaValid) text += Environment.NewLine + "This effect's options could not be read, so it cannot be tested.";
            else if (live && !effect.Available)
                text += Environment.NewLine + "Unavailable: " + (string.IsNullOrEmpty(effect.UnavailableReason) ? "not ready in the game right now." : effect.UnavailableReason);
            selectionDescription.Text = text;
        }

        /// <summary>
        /// Builds the editors for the selected effect's parameters from its schema, starting from
        /// the values saved in the effect manager, adds the player choice when the game offers one,
        /// and mirrors the "amount" editor in the test card.
        /// </summary>
        private void RenderParameters()
        {
            ClearParameters();
            schemaValid = false;
            parameterFields = new List<ParameterField>();
            EffectDefinition effect = SelectedEffect();
            if (effect != null)
            {
                try
                {
                    IList<ParameterField> fields = ParameterSchemaReader.Read(effect.ParameterSchema);
                    Dictionary<string, object> saved = webViewer.Settings.Read(selectedGameId, effect).Parameters;
                    foreach (ParameterField field in fields)
                    {
                        parametersPanel.Controls.Add(new Label { Text = field.Title, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 8, 6, 0) });
                        if (field.Type == "string")
                        {
                            ComboBox choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, AccessibleName = field.Title };
                            foreach (ParameterChoice item in field.Choices) choice.Items.Add(item);
                            choice.SelectedItem = field.Choices.First(item => item.Value == (string)saved[field.Name]);
                            enumEditors[field.Name] = choice;
                            parametersPanel.Controls.Add(choice);
                        }
                        else
                        {
                            NumericUpDown number = new NumericUpDown { Minimum = field.Minimum, Maximum = field.Maximum, Increment = field.MultipleOf,
                                Value = (int)saved[field.Name], Width = 110, AccessibleName = field.Title };
                            if (field.Name == "amount") number.ValueChanged += delegate { SyncLocalAmount(); };
                            integerEditors[field.Name] = number;
                            parametersPanel.Controls.Add(number);
                        }
                    }
                    parameterFields = fields;
                    schemaValid = true;
                }
                catch (Exception)
                {
                    ClearParameters();
                }
            }
            if (schemaValid && core.Connector is IPlayerTargetProvider)
            {
                parametersPanel.Controls.Add(new Label { Text = "Target player", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 8, 6, 0) });
                playerTargets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, AccessibleName = "Target player" };
                playerTargets.SelectedIndexChanged += delegate(object sender, EventArgs e)
                {
                    PlayerTarget target = ((ComboBox)sender).SelectedItem as PlayerTarget;
                    if (target != null) selectedTarget = target.Id;
                };
                parametersPanel.Controls.Add(playerTargets);
                RefreshPlayerTargets();
            }
            SyncLocalAmount();
            UpdateSelectionDescription();
            ConnectionInfo connection = core.Connector == null ? null : core.Connector.Connection;
            sendEffect.Enabled = core.OnlineAccessAllowed && core.ConnectionEnabled && connection != null
                && connection.Phase == ConnectionPhase.Connected && schemaValid && effect != null && effect.Available;
        }

        /// <summary>
        /// Sends the selected effect with the editors' values as a local test. "manual_button"
        /// is the source the dashboard shows as a local test and the mascot winks at.
        /// </summary>
        private void SendSelectedEffect()
        {
            EffectDefinition effect = SelectedEffect();
            if (effect == null || !schemaValid) return;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            foreach (ParameterField field in parameterFields)
            {
                ComboBox choice;
                NumericUpDown number;
                if (enumEditors.TryGetValue(field.Name, out choice)) parameters[field.Name] = ((ParameterChoice)choice.SelectedItem).Value;
                else if (integerEditors.TryGetValue(field.Name, out number)) parameters[field.Name] = (int)number.Value;
            }
            string requestId, error;
            if (!core.Enqueue(effect.EffectId, parameters, "manual_button", null, out requestId, out error, selectedTarget))
            {
                requestState.Text = "TEST NOT SENT";
                requestState.ForeColor = Theme.RedText;
                response.Text = error;
                AddEvent("WARN", "Test not sent: " + error);
            }
        }

        /// <summary>
        /// Refreshes the player choice from the game's connected players. The list is replaced only
        /// when it changed, and the chosen player stays chosen while connected.
        /// </summary>
        private void RefreshPlayerTargets()
        {
            IPlayerTargetProvider provider = core.Connector as IPlayerTargetProvider;
            if (playerTargets == null || provider == null) return;
            List<PlayerTarget> players = (provider.GetConnectedPlayers() ?? new PlayerTarget[0])
                .Where(player => player != null && !string.IsNullOrEmpty(player.Id)).ToList();
            if (playerTargets.Items.Cast<PlayerTarget>().Select(player => player.Id + "\n" + player)
                .SequenceEqual(players.Select(player => player.Id + "\n" + player))) return;
            string keep = selectedTarget;
            playerTargets.BeginUpdate();
            playerTargets.Items.Clear();
            playerTargets.Items.AddRange(players.ToArray());
            playerTargets.SelectedItem = players.FirstOrDefault(player => player.Id == keep) ?? players.FirstOrDefault();
            playerTargets.EndUpdate();
        }

        /// <summary>
        /// Adds or updates the live activity row of a request. Rows are keyed by request id, the
        /// newest on top; "created" is the service's Unix time in milliseconds, and 0 (a local
        /// test) means now.
        /// </summary>
        private void ShowEffectRedemption(string id, string viewer, string effect, string gameId, string source, string status,
            string price, double created, int quantity, string effectId)
        {
            ListViewItem row;
            if (!redemptionRows.TryGetValue(id, out row))
            {
                DateTime time = created > 0
                    ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(created).ToLocalTime()
                    : DateTime.Now;
                row = new ListViewItem(new[] { time.ToString("HH:mm:ss", CultureInfo.InvariantCulture), "", "", "", "", "", "" })
                {
                    ToolTipText = id,
                    ImageKey = "default",
                    Tag = new DashboardRows.EffectPresentation()
                };
                redemptionRows[id] = row;
                redemptions.Items.Insert(0, row);
            }
            row.SubItems[1].Text = viewer;
            row.SubItems[2].Text = effect;
            row.SubItems[3].Text = gameId;
            row.SubItems[4].Text = source;
            row.SubItems[5].Text = status;
            row.SubItems[6].Text = price;
            DashboardRows.EffectPresentation presentation = (DashboardRows.EffectPresentation)row.Tag;
            presentation.Name = EffectDisplayName(effect);
            presentation.EffectId = effectId;
            presentation.Quantity = quantity;
            TouchDashboard();
        }

        /// <summary>
        /// Gives a request's row the viewer's platform and avatar. Only an avatar on the
        /// platform's own image host is loaded; any other keeps the placeholder, drawn as the
        /// viewer's initial.
        /// </summary>
        private void SetViewerAvatar(string requestId, Dictionary<string, object> viewer)
        {
            ListViewItem row;
            if (!redemptionRows.TryGetValue(requestId, out row)) return;
            string provider = RowText(viewer, "provider");
            Uri avatar = StreamerIdentity.TrustedAvatar(provider, RowText(viewer, "avatar"));
            DashboardRows.EffectPresentation presentation = (DashboardRows.EffectPresentation)row.Tag;
            presentation.Provider = provider;
            presentation.AvatarUrl = avatar == null ? null : avatar.AbsoluteUri;
            row.ImageKey = avatar == null ? "default" : avatar.AbsoluteUri;
            if (avatar != null) LoadViewerAvatar(avatar);
            TouchDashboard();
        }

        /// <summary>
        /// Downloads one avatar into viewerImages under its address, at most avatarSlots at a
        /// time. A failed download waits a minute for the retry timer.
        /// </summary>
        private void LoadViewerAvatar(Uri avatar)
        {
            string key = avatar.AbsoluteUri;
            AvatarLoadState state;
            if (viewerImages.Images.ContainsKey(key)) return;
            if (avatarLoads.TryGetValue(key, out state) && (state.Pending || DateTime.UtcNow < state.RetryAfter)) return;
            avatarLoads[key] = state = new AvatarLoadState { Pending = true };
            LoadAvatar(avatar, delegate(Bitmap image)
            {
                state.Pending = false;
                if (image == null)
                {
                    state.RetryAfter = DateTime.UtcNow.AddMinutes(1);
                    avatarRetryTimer.Start();
                    return;
                }
                viewerImages.Images.Add(key, image);
                if (dashboardRows != null) dashboardRows.Invalidate();
            });
        }

        /// <summary>
        /// Loads an avatar on the pool, at most avatarSlots at a time, and hands the image (null
        /// when the load failed) to loaded on the UI thread. The viewer rows and both account
        /// cards load theirs through here; an image that returns after the window closed is
        /// disposed.
        /// </summary>
        private void LoadAvatar(Uri uri, Action<Bitmap> loaded)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Bitmap image = null;
                avatarSlots.Wait();
                try { image = viewerAvatarLoader(uri); }
                catch (Exception) { }
                finally { avatarSlots.Release(); }
                if (IsDisposed || closing) { if (image != null) image.Dispose(); return; }
                Ui(delegate { loaded(image); });
            });
        }

        // The retry timer's tick: loads again every failed avatar whose wait is over, and stops
        // once none is waiting.
        private void RetryViewerAvatars()
        {
            bool waiting = false;
            foreach (KeyValuePair<string, AvatarLoadState> load in avatarLoads.ToArray())
            {
                if (load.Value.Pending || viewerImages.Images.ContainsKey(load.Key)) continue;
                if (DateTime.UtcNow < load.Value.RetryAfter) { waiting = true; continue; }
                LoadViewerAvatar(new Uri(load.Key));
            }
            if (!waiting) avatarRetryTimer.Stop();
        }

        /// <summary>
        /// The avatar loader: downloads an image of at most 1 MB from the trusted address it is
        /// given (no redirects, which could lead elsewhere) and scales it to 32×32.
        /// </summary>
        private static Bitmap DownloadViewerAvatar(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[8192];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (buffer.Length + read > 1048576) throw new InvalidDataException("Avatar image is too large.");
                    buffer.Write(chunk, 0, read);
                }
                buffer.Position = 0;
                using (Image source = Image.FromStream(buffer))
                {
                    Bitmap avatar = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(avatar))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, new Rectangle(0, 0, 32, 32));
                    }
                    return avatar;
                }
            }
        }

        // Saves this game's effect settings to a profile file (StreamerSettings.ExportProfile).
        private void ExportEffectProfile()
        {
            using (SaveFileDialog save = new SaveFileDialog
            {
                Title = "Export effect profile",
                Filter = "Viewer Link effect profile (*.json)|*.json",
                FileName = "viewer-link-effects-" + selectedGameId + ".json",
                OverwritePrompt = true,
                RestoreDirectory = true
            })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.WriteAllText(save.FileName, webViewer.Settings.ExportProfile(selectedGameId, allEffects), new UTF8Encoding(false));
                    managerMessage.Text = "Exported " + allEffects.Count + " effect settings to " + Path.GetFileName(save.FileName) + ".";
                }
                catch (Exception exception)
                {
                    managerMessage.Text = "Could not export the profile: " + exception.Message;
                }
            }
        }

        /// <summary>
        /// Reads a profile file for this game (StreamerSettings.ReadProfile refuses any other) and
        /// opens the review, which saves nothing until it is applied.
        /// </summary>
        private void ImportEffectProfile()
        {
            Dictionary<string, EffectPreferences> changes;
            using (OpenFileDialog open = new OpenFileDialog
            {
                Title = "Import effect profile",
                Filter = "Viewer Link effect profile (*.json)|*.json",
                RestoreDirectory = true
            })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    changes = StreamerSettings.ReadProfile(File.ReadAllText(open.FileName), selectedGameId, allEffects);
                }
                catch (Exception exception)
                {
                    managerMessage.Text = exception.Message;
                    return;
                }
            }
            ReviewManagerChanges("Import effect profile", changes);
        }

        /// <summary>
        /// Asks how to change the given effects' prices (StreamerSettings.AdjustPrice: set, add,
        /// percent or multiply), then opens the review of the new prices.
        /// </summary>
        private void OpenPriceEditor(List<EffectDefinition> effects, bool selectedOnly)
        {
            if (effects.Count == 0)
            {
                managerMessage.Text = selectedOnly ? "Select the effects to price first." : "No effects match the current filters.";
                return;
            }
            Dictionary<string, EffectPreferences> changes = null;
            using (Form dialog = new Form { Text = selectedOnly ? "Price selected effects" : "Price shown effects", ClientSize = new Size(480, 200),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                BackColor = Theme.Shell, ForeColor = ForeColor, Font = Font })
            {
                dialog.HandleCreated += (s, e) => Theme.DarkTitleBar(dialog.Handle);
                Label message = new Label { Dock = DockStyle.Top, Height = 64, Padding = new Padding(10),
                    Text = "Change the price of " + effects.Count + (effects.Count == 1 ? " effect" : " effects") + ". You review every new price before it is saved." };
                FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10) };
                ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, AccessibleName = "Price change" };
                mode.Items.AddRange(new object[] { "Set each price to", "Add to each price", "Percent of each price", "Multiply each price by" });
                mode.SelectedIndex = 0;
                NumericUpDown amount = new NumericUpDown { Width = 140, DecimalPlaces = 2, Minimum = -1000000, Maximum = 1000000, Value = 100, AccessibleName = "Price amount" };
                fields.Controls.AddRange(new Control[] { mode, amount });
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(6) };
                Button review = new Button { Text = "REVIEW PRICES", AutoSize = true, AccessibleName = "Review new prices" };
                Button cancel = new Button { Text = "CANCEL", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.AddRange(new Control[] { review, cancel });
                // A price out of range keeps the dialog open with the reason.
                review.Click += delegate
                {
                    try
                    {
                        Dictionary<string, EffectPreferences> next = new Dictionary<string, EffectPreferences>();
                        foreach (EffectDefinition effect in effects)
                        {
                            EffectPreferences settings = webViewer.Settings.Read(selectedGameId, effect);
                            settings.Price = StreamerSettings.AdjustPrice(settings.Price, mode.SelectedIndex, amount.Value);
                            next[effect.EffectId] = settings;
                        }
                        changes = next;
                        dialog.Close();
                    }
                    catch (Exception exception) { message.Text = exception.Message; }
                };
                dialog.Controls.Add(fields);
                dialog.Controls.Add(message);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = review;
                dialog.CancelButton = cancel;
                ApplyDarkTheme(fields);
                ApplyDarkTheme(buttons);
                dialog.ShowDialog(this);
            }
            if (changes != null) ReviewManagerChanges(selectedOnly ? "Review selected prices" : "Review shown prices", changes);
        }
    }
}

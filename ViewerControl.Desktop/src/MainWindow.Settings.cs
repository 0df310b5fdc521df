/*
 * Builds a settings backup file, a connection report for support and the account card's text for
 * an unverified account. The export collects the backup files, either from the synced profile or
 * from this PC's settings, adds the desktop preferences when that file exists, serializes them and
 * writes them where the save dialog says. The report puts its local lines together on the UI
 * thread and then asks the account service for access on a thread-pool worker. The answer comes
 * back through Ui and is added only if the feedback text has not changed since the check started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Saves the effect, Sparks and app preferences in the shape RestoreSetupBackup reads
        /// ({schema:1, files}); no accounts or tokens. Signed in, the settings come from the synced
        /// profile, so they must have finished syncing; signed out, from this PC's settings.
        /// </summary>
        void ExportSetupBackup()
        {
            try
            {
                var sync = webViewer.ProfileSync;
                Dictionary<string, object> files;
                if (sync != null)
                {
                    // An empty StreamerId on a synced profile means it has not finished syncing.
                    // The exception's message is shown as it is by the catch below.
                    string identity = webViewer.StreamerAccount.StreamerId;
                    if (string.IsNullOrEmpty(identity))
                        throw new InvalidOperationException("Wait for your account settings to finish syncing, then try again.");
                    files = sync.CaptureBackup(identity);
                }
                else files = new Dictionary<string, object> {
                    { "streamer-settings.json", webViewer.Settings.ExportSnapshot() },
                    { "sparks-settings.json", webViewer.Sparks.Read() } };
                // The preferences file sits in the data folder beside the executable. When it is
                // missing, the backup simply has no desktop-preferences entry.
                string preferences = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "desktop-preferences.json");
                if (File.Exists(preferences))
                    files["desktop-preferences.json"] = SettingsBackupDocument.ReadPreferences(File.ReadAllText(preferences));
                // The serializer is limited to 1,048,576 characters, so a larger backup makes
                // Serialize throw and the export ends in the catch.
                string json = new JavaScriptSerializer { MaxJsonLength = 1048576 }.Serialize(new { schema = 1, files = files });
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Export Viewer Link settings";
                    dialog.Filter = "Viewer Link backup (*.json)|*.json";
                    dialog.FileName = "viewer-link-settings-" + DateTime.Now.ToString("yyyyMMdd") + ".json";
                    dialog.OverwritePrompt = true;
                    // Cancelling the dialog returns with no feedback message, and nothing is
                    // written.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    File.WriteAllText(dialog.FileName, json);
                    SetupFeedback("Settings backup saved as " + Path.GetFileName(dialog.FileName) + ". It holds effect, Sparks and app preferences only.");
                }
            }
            catch (Exception e)
            {
                // These two are rethrown. Every other failure becomes a feedback message.
                if (e is OutOfMemoryException || e is StackOverflowException) throw;
                // Only these two exception types carry text meant for the user, such as the sync
                // message above. Others get the generic advice.
                SetupFeedback(e is InvalidOperationException || e is InvalidDataException
                    ? e.Message
                    : "The settings backup could not be saved. Choose another folder and try again.");
            }
        }

        /// <summary>
        /// "Check connection": asks the account service for this PC's access and reports it with
        /// the account, sync, session, game and update state. The text is the support report, so
        /// it names no key, token or session code.
        /// </summary>
        void RefreshSetupStatus()
        {
            var account = webViewer.StreamerAccount;
            var connector = core.Connector;
            // The local lines are captured before the worker starts, so the worker's closure only
            // has to add the access line.
            var lines = new List<string> {
                "Account: " + (!webViewer.HasStreamerCredentials ? "signed out" : account.Verified
                    ? account.DisplayName + " (" + account.Provider + ")" + (account.Available ? "" : ", last known") : "not verified yet"),
                "Settings sync: " + (webViewer.ProfileSync == null ? "this PC only" : webViewer.ProfileSync.Status),
                "Viewer session: " + (webViewer.IsRunning ? webViewer.Status : "not running"),
                "Game: " + (connector == null ? "none loaded" : connector.Descriptor.DisplayName +
                    (core.ConnectionEnabled && connector.Connection != null && connector.Connection.Phase == ConnectionPhase.Connected
                        ? ", connected" : ", not connected")),
                "Updates: " + DesktopUpdateMessage };
            const string checking = "Checking your connection to Viewer Link...";
            // The feedback shows this exact text until the answer arrives. The callback compares
            // setupReport with it to see whether anything replaced it.
            SetupFeedback(checking);
            ThreadPool.QueueUserWorkItem(delegate {
                string access;
                try
                {
                    var result = webViewer.DesktopAccessStatus();
                    object reason;
                    // Only a boxed true counts as allowed. A reply with no "allowed" key throws
                    // from the indexer and reports the generic unreachable text, and a missing
                    // reason reads as "access refused".
                    access = Equals(result["allowed"], true) ? "connected, effects allowed" : "connected, effects paused: " +
                        (result.TryGetValue("reason", out reason) ? Convert.ToString(reason) : "access refused");
                }
                catch (Exception e)
                {
                    access = e is InvalidOperationException || e is InvalidDataException
                        ? e.Message
                        : "could not be reached. Check your internet connection and try again.";
                }
                Ui(delegate {
                    // A message given since the check began (a restore's result, say) stays.
                    if (setupReport != checking) return;
                    // Index 1 puts the access line right after the Account line.
                    lines.Insert(1, "Account service: " + access);
                    SetupFeedback(string.Join("\r\n", lines));
                });
            });
        }

        /// <summary>
        /// The account card's text while the account is not verified (SetupAccountDescription
        /// covers the verified cases).
        /// </summary>
        string StreamerAccountDescription()
        {
            var account = webViewer.StreamerAccount;
            if (!webViewer.HasStreamerCredentials)
                return "Choose Twitch, YouTube or TikTok to create your profile, or sign in to an account you already linked.";
            // The checks run in order and the first match wins. An account that has not been
            // checked yet shows the checking text even when the service is also unavailable.
            if (!account.Checked) return "Checking your Viewer Link account...";
            if (!account.Available) return "The account service is unavailable. Check your internet connection; Viewer Link will retry automatically.";
            if (account.Ambiguous) return "This sign-in matches more than one Viewer Link profile, so it cannot be used. Contact support.";
            if (!account.Linked) return "This profile has no linked streaming account yet. Sign in again with Twitch, YouTube or TikTok.";
            return "Your account could not be verified. Sign in again with Twitch, YouTube or TikTok.";
        }
    }
}

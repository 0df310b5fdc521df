// Kept out of the build (ViewerControl.csproj, README). Repeats of code that is built: the event
// handlers lifted out of the MainWindow constructor (MainWindow.Constructor.cs builds the same handlers as
// lambdas; the last three are the plan popup's), moved here unchanged from MainWindow.TikTokTypes.cs and
// MainWindow.SignInAndUpdates.cs, and the constructor's first "Open page" handler, which OpenViewerPage
// (MainWindow.DashboardLayout.cs) replaces.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
  internal sealed partial class MainWindow : Form
  {
    // Moved here from MainWindow.TikTokTypes.cs; the constructor builds the same handlers as lambdas.
    private void FilterActivity(object s, EventArgs e) { dashboardRows.SourceFilter = activitySources.SelectedIndex; dashboardRows.RefreshRows(); }

    private void PickerDropped(object s, EventArgs e) { OpenEffectPicker(); }
    private void RepaintEffects(object s, EventArgs e) { effectPicker.Invalidate(); }
    private void FilterChanged(object s, EventArgs e) { if (!populating) FilterEffects(); }
    private void CategoryChanged(object s, EventArgs e) { if (!populating) FilterEffects(); }
    private void RenderParameters(object s, EventArgs e) { RenderParameters(); }
    private void SendEffect(object s, EventArgs e) { SendSelectedEffect(); }
    private void CopyRequestId(object s, EventArgs e) { SyncLastRequest(); }
    private void CopyResponse(object s, EventArgs e) { SyncLastRequest(); }
    private void DashboardSelectionChanged(object s, EventArgs e) { endAllTimed.Enabled = cancelTimed.Enabled; }
    private void ClearSpawns(object s, EventArgs e)
    {
      string requestId;
      string error;
      if (!core.Enqueue("tp_clear_all_spawns", new Dictionary<string, object>(), "manual_cleanup", null, out requestId, out error))
      {
        requestState.Text = "CLEANUP UNAVAILABLE";
        response.Text = error;
      }
    }

    private void ReceiptStatusReported(string id, bool accepted, string message)
    {
      Ui(delegate {
        if (!accepted) ShowNotice("Effects", "Retry not sent", message, RalmevelUi.Yellow);
        if (dashboardRows != null) dashboardRows.Invalidate();
      });
    }

    private Dictionary<string, object> AccountStatus() { return webViewer.DesktopAccessStatus(); }
    private string AccessContext() { return webViewer.AccessContext; }

    private void AccountAccessChanged(bool allowed, string reason)
    {
      Ui(delegate {
        if (closing) return;
        if (!allowed && (sessionRequested || core.ConnectionEnabled || webViewer.SessionActive))
          StopSessionWithMessage(reason);
        if (core.Connector != null) UpdateConnection(core.Connector.Connection);
        if (!allowed) connectionDetail.Text = reason;
        UpdateWebStatusTone();
        AddEventFrom(allowed ? "INFO" : "WARN", reason, "Account");
      });
    }

    private void StartForm(object s, EventArgs e) { StartSession(); }
    private void StopForm(object s, EventArgs e) { StopSession(); }
    private void CopyViewerLink(object s, EventArgs e) { if (!string.IsNullOrEmpty(webViewer.ViewerUrl)) { Clipboard.SetText(webViewer.ViewerUrl); webStatus.Text = "Viewer link copied."; } }
    private void OpenProfileForm(object s, EventArgs e) { if (!string.IsNullOrEmpty(webViewer.QrUrl)) Process.Start(webViewer.QrUrl); }
    private void SettingsTextChanged(object s, EventArgs e) { UpdateWebStatusTone(); }
    private void RouteStatusChanged(object s, EventArgs e) { if (webViewer.Status != "OFFLINE") webStatus.Text = SessionLine(); }
    private void SyncSettingsChanged()
    {
      Ui(delegate {
        SyncSessionConnection();
        UpdateWebStatusTone();
        RefreshSyncedSettingsViews();
      });
    }

    private void WebStatusText(string message)
    {
      Ui(delegate {
        AddEventFrom("WEB", message, "Web");
      });
    }

    private void RedemptionsReceived(Dictionary<string, object>[] rows)
    {
      Ui(delegate {
        foreach (var row in rows)
        {
          // Each row must carry a "viewer" dictionary and the id, name, gameId, status and created
          // keys; a missing key throws and stops the remaining rows in the batch.
          var viewer = (Dictionary<string, object>)row["viewer"];
          NotePayment(row);
          ShowEffectRedemption(Convert.ToString(row["id"]), Convert.ToString(viewer["displayName"]),
                               Convert.ToString(row["name"]), Convert.ToString(row["gameId"]),
                               RowSourceLabel(row, viewer), Convert.ToString(row["status"]),
                               PaymentNumber(row, "price") + " / " + PaymentNumber(row, "charged"),
                               Convert.ToDouble(row["created"]),
                               Math.Max(1, PaymentNumber(row, "quantity")), RowText(row, "effectId"));
          SetViewerAvatar(Convert.ToString(row["id"]), viewer);
        }
      });
    }

    private void CancelAllTimedEffects(object s, EventArgs e)
    {
      string requestId;
      string error;
      if (!core.CancelAllTimedEffects(out requestId, out error))
      {
        requestState.Text = "CANCEL NOT AVAILABLE";
        response.Text = error;
        AddEvent("INFO", error);
      }
    }

    private void CancelTimedEffects(object s, EventArgs e)
    {
      string requestId;
      string error;
      // This handler cancels every timed effect, the same call as CancelAllTimedEffects.
      if (!core.CancelAllTimedEffects(out requestId, out error))
      {
        requestState.Text = "CANCEL NOT AVAILABLE";
        response.Text = error;
        AddEvent("INFO", error);
      }
    }

    private void ConnectionReported(object source, ConnectionInfo snapshot)
    {
      var owner = core.Connector;
      // The generation and connector are captured on the reporting thread so the UI delegate can
      // drop reports that belong to an earlier session or connector.
      var generation = System.Threading.Volatile.Read(ref sessionGeneration);
      var gameId = snapshot.GameId;
      // Only a link that was really playing can be "lost"; a connect attempt
      // that never connected is handled by its own failure path.
      var lostEstablishedConnection = snapshot.Phase != ConnectionPhase.Connected
        && System.Threading.Volatile.Read(ref establishedSessionGeneration) == generation;
      Ui(delegate {
        // A report is ignored when the connector was swapped or cleared, another game was selected,
        // or a new session began while the report waited on the UI thread.
        if (owner == null || !ReferenceEquals(owner, core.Connector) || gameId != selectedGameId || generation != sessionGeneration) return;
        // Only the connector the running session was started with may stop it; a report from a
        // connector selected after start only refreshes the display.
        if (lostEstablishedConnection && sessionRequested && ReferenceEquals(owner, sessionConnector))
        {
          // Viewers should not keep sending while the streamer is away from the
          // game.
          StopSessionWithMessage("Game disconnected. Session stopped; start it again when the game is ready.");
          return;
        }
        UpdateConnection(owner.Connection);
      });
    }

    private void EffectRequested(object source, RequestEvent e)
    {
      var owner = core.Connector;
      Ui(delegate {
        if (owner == null || !ReferenceEquals(owner, core.Connector) || e.Request.GameId != selectedGameId) return;
        // Cancel requests are internal and are kept out of the redemption list and the status
        // display.
        if (e.Request.EffectId == "cancel_timed_effects") return;
        var name = "Streamer (local test)";
        object viewerValue;
        // Local tests have no viewer, so the streamer label is kept unless a displayName is
        // present.
        if (e.Request.Viewer != null && ((Dictionary<string, object>)e.Request.Viewer).TryGetValue("displayName", out viewerValue))
          name = Convert.ToString(viewerValue);
        ShowEffectRedemption(e.Request.RequestId, name, e.Request.EffectId, e.Request.GameId,
                             RequestSourceLabel(e.Request.Source, e.Request.DeliverySource), "QUEUED", "0 / 0", 0,
                             Math.Max(1, PaymentNumber((Dictionary<string, object>)e.Request.Parameters, "amount")), e.Request.EffectId);
        SetViewerAvatar(e.Request.RequestId, (Dictionary<string, object>)e.Request.Viewer);
        command.Text = e.Request.EffectId + Environment.NewLine +
                       "ID: " + e.Request.RequestId + Environment.NewLine +
                       "Parameters: " + new JavaScriptSerializer().Serialize((Dictionary<string, object>)e.Request.Parameters) +
                       (string.IsNullOrEmpty(e.Request.TargetPlayer) ? "" : Environment.NewLine + "Target: " + e.Request.TargetPlayer) +
                       Environment.NewLine + "Source: " + e.Request.Source + Environment.NewLine + e.Request.Timestamp;
        if (e.Request.Source == "manual_button")
          FlashRalmevel("wink", "Test sent", EffectDisplayName(e.Request.EffectId) + " sent as a local test. Watch it on the dashboard.", 2800);
      });
    }

    private void EffectStatusChanged(object source, EffectStatus e)
    {
      var owner = core.Connector;
      Ui(delegate {
        if (e.EffectId == "cancel_timed_effects") return;
        ListViewItem row;
        if (redemptionRows.TryGetValue(e.RequestId, out row))
        {
          // SUCCESS and FINISHED are both shown as COMPLETED in the dashboard status column.
          row.SubItems[5].Text = e.State == "SUCCESS" || e.State == "FINISHED" ? "COMPLETED" : e.State;
          TouchDashboard();
        }
        RecordLiveTimer(e);
        // The per-game history is updated before the game filter so a status for a game that is
        // not on screen is shown when that game is selected again.
        var history = History(e.GameId);
        history.State = e.State + " · " + e.Code;
        history.Response = e.State + " [" + e.Code + "]" + Environment.NewLine +
                           "ID: " + e.RequestId + Environment.NewLine +
                           e.Message + Environment.NewLine +
                           JsonDisplay.Pretty(e.Data ?? new Dictionary<string, object>());
        history.Color = e.State == "FAILED" ? Theme.RedText :
                        e.State == "UNKNOWN" || e.State == "BLOCKED" ? Theme.Amber : Theme.Ink2;
        if (e.GameId != selectedGameId) return;
        requestState.Text = e.State + " · " + e.Code;
        double remaining;
        if (TryGetRemainingMilliseconds((Dictionary<string, object>)e.Data, out remaining))
          requestState.Text += " | " + Math.Ceiling(remaining / 1000.0) + "s";
        requestState.ForeColor = e.State == "SUCCESS" || e.State == "FINISHED" || e.State == "COMPLETED" ? Theme.JadeStrong :
                                 e.State == "FAILED" ? Theme.RedText :
                                 e.State == "UNKNOWN" || e.State == "BLOCKED" ? Theme.Amber : Theme.Ink2;
        response.Text = e.State + " [" + e.Code + "]" + Environment.NewLine +
                        "ID: " + e.RequestId + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        JsonDisplay.Pretty(e.Data ?? new Dictionary<string, object>());
      });
    }

    private void EventLogged(object source, DiagnosticEvent e)
    {
      var owner = core.Connector;
      // With no connector, messages are attributed to the selected game and are always shown.
      var gameId = owner == null ? selectedGameId : owner.Descriptor.GameId;
      Ui(delegate { if (gameId == selectedGameId) AddEventFrom(e.Level, e.Message, "Game"); });
    }

    private void GameChanged(object s, EventArgs e)
    {
      var entry = games.SelectedItem as ConnectorEntry;
      if (entry == null) return;
      // A session is bound to one game, so any session state is stopped before switching.
      if (sessionRequested || core.ConnectionEnabled || webViewer.SessionActive || webViewer.IsRunning)
        StopSessionWithMessage("Game changed. Start session to connect the selected game.");
      // The old game's panel is saved before selectedGameId changes; reversing these steps would
      // file it under the new game.
      SaveHistory();
      selectedGameId = entry.Descriptor.GameId;
      connectionGlow.Connected = false;
      connection.ForeColor = Theme.RedText;
      hadGameConnection = false;
      ResetGamePanel();
      RestoreHistory();
      gameHeader.Text = entry.Descriptor.DisplayName + "  /  " + entry.Descriptor.Implementation;
      try
      {
        var connector = (IGameConnector)Activator.CreateInstance(entry.Type);
        LoadCatalog(connector);
        // If creating or loading the connector throws, the catch clears the selection so core is
        // not left holding a half-set-up connector.
        core.SelectConnector(connector, false);
        if (webViewer.IsRunning) playerRefresh.Start();
        else playerRefresh.Stop();
        RenderParameters();
        UpdateConnection(core.Connector.Connection);
      }
      catch (Exception ex)
      {
        AddEvent("ERROR", "Cannot start connector: " + ex.GetBaseException().Message);
        sendEffect.Enabled = false;
        connectionDetail.Text = "Could not start this connector: " + ex.GetBaseException().Message;
        // An effect list that was already loaded is kept; the failure text is shown only when
        // nothing was loaded.
        if (allEffects.Count == 0)
        {
          selectionDescription.Text = "Failed to load " + entry.Descriptor.DisplayName + " effects.";
          effectCount.Text = "Catalog unavailable";
        }
        try { core.SelectConnector(null); } catch (Exception exc) { AddEvent("ERROR", exc.Message); }
      }
    }

    private void RefreshGame(object s, EventArgs e)
    {
      RefreshGameCard();
      RefreshRalmevel();
    }

    private void FormLoaded(object s, EventArgs e) { BeginDesktopStartup(delegate { if (webViewer.ProfileSync != null) webViewer.ProfileSync.Start(); StartTikTokStatus(); DiscoverConnectors(); }); }

    private void ShowSettingsOnce(object s, EventArgs e)
    {
      if (!webViewer.HasStreamerCredentials)
        BeginInvoke(new Action(delegate { ShowPage("settings"); }));
    }

    private void TimerTick(object s, EventArgs e)
    {
      SyncSessionConnection();
      if (core.ConnectionEnabled) { RefreshPlayerTargets(); RefreshEffectAvailability(); }
      UpdateWebStatusTone();
      // The refresh timer stops itself once no session, web viewer or connection needs it.
      if (!sessionRequested && !webViewer.IsRunning && !core.ConnectionEnabled) playerRefresh.Stop();
    }

    private void FormShown(object s, EventArgs e)
    {
      var preferences = LoadDesktopPreferences();
      // Minimizing at start applies only when credentials exist, so a first run that needs setup
      // stays visible.
      if (webViewer.HasStreamerCredentials && preferences.ContainsKey("startMinimized") && preferences["startMinimized"])
        WindowState = FormWindowState.Minimized;
    }

    private void FormClosing(object s, FormClosingEventArgs e)
    {
      // Set first so account callbacks arriving during shutdown see it and do nothing.
      closing = true;
      // The session is stopped before the services it uses are disposed, and core is disposed
      // last.
      StopSessionWithMessage("Viewer Link is closing.");
      desktopAccess.Dispose();
      StopTikTokStatus();
      webViewer.Dispose();
      playerRefresh.Stop();
      playerRefresh.Dispose();
      core.Dispose();
    }

    private void RalmevelFlashEnded(object s, EventArgs e)
    {
      ralmevelFlashTimer.Stop(); ralmevelFlash = null;
      if (!IsDisposed) RefreshRalmevel();
    }
    private void ChildFormDisposed(object s, FormClosedEventArgs e) { ralmevelFlashTimer.Dispose(); }
    private void PlanFormDisposed(object s, FormClosedEventArgs e) { FinishDesktopAccountClose(); }
    private void PlanWaitTimerTick(object s, EventArgs e) { PlanWaitTick(); }
    private void PlanWaitFormClosed(object s, FormClosedEventArgs e) { planWaitTimer.Dispose(); }
    private void PlanActivated(object s, EventArgs e) { PlanReturned(); }

    // Moved here from MainWindow.SignInAndUpdates.cs.
        private void OpenGamePickerClick(object s, EventArgs e) { OpenGamePicker(); }
        private void OpenGamePickerFromCardClick(object s, EventArgs e) { OpenGamePicker(); }

    // From the constructor in MainWindow.Constructor.cs.
    // public MainWindow() {
            openPage.Click += delegate {
                if (!string.IsNullOrEmpty(webViewer.ViewerUrl))
                {
                    System.Diagnostics.Process.Start(webViewer.ViewerUrl);
                }
            };
    // }
  }
}

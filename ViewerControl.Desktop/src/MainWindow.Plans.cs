using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        // The plan popup: Free, Pro and Ultimate with the current plan marked. Checkout and the
        // subscription portal open in the browser from links the service returns; the plan shown
        // changes only when the service's status reports it.
        private void OpenPlanPopup()
        {
            if (closing || IsDisposed) return;
            if (planPopup != null) { planPopup.BringToFront(); planPopup.FocusClose(); return; }
            // The game picker belongs to the page underneath and closes first, as in SwitchPage.
            if (pickerOverlay != null) CloseGamePicker();
            PlanPopup popup = new PlanPopup { Dock = DockStyle.Fill };
            popup.Requested += (string action, string tier) => { PlanRequest(popup, action, tier); };
            // Only close if this popup is still the current one. A replaced popup's close event is
            // ignored.
            popup.Dismissed += (object s, EventArgs e) => { if (planPopup == popup) ClosePlanPopup(); };
            planPopup = popup;
            // Every billing request of this popup is scoped to the account it was opened for.
            planPopupContext = CurrentPageAccountContext();
            // The pages underneath are disabled while the popup is up; the sidebar stays usable,
            // and a page switch closes the popup.
            foreach (Control control in Controls)
            {
                if (control != sidebar && control.Enabled) { control.Enabled = false; planDisabled.Add(control); }
            }
            Controls.Add(popup);
            popup.BringToFront();
            ShowPlanState(popup);
            // A request from an earlier popup is still running; its answer reaches this one.
            if (planBusy && planPending != null) popup.SetBusy(PlanBusyText(planPending));
            popup.FocusClose();
            // The plan is checked with the service when the popup opens, at most once a minute.
            if (planPopupContext != null && !planBusy && DateTime.UtcNow - planLastSync > TimeSpan.FromMinutes(1)) PlanRequest(popup, "refresh", null);
        }

        private void ClosePlanPopup()
        {
            PlanPopup popup = planPopup;
            if (popup == null) return;
            // Cleared first, so a second call during the teardown returns early and a late answer
            // opens no link for a popup that is gone.
            planPopup = null;
            planPopupContext = null;
            foreach (Control control in planDisabled)
            {
                if (!control.IsDisposed) control.Enabled = true;
            }
            planDisabled.Clear();
            Controls.Remove(popup);
            // Disposal is deferred while the form has a handle: this can run from the popup's own
            // Dismissed handler.
            if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)popup.Dispose);
            else popup.Dispose();
        }

        private void ShowPlanState(PlanPopup popup)
        {
            Dictionary<string, object> plan = currentTikTokStatusAvailable ? TikTokPlan(currentTikTokStatus) : null;
            string tier = Convert.ToString(PlanValue(plan, "tier"));
            string state = Convert.ToString(PlanValue(plan, "state"));
            // As on the sidebar badge: an unknown tier is not verified, and an expired paid plan
            // is Free.
            if (tier != "free" && tier != "pro" && tier != "ultimate") tier = null;
            else if (state == "expired") tier = "free";
            bool paid = tier == "pro" || tier == "ultimate";
            bool account = planPopupContext != null;
            string status = PlanStatusText(tier, state) ?? "Plan unavailable until Viewer Link verifies it.";
            Color ink = tier == null ? RalmevelUi.Muted : paid && state == "past_due" ? RalmevelUi.CoralText : paid ? RalmevelUi.Green : RalmevelUi.Body;
            string notice = TikFlag(plan, "connectionBlocked")
                ? "TikTok LIVE is paused: your enabled triggers need more than this plan allows. Change your plan, or switch triggers off."
                : null;
            List<PlanCardView> views = new List<PlanCardView>();
            foreach (PlanOffer offer in PlanOffer.All())
            {
                PlanCardView view = new PlanCardView { Tier = offer.Tier, Current = offer.Tier == tier };
                if (tier == null) view.Text = "Plan unavailable";
                else if (view.Current) view.Text = "Your plan";
                else if (!paid)
                {
                    view.Text = "Upgrade to " + offer.Name; view.Action = "checkout";
                    view.Kind = RalmevelButton.Kind.Primary; view.Enabled = account;
                }
                else
                {
                    // A subscriber changes an existing plan in the subscription portal rather than
                    // starting a second checkout.
                    view.Text = "Switch to " + offer.Name; view.Action = "portal"; view.Enabled = account;
                }
                views.Add(view);
            }
            StreamerAccountProfile profile = webViewer.StreamerAccount;
            popup.Apply(tier, profile.Verified ? profile.DisplayName : "", status, ink, notice, views.ToArray(), paid && account, account);
            popup.SetMessage(planMessage ?? (account ? "" : "Set up your streamer account in Settings to change your plan."), planMessageInk);
        }

        private static string PlanBusyText(Tuple<string, string> request)
        {
            return request.Item1 == "checkout" ? "Opening secure checkout for " + PlanBadge.Name(request.Item2) + "..."
                : request.Item1 == "portal" ? "Opening your subscription..."
                : "Checking your plan with Viewer Link...";
        }

        private void PlanRequest(PlanPopup popup, string action, string tier)
        {
            // Requests from a popup that is no longer shown, or while another runs, are dropped.
            if (popup != planPopup || planBusy || closing) return;
            if (action != "checkout" && action != "portal" && action != "refresh") return;
            string context = planPopupContext;
            if (context == null)
            {
                planMessage = "Set up your streamer account in Settings to change your plan.";
                planMessageInk = RalmevelUi.CoralText;
                ShowPlanState(popup);
                return;
            }
            planBusy = true;
            planPending = Tuple.Create(action, tier);
            popup.SetBusy(PlanBusyText(planPending));
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> status = null;
                string url = null, error = null;
                try
                {
                    // Only checkout carries a tier; a card's tier on a portal request is not sent.
                    Dictionary<string, object> reply = webViewer.ScopedBillingCommand(action, action == "checkout" ? tier : null, context);
                    if (action == "refresh") status = webViewer.TikTokCommand("status");
                    else
                    {
                        // Stripe's pages are checked by host and command; any other link must be
                        // the service's purchases page.
                        object link; Uri uri;
                        url = reply.TryGetValue("url", out link) && Uri.TryCreate(link as string, UriKind.Absolute, out uri) && uri.Host.EndsWith(".stripe.com", StringComparison.OrdinalIgnoreCase)
                            ? WebViewerClient.ValidStripeBillingUrl((string)link, action)
                            : webViewer.BillingBrowserUrl(reply);
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                Ui(delegate
                {
                    planBusy = false;
                    planPending = null;
                    bool sameAccount = context == CurrentPageAccountContext();
                    if (error != null)
                    {
                        planMessage = (action == "refresh" ? "Your plan could not be checked: " : "The plan page could not be opened: ") + error;
                        planMessageInk = RalmevelUi.CoralText;
                    }
                    else if (action == "refresh")
                    {
                        planLastSync = DateTime.UtcNow;
                        // The plan is what this status reports; another account's status is
                        // dropped as in PollTikTokStatus.
                        ApplyTikTokStatus(sameAccount ? status : null);
                        if (planWaiting != null) PlanWaitTick();
                        else { planMessage = "Plan status checked with Viewer Link."; planMessageInk = RalmevelUi.Muted; }
                    }
                    else if (popup != planPopup || !sameAccount)
                    {
                        // The popup closed or the account changed meanwhile: the link is not
                        // opened.
                        planMessage = "The streamer account changed. Reopen the plans page before continuing.";
                        planMessageInk = RalmevelUi.CoralText;
                    }
                    else
                    {
                        try
                        {
                            if (planLinkOpener != null) planLinkOpener(url);
                            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                            // Nothing is bought here: the plan changes once the service's
                            // status reports it, which the wait below watches for.
                            planWaiting = action == "checkout" ? tier : action;
                            planWaitingFrom = PlanWaitKey();
                            planWaitUntil = DateTime.UtcNow.AddMinutes(15);
                            planReturnCheck = true;
                            if (!planTimerWired)
                            {
                                planTimerWired = true;
                                planWaitTimer.Tick += (object s, EventArgs e) => { PlanWaitTick(); };
                                FormClosed += (object s, FormClosedEventArgs e) => { planWaitTimer.Dispose(); };
                            }
                            if (planActivated == null)
                            {
                                planActivated = (object s, EventArgs e) => { PlanReturned(); };
                                Activated += planActivated;
                            }
                            planWaitTimer.Start();
                            planMessage = action == "checkout"
                                ? "Finish checkout in your browser. Your plan changes here once Viewer Link confirms the payment."
                                : "Manage your subscription in your browser. Changes show here once Viewer Link confirms them.";
                            planMessageInk = RalmevelUi.Soft;
                        }
                        catch (Exception ex)
                        {
                            planMessage = "Your browser could not be opened: " + ex.Message;
                            planMessageInk = RalmevelUi.CoralText;
                        }
                    }
                    if (planPopup != null && !planPopup.IsDisposed) { planPopup.SetBusy(null); ShowPlanState(planPopup); }
                });
            });
        }

        // The plan's tier and state as the service last reported them, or null while unknown.
        private string PlanWaitKey()
        {
            Dictionary<string, object> plan = currentTikTokStatusAvailable ? TikTokPlan(currentTikTokStatus) : null;
            return plan == null ? null : Convert.ToString(PlanValue(plan, "tier")) + ":" + Convert.ToString(PlanValue(plan, "state"));
        }

        // Every 10 seconds while a checkout or the portal is open in the browser: compares the
        // plan the status poll brings with the one before, until it changes or the wait ends.
        private void PlanWaitTick()
        {
            if (planWaiting == null) { planWaitTimer.Stop(); return; }
            string now = PlanWaitKey();
            // A plan first known during the wait is where the wait starts from.
            if (planWaitingFrom == null) planWaitingFrom = now;
            bool changed = now != null && now != planWaitingFrom;
            if (changed || DateTime.UtcNow >= planWaitUntil)
            {
                string tier = Convert.ToString(PlanValue(TikTokPlan(currentTikTokStatus), "tier"));
                planMessage = !changed ? "No plan change is confirmed yet. If you finished in your browser, choose Refresh status."
                    : tier == planWaiting ? "Your " + PlanBadge.Name(tier) + " plan is active."
                    : "Your plan changed. Viewer Link now reports " + (PlanBadge.Name(tier) ?? "an unverified plan") + ".";
                planMessageInk = changed ? RalmevelUi.Green : RalmevelUi.Muted;
                planWaiting = null;
                planWaitingFrom = null;
                planReturnCheck = false;
                planWaitTimer.Stop();
                if (planActivated != null) { Activated -= planActivated; planActivated = null; }
            }
            // The next tick compares the status this poll brings.
            else PollTikTokStatus();
            if (planPopup != null && !planBusy) ShowPlanState(planPopup);
        }

        // The window is active again: the first activation after the browser opened is the
        // return from it, so the plan is checked now rather than at the next tick.
        private void PlanReturned()
        {
            if (!planReturnCheck || planWaiting == null) return;
            planReturnCheck = false;
            if (planPopup != null) PlanRequest(planPopup, "refresh", null);
            else PollTikTokStatus();
        }
    }
}

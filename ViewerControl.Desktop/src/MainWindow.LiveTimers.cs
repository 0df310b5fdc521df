/*
 * Keeps a table of timed effects in progress, keyed by request id and fed by effect status
 * updates, and shows the entries for the selected game in an owner-drawn list. RecordLiveTimer
 * updates the table and calls RenderLiveTimers, which rebuilds the row texts, skips the work when
 * nothing changed, updates the running-count chip, edits the list in place and then resizes items
 * through FitLiveTimerRows. DrawLiveTimer paints each item, picking a compact or full layout from
 * the item height. The file also mirrors the game's "amount" editor into a local editor and parks
 * a closed sparks settings page instead of discarding it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Hides the open sparks page and keeps it as the parked page. At most one parked page is
        /// held: an earlier parked page that is a different, still-live control is removed from
        /// Controls and disposed first.
        /// </summary>
        private void CloseSparksSettings()
        {
            Panel page = sparksPage;
            if (page == null) return;
            sparksPage = null;
            if (parkedSparks != null && parkedSparks != page && !parkedSparks.IsDisposed) { Controls.Remove(parkedSparks); parkedSparks.Dispose(); }
            page.Visible = false;
            parkedSparks = page;
            SyncNav();
        }

        /// <summary>
        /// Status updates for bo3_zombies in RUNNING or STARTED are dropped without re-rendering.
        /// The other states that are not live remove the timer, except QUEUED and STARTING, which
        /// keep any entry that already exists.
        /// </summary>
        private void RecordLiveTimer(EffectStatus e)
        {
            if (e.GameId == "bo3_zombies" && (e.State == "RUNNING" || e.State == "STARTED")) return;
            if (e.State != "ACTIVE" && e.State != "RUNNING" && e.State != "RESTORE_PENDING" && e.State != "ENDING")
            {
                if (e.State != "QUEUED" && e.State != "STARTING") liveTimers.Remove(e.RequestId);
                RenderLiveTimers();
                return;
            }
            double remaining;
            // The return value is ignored, so remaining is whatever the out parameter receives. A
            // negative value is later shown as a game-run duration.
            TryGetRemainingMilliseconds(e.Data, out remaining);
            LiveTimer timer;
            if (!liveTimers.TryGetValue(e.RequestId, out timer))
            {
                timer = new LiveTimer { Game = e.GameId, EffectId = e.EffectId, Name = EffectDisplayName(string.IsNullOrEmpty(e.EffectId) ? e.RequestId : e.EffectId) };
                liveTimers[e.RequestId] = timer;
                // A known redemption row replaces the name taken from the effect or request id and
                // supplies the viewer shown in the full layout.
                ListViewItem row; if (redemptionRows.TryGetValue(e.RequestId, out row)) { timer.Name = EffectDisplayName(row.SubItems[2].Text); timer.Viewer = row.SubItems[1].Text; }
            }
            timer.State = e.State;
            timer.Remaining = remaining;
            timer.Received = DateTime.UtcNow;
            // Total keeps the largest remaining time seen so far, so the progress bar shrinks
            // against it. For example, reports of 30000 and then 12000 leave Total at 30000, and
            // the bar is 40% full.
            if (remaining > timer.Total) timer.Total = remaining;
            RenderLiveTimers();
        }

        private void RenderLiveTimers()
        {
            // While the window is minimized the list is left as it was. The next status update
            // refreshes it.
            if (WindowState == FormWindowState.Minimized) return;
            List<LiveTimerRow> rows = new List<LiveTimerRow>();
            foreach (LiveTimer timer in liveTimers.Values.Where(x => x.Game == selectedGameId))
            {
                // The seconds are rounded up. For example, 12300 ms gives "13s remaining", and 0
                // ms or less gives "0s remaining".
                string seconds = timer.State == "RESTORE_PENDING" ? "Restoration pending" : timer.Remaining < 0 ? "Native duration; awaiting game" : Math.Ceiling(Math.Max(0, timer.Remaining) / 1000).ToString() + "s remaining";
                if ((DateTime.UtcNow - timer.Received).TotalSeconds > 3) seconds += " (last reported; awaiting game)";
                rows.Add(new LiveTimerRow { Timer = timer, Text = timer.Name + "  —  " + seconds + "  ·  " + timer.State });
            }
            if (rows.Count == 0) rows.Add(new LiveTimerRow { Text = "No active timed effects" });
            // When every item's ToString() already equals the new text, the method returns before
            // the chip or the list is touched.
            if (liveTimerList.Items.Count == rows.Count && rows.Select((candidate, index) => liveTimerList.Items[index].ToString().Equals(candidate.Text)).All(same => same)) return;
            int timedCount = rows.Count(x => x.Timer != null);
            if (activeChip != null)
            {
                string old = activeChip.Value;
                if (timedCount > 0) activeChip.Set(timedCount + " running", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else activeChip.Set("None", RalmevelUi.Edge, RalmevelUi.Soft);
                // The chip's parent is laid out again only when the chip text changed.
                if (activeChip.Value != old && activeChip.Parent != null) activeChip.Parent.PerformLayout();
            }
            liveTimerList.BeginUpdate();
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i >= liveTimerList.Items.Count) liveTimerList.Items.Add(rows[i]);
                    else if (!liveTimerList.Items[i].ToString().Equals(rows[i].Text)) liveTimerList.Items[i] = rows[i];
                }
                // Without this the list never shrinks: a timer that ends leaves its row
                // behind, so `liveTimerList.Items.Count == rows.Count` can never hold again
                // until another timer shows up.
                while (liveTimerList.Items.Count > rows.Count)
                    liveTimerList.Items.RemoveAt(liveTimerList.Items.Count - 1);
                FitLiveTimerRows();
            }
            finally { liveTimerList.EndUpdate(); }
        }

        private void DrawLiveTimer(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when the list has no items to draw.
            if (e.Index < 0 || e.Index >= liveTimerList.Items.Count) return;
            LiveTimerRow rowItem = liveTimerList.Items[e.Index] as LiveTimerRow;
            Graphics g = e.Graphics;
            Rectangle rc = e.Bounds;
            using (SolidBrush backBrush = new SolidBrush(liveTimerList.BackColor)) { g.FillRectangle(backBrush, rc); }
            GraphicsState old = g.Save();
            RalmevelUi.Smooth(g);
            // The placeholder row, or any item without a timer, is drawn as a dashed frame whose
            // height is clamped to 20..150. The graphics state is restored before the text is
            // drawn.
            if (rowItem == null || rowItem.Timer == null)
            {
                Rectangle emptyRow = new Rectangle(rc.X + 1, rc.Y + 1, rc.Width - 3, Math.Max(20, Math.Min(rc.Height - 3, 150)));
                using (GraphicsPath emptyPath = RalmevelUi.Round(emptyRow, 12F)) using (Pen emptyPen = new Pen(RalmevelUi.Edge, 1.5F) { DashStyle = DashStyle.Dash }) { g.DrawPath(emptyPen, emptyPath); }
                g.Restore(old);
                Rectangle emptyText = new Rectangle(emptyRow.X + 16, emptyRow.Y + emptyRow.Height / 2 - 30, Math.Max(10, emptyRow.Width - 32), 22);
                RalmevelUi.Line(g, "Nothing running", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5F), RalmevelUi.Soft, emptyText, 0, false, true);
                TextRenderer.DrawText(g, "Timed effects count down here. You can end them all early with the button below.", RalmevelUi.FontOf(RalmevelFace.BodyBold, 12F), new Rectangle(emptyRow.X + 16, emptyText.Bottom + 4, Math.Max(10, emptyRow.Width - 32), 40), RalmevelUi.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                return;
            }
            LiveTimer timer = rowItem.Timer;
            bool stale = (DateTime.UtcNow - timer.Received).TotalSeconds > 3;
            // The compact layout applies when FitLiveTimerRows had to shrink items below 60 px.
            // For example, a 50 px list gives 50 px items, which are compact.
            bool compact = rc.Height < 60;
            // Leaving 8 px off the height makes the gap between stacked rows.
            Rectangle row = new Rectangle(rc.X, rc.Y, rc.Width - 1, Math.Max(20, rc.Height - 8));
            RalmevelUi.Fill(g, row, 12, Color.FromArgb(27, 31, 42));
            int iconSize = compact ? Math.Max(16, Math.Min(28, row.Height - 12)) : 36;
            Rectangle iconFrame = new Rectangle(row.X + 12, compact ? row.Y + (row.Height - iconSize) / 2 : row.Y + 12, iconSize, iconSize);
            RalmevelUi.Fill(g, iconFrame, 9, RalmevelUi.Inset);
            Image art = null;
            // An icon lookup that fails leaves the row without art. The name is used as the key
            // when there is no effect id.
            try { art = EffectIconFor(string.IsNullOrEmpty(timer.EffectId) ? timer.Name : timer.EffectId); } catch { }
            if (art != null) { Rectangle iconRect = Rectangle.Inflate(iconFrame, -3, -3); g.DrawImage(EffectArt.Sized(art, iconRect.Width), iconRect); }
            int textLeft = iconFrame.Right + 10, rightEdge = Math.Max(10, row.Right - 12), textWidth = Math.Max(10, rightEdge - textLeft);
            if (!compact)
            {
                Rectangle bar = new Rectangle(textLeft, row.Bottom - 12 - 6, textWidth, 6);
                RalmevelUi.Fill(g, bar, 3, RalmevelUi.Edge);
                // The fill never drops below 3% of the bar, so a nearly finished timer still shows
                // a sliver. For example, 9000 of 30000 on a 200 px bar fills 60 px. A negative
                // Remaining or a zero Total leaves only the track.
                if (timer.Remaining >= 0 && timer.Total > 0) { double frac = Math.Max(0.03, Math.Min(1, timer.Remaining / timer.Total)); int w = (int)Math.Round(bar.Width * frac); if (w > 0) RalmevelUi.Fill(g, new Rectangle(bar.X, bar.Y, w, bar.Height), 3, stale ? RalmevelUi.Muted : RalmevelUi.Green); }
            }
            g.Restore(old);
            string secs = timer.State == "RESTORE_PENDING" ? "Restoration pending" : timer.Remaining < 0 ? "Game timer" : Math.Ceiling(Math.Max(0, timer.Remaining) / 1000) + " s left";
            if (stale && timer.State != "RESTORE_PENDING") secs += " · waiting";
            Font nameFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14.5F), detailFont = RalmevelUi.FontOf(RalmevelFace.BodyBold, 12F);
            if (compact)
            {
                // The time text takes at most half the text width. The name gets the rest minus an
                // 8 px gap.
                int timeWidth = Math.Min(textWidth / 2, RalmevelUi.Width(secs, detailFont, 0) + 2);
                RalmevelUi.Line(g, secs, detailFont, RalmevelUi.Muted, new Rectangle(row.Right - 12 - timeWidth, row.Y, timeWidth, row.Height), 0, true, false);
                RalmevelUi.Line(g, timer.Name, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5F), RalmevelUi.Cream, new Rectangle(textLeft, row.Y, Math.Max(10, textWidth - timeWidth - 8), row.Height), 0, false, false);
            }
            else
            {
                RalmevelUi.Line(g, timer.Name, nameFont, RalmevelUi.Cream, new Rectangle(textLeft, row.Y + 11, textWidth, 20), 0, false, false);
                string who = timer.Viewer == "Streamer (local test)" ? "You (test)" : timer.Viewer;
                RalmevelUi.Line(g, secs + (string.IsNullOrEmpty(who) ? "" : " · " + who), detailFont, stale ? RalmevelUi.Muted : RalmevelUi.Soft, new Rectangle(textLeft, row.Y + 32, textWidth, 17), 0, false, false);
            }
        }

        private void FitLiveTimerRows()
        {
            // The list counts as empty when it has no items, or when its single item is not a
            // LiveTimerRow that carries a timer.
            bool empty = liveTimerList.Items.Count == 0 || (liveTimerList.Items.Count == 1 && !(liveTimerList.Items[0] is LiveTimerRow && ((LiveTimerRow)liveTimerList.Items[0]).Timer != null));
            int height = liveTimerList.ClientSize.Height;
            // The placeholder fills the list height, clamped to 20..255. A timer row is 78 px,
            // unless a list shorter than that, but above 0, forces max(40, height) so that a full
            // row still fits.
            int preferred = empty ? Math.Max(20, Math.Min(255, height)) : height > 0 && height < 78 ? Math.Max(40, height) : 78;
            if (liveTimerList.ItemHeight != preferred) liveTimerList.ItemHeight = preferred;
        }

        private void SyncLocalAmount()
        {
            NumericUpDown source;
            bool inGame = integerEditors.TryGetValue("amount", out source);
            ShowAmountRow(inGame);
            if (!inGame) return;
            // A widened maximum must be applied before the value.
            syncingAmount = true;
            // Minimum is copied before Maximum. NumericUpDown raises Maximum to match when the new
            // Minimum exceeds it.
            localAmount.Minimum = source.Minimum;
            localAmount.Maximum = source.Maximum;
            localAmount.Increment = source.Increment;
            localAmount.Value = source.Value;
            syncingAmount = false;
        }

        // The card is laid out again only when the row's state actually changes.
        private void ShowAmountRow(bool show)
        {
            bool changed = amountRowShown != show;
            amountRowShown = show;
            // The row is always visible. A false show only disables the editor, so its place on
            // the card stays the same.
            localAmountRow.Visible = true;
            localAmount.Enabled = show;
            if (changed && effectsCard != null) effectsCard.PerformLayout();
        }
    }
}

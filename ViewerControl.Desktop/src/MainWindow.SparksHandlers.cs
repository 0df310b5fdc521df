/*
 * Handles the Sparks settings page's save, resize and reload actions, and paints a flat drop-down
 * box. Saving writes preferences through form.webViewer.Sparks, then reads them back so that saved
 * and savedPolicyKey match what storage returned. ReloadSaved compares the stored key with
 * savedPolicyKey and either keeps the user's draft or refreshes every control. The resize handler
 * clamps the root height and drops the right column on narrow pages. FlatCombo draws its own arrow
 * and border over the normal paint output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        private sealed partial class SparksPage
        {
            public void OnSaveClick(object s, EventArgs e)
            {
                try
                {
                    // One amount feeds both StartingSparks and RefillAmount, so starting claims
                    // and refills always add the same number; an unchecked custom flag falls back
                    // to the preferred value.
                    int sparksAmount = customAmount ? (int)amount.Value : preferredAmount;
                    int intervalMinutes = customInterval ? (int)interval.Value : preferredInterval;
                    form.webViewer.Sparks.Save(new SparksPreferences
                    {
                        StartingSparks = sparksAmount,
                        RefillEnabled = enabled.Checked,
                        RefillAmount = sparksAmount,
                        IntervalMinutes = intervalMinutes,
                        Mode = "add"
                    });
                    preferredAmount = sparksAmount;
                    preferredInterval = intervalMinutes;
                    // Reading back instead of reusing the object just built keeps saved and its
                    // key in step with storage, which ReloadSaved later compares against.
                    saved = form.webViewer.Sparks.Read();
                    savedPolicyKey = SparksPolicyKey(saved);
                    status.ForeColor = RalmevelUi.Green;
                    status.Text = planKnown
                        ? "Saved. Starting claims and refills each add " + amount.Value + " Sparks. Current deadlines stay; interval changes apply after the next claim."
                        : "Saved preferences. Connect to verify your plan allowance. Current refill deadlines stay unchanged.";
                }
                catch (Exception ex)
                {
                    // If Save itself throws, the preferred values and saved keep their old
                    // contents and only the exception message is shown.
                    status.ForeColor = RalmevelUi.CoralText;
                    status.Text = "Not saved. " + ex.Message;
                }
            }

            public void OnPageResize(object s, EventArgs e)
            {
                if (page.IsDisposed) return;
                // Height is clamped to 660–740; for example, a client height of 800 with 20 of
                // vertical padding gives 780, which becomes 740, while 500 becomes 660.
                int rootHeight = Math.Max(660, Math.Min(740, page.ClientSize.Height - page.Padding.Vertical));
                if (root.Height != rootHeight) root.Height = rootHeight;
                // Below 900 pixels of usable width the right column gets zero width, and the left
                // margin is removed so the left side fills the page.
                float rightWidth = page.ClientSize.Width - page.Padding.Horizontal < 900 ? 0 : 330;
                if (body.ColumnStyles[1].Width != rightWidth)
                {
                    body.ColumnStyles[1].Width = rightWidth;
                    right.Visible = rightWidth > 0;
                    left.Margin = new Padding(0, 0, rightWidth > 0 ? 16 : 0, 0);
                }
            }

            public void ReloadSaved()
            {
                SparksPreferences stored = form.webViewer.Sparks.Read();
                // An unchanged key means nothing relevant changed, so the controls and status stay
                // as they are.
                if (SparksPolicyKey(stored) == savedPolicyKey) return;
                // With a draft, saved and savedPolicyKey keep their old values, so this warning
                // returns on every reload until the user saves.
                if (sparksDraft())
                {
                    status.ForeColor = RalmevelUi.CoralText;
                    status.Text = "Saved settings changed on another PC. Your draft is kept; save to replace them.";
                    return;
                }
                saved = stored;
                savedPolicyKey = SparksPolicyKey(stored);
                preferredAmount = stored.StartingSparks;
                preferredInterval = stored.IntervalMinutes;
                customAmount = customInterval = false;
                planKey = null;
                amount.Value = Fit(amount, preferredAmount);
                enabled.Checked = stored.RefillEnabled;
                interval.Value = Fit(interval, preferredInterval);
                status.Text = "Saved account settings loaded.";
                status.ForeColor = RalmevelUi.Muted;
                // The form is told only after every control shows the stored values.
                form.sparksPlanChanged();
            }
        }
    }

    internal class FlatCombo : ComboBox
    {
        public FlatCombo()
        {
            // DropDownList lets the user pick from the list only, with no typed text.
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Message 15 is WM_PAINT; drawing after the base paint covers the system drop-down
            // button.
            if (m.Msg != 15 || !IsHandleCreated) return;
            using (Graphics g = Graphics.FromHwnd(Handle))
            {
                Rectangle rect = ClientRectangle;
                int buttonWidth = SystemInformation.VerticalScrollBarWidth + 2;
                // The button area is one scrollbar width plus 2 wide and sits 1 pixel inside the
                // border on the top, right and bottom.
                Rectangle buttons = new Rectangle(rect.Right - buttonWidth - 1, rect.Y + 1, buttonWidth, rect.Height - 2);
                using (SolidBrush mask = new SolidBrush(BackColor)) g.FillRectangle(mask, buttons);
                float cx = buttons.X + buttons.Width / 2f;
                float cy = rect.Height / 2f;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen pen = new Pen(Enabled ? RalmevelUi.Soft : RalmevelUi.Gray, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    // A chevron 8 pixels wide and 4 tall, centred in the button area.
                    g.DrawLines(pen, new[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });
                }
                g.SmoothingMode = SmoothingMode.Default;
                // The border is green while focused or open; Width − 1 and Height − 1 keep the
                // outline inside the client area.
                using (Pen line = new Pen(Focused || DroppedDown ? RalmevelUi.Green : RalmevelUi.ButtonLine)) g.DrawRectangle(line, 0, 0, rect.Width - 1, rect.Height - 1);
            }
        }
    }
}

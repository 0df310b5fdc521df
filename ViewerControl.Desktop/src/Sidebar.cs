/*
 * Builds the dark left navigation rail and a separate borderless window that shows a captured page
 * bitmap. The rail paints its brand text and plan badge itself. It hosts nav items, the Upgrade
 * button, a Tools flow panel and status cards as child controls, and places them in OnLayout from
 * fixed offsets: nav from the top, cards stacked up from the bottom, tools between. SetPlan
 * normalizes the plan before the badge repaints. The badge rectangle is only set during painting,
 * so hover and click tests match nothing before the first paint. The frame window draws its bitmap
 * unscaled at the origin and disposes that bitmap when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // Dark left rail with the brand block, the page navigation, an optional game-tools group,
    // the solid green Upgrade action and the stacked status cards.
    internal sealed class Sidebar : Panel
    {
        public const int SideWidth = 236;
        private const int Gutter = 16;

        // The plan badge under the title block
        public const int PlanTop = 70, PlanHeight = 34;
        private string planTier;          // "free" | "pro" | "ultimate" | null while checking
        private string planState;         // null or the subscription state, e.g. "past_due"
        private string planHint;
        /// <summary>
        /// Recomputed on every paint and empty until the first one; hover, tooltip and click tests
        /// all read it.
        /// </summary>
        private Rectangle planBadge;
        /// <summary>
        /// planTipShown keeps the tooltip from being re-shown on every mouse move while the pointer
        /// stays on the badge.
        /// </summary>
        private bool planHover, planTipShown;
        public event EventHandler PlanBadgeClick;

        public string PlanBadgeText { get { return PlanBadge.Name(planTier); } }
        /// <summary>
        /// Only a paid tier in the past_due state draws the warning look.
        /// </summary>
        public bool PlanBadgeWarning { get { return (planTier == "pro" || planTier == "ultimate") && planState == "past_due"; } }
        public Rectangle PlanBadgeBounds { get { return planBadge; } }

        public void SetPlan(string tier, string state, string hint)
        {
            // Unknown tiers become null, the "checking" state. An expired subscription is shown as
            // free, so ("pro", "expired") becomes tier "free".
            if (tier != "free" && tier != "pro" && tier != "ultimate") tier = null;
            else if (state == "expired") tier = "free";
            // Free or checking plans carry no state, so a stale past_due cannot keep the warning
            // on.
            if (tier == null || tier == "free") state = null;
            // An unchanged plan skips both the accessible update and the repaint.
            if (tier == planTier && state == planState && hint == planHint) return;
            planTier = tier; planState = state; planHint = hint;
            // The hint, when given, wins over the generated "X plan" or "Checking your plan"
            // description.
            AccessibleDescription = hint ?? (tier == null ? "Checking your plan" : PlanBadge.Name(tier) + " plan");
            Invalidate(new Rectangle(0, 0, Width, PlanTop + PlanHeight + 2));   // strip + the gap below it
        }

        private void HidePlanTip()
        {
            if (planTipShown) { planTip.Hide(this); planTipShown = false; }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // An empty badge rectangle means nothing has been painted yet, so no hover is
            // possible.
            bool over = !planBadge.IsEmpty && planBadge.Contains(e.Location);
            Cursor = over ? Cursors.Hand : Cursors.Default;
            if (over != planHover) { planHover = over; Invalidate(planBadge); }
            // The tooltip appears 6 px under the badge for 6 seconds, once per entry, and only
            // when there is a hint to show.
            if (over && !planTipShown && !string.IsNullOrEmpty(planHint))
            { planTip.Show(planHint + " · click to manage", this, planBadge.Left, planBadge.Bottom + 6, 6000); planTipShown = true; }
            else if (!over) HidePlanTip();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            HidePlanTip();
            Cursor = Cursors.Default;
            if (planHover) { planHover = false; Invalidate(planBadge); }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only a left click inside the badge raises PlanBadgeClick, and the tooltip is hidden
            // first.
            if (e.Button == MouseButtons.Left && !planBadge.IsEmpty && planBadge.Contains(e.Location))
            { HidePlanTip(); if (PlanBadgeClick != null) PlanBadgeClick(this, EventArgs.Empty); }
        }
        protected override void Dispose(bool disposing)
        {
            // The ToolTip is a component, not a child control, so base disposal would not release
            // it.
            if (disposing) planTip.Dispose();
            base.Dispose(disposing);
        }

        private readonly List<NavItem> items = new List<NavItem>();
        private readonly List<SideStatusCard> cards = new List<SideStatusCard>();
        /// <summary>
        /// Tools never sizes itself; OnLayout sets its height from the visible rows.
        /// </summary>
        public readonly FlowLayoutPanel Tools = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = false,
            Margin = Padding.Empty, Padding = Padding.Empty, BackColor = RalmevelUi.Sidebar,
        };
        public readonly RalmevelButton Upgrade = new RalmevelButton("Upgrade plan", RalmevelButton.Kind.Primary, null)
        {
            TextPx = 14, Tracking = 0, FaceHeight = 40, Height = 44, Surface = RalmevelUi.Sidebar,
            AccessibleName = "Upgrade plan",
        };
        // The badge shows a live plan, so its hover explains WHAT it means (no other hover exists here)
        private readonly ToolTip planTip = new ToolTip { InitialDelay = 250, ReshowDelay = 100, AutoPopDelay = 8000 };

        public Sidebar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Left; Width = SideWidth; BackColor = RalmevelUi.Sidebar;
            Padding = Padding.Empty; Margin = Padding.Empty;
            AccessibleName = "Navigation"; AccessibleRole = AccessibleRole.Grouping;
            Theme.Lock(this);
            Theme.Lock(Tools);
            Tools.AccessibleName = "Game tools";
            // Every added tool is forced to 44 px with a 6 px bottom gap. Buttons also get the
            // rail's surface and text settings.
            Tools.ControlAdded += delegate(object s, ControlEventArgs e)
            {
                Control c = e.Control;
                c.AutoSize = false;
                c.Margin = new Padding(0, 0, 0, 6);
                c.Height = 44;
                RalmevelButton button = c as RalmevelButton;
                if (button != null) { button.Surface = RalmevelUi.Sidebar; button.TextPx = 12.5f; button.Tracking = 0.4f; }
                // Visibility changes relayout the rail, so a hidden tool gives back its 50 px.
                c.VisibleChanged += delegate { PerformLayout(); };
                PerformLayout();
            };
            // Tab order: nav items use 1, 2, 3..., then Upgrade is 40, Tools 50 and cards 60 and
            // up. This holds while fewer than 40 nav items exist.
            Tools.TabIndex = 50;
            Controls.Add(Tools);
            Upgrade.TabIndex = 40;
            Controls.Add(Upgrade);
        }

        public IList<NavItem> NavItems { get { return items; } }

        public NavItem AddNav(string text, string page, string icon, bool enabled)
        {
            // Disabled items are labelled "Soon".
            NavItem item = new NavItem(text, page, icon) { Enabled = enabled, Note = enabled ? null : "Soon" };
            items.Add(item);
            item.TabIndex = items.Count;
            Controls.Add(item);
            PerformLayout();
            return item;
        }

        public void SetActive(string page)
        {
            // Every item whose page matches becomes active and all others inactive; an unknown
            // page leaves none active.
            foreach (NavItem item in items) item.Active = item.Page == page;
        }

        public void SetCards(params SideStatusCard[] next)
        {
            // Skip when the committed set is unchanged.
            if (cards.SequenceEqual(next)) return;
            SuspendLayout();
            foreach (SideStatusCard existing in cards)
                if (!next.Contains(existing)) { existing.Visible = false; }
            cards.Clear();
            cards.AddRange(next);
            foreach (SideStatusCard card in cards)
            {
                // A card becomes a child only once; re-adding it just makes it visible again.
                if (card.Parent != this) { card.TabIndex = 60 + Controls.Count; Controls.Add(card); }
                card.Visible = true;
            }
            // Resuming with layout runs OnLayout, which may hide again cards that do not fit.
            ResumeLayout(true);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Width minus the 1 px right edge line and both gutters: 236 - 1 - 32 = 203.
            int inner = Width - 1 - Gutter * 2;
            // The page list starts 12 below the plan badge: PlanTop 70 + PlanHeight 34 + 12 = 116.
            int y = PlanTop + PlanHeight + 12;                 // below the badge (70..104) and a 12 gap
            // Each item is 40 px tall on a 44 px pitch, leaving 4 px between items.
            foreach (NavItem item in items) { item.SetBounds(Gutter, y, inner, 40); y += 44; }
            // The Upgrade action sits 8 dp beneath the page list.
            Upgrade.SetBounds(Gutter, y + 8, inner, 44); y += 52;
            // Stacked cards fill the free rail from the bottom and compact when crowded; cards that
            // still don't fit are hidden, but the first one always shows.
            int bottom = Height - 22, available = bottom - (y + 12);
            {
                List<SideStatusCard> visibleCards = new List<SideStatusCard>();
                // Crowded means the cards at full height plus a 10 px gap each would overrun the
                // free space.
                bool crowded = cards.Sum(delegate(SideStatusCard card) { return card.ExpandedHeightFor(inner) + 10; }) > available;
                // When crowded, only non-dismissible cards are compacted; dismissible ones keep
                // their full height.
                foreach (SideStatusCard card in cards) card.Compact = crowded && !card.Dismissible;
                int height = 0;
                foreach (SideStatusCard card in cards)
                {
                    int cardHeight = card.PreferredHeightFor(inner) + 10;
                    // Greedy in list order: a card that does not fit is skipped, but a later,
                    // shorter one may still fit. The first card is always kept, even if it
                    // overflows.
                    if (height + cardHeight <= available || visibleCards.Count == 0) { visibleCards.Add(card); height += cardHeight; }
                }
                // Visible is set only where it differs, so unchanged cards do not raise visibility
                // events.
                foreach (SideStatusCard card in cards) if (card.Visible != visibleCards.Contains(card)) card.Visible = visibleCards.Contains(card);
                // Walking backwards stacks the cards up from the bottom, so the first card ends up
                // on top, with 10 px between cards.
                for (int i = visibleCards.Count - 1; i >= 0; i--)
                {
                    SideStatusCard card = visibleCards[i];
                    int cardHeight = card.PreferredHeightFor(inner);
                    bottom -= cardHeight;
                    card.SetBounds(Gutter, bottom, inner, cardHeight);
                    bottom -= 10;
                }
            }
            // Tools sit just above the cards, but never above the Upgrade action.
            {
                // nav repeats the Upgrade bottom: 3 items give 116 (PlanTop + PlanHeight + 12) + 132 + 8 + 44 = 300. toolY
                // undoes the trailing 10 and leaves 12 above the top card.
                int nav = PlanTop + PlanHeight + 12 + items.Count * 44 + 8 + 44, toolY = bottom + 10 - 12;
                int rows = 0;
                // Each visible tool is stretched to the inner width; with the 44 px height and 6
                // px margin every row adds 50.
                foreach (Control c in Tools.Controls) if (c.Visible) { c.Width = inner; rows += c.Height + c.Margin.Vertical; }
                // The panel's bottom aims 12 px above the top card, or at Height - 24 when no card
                // shows. It is pushed down to 12 px below Upgrade if that would be higher, and
                // kept at least 1 px tall.
                Tools.SetBounds(Gutter, Math.Max(nav + 12, toolY - rows), inner, Math.Max(1, rows));
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole rail is repainted from scratch, followed by a 1 px edge line on its right
            // side.
            using (SolidBrush fill = new SolidBrush(RalmevelUi.Sidebar)) g.FillRectangle(fill, ClientRectangle);
            using (Pen line = new Pen(RalmevelUi.Edge)) g.DrawLine(line, Width - 1, 0, Width - 1, Height);
            ShellIcons.Logo(g, new RectangleF(Gutter + 6, 22, 36, 36));
            Font displayBold = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 18);
            Font bodyBold = RalmevelUi.FontOf(RalmevelFace.BodyBold, 11);
            {
                string version = "v2.17.86";
                RalmevelUi.Line(g, "Viewer Link", displayBold, RalmevelUi.Cream, new Rectangle(68, 20, Width - 80, 24));
                RalmevelUi.Line(g, version, bodyBold, RalmevelUi.Muted, new Rectangle(68, 44, Width - 80, 15));
                // This is the rectangle that hover and click tests use, so they match exactly what
                // was painted.
                planBadge = new Rectangle(Gutter, PlanTop, Width - 1 - Gutter * 2, PlanHeight);
                PlanBadge.Strip(g, planBadge, planTier, PlanBadgeWarning, planHover);
            }
        }
    }

    // A borderless, non-activating tool window that shows a captured bitmap of a page.
    internal sealed class PagePresentationFrame : Form
    {
        /// <summary>
        /// Owned by the window: it is disposed with the form and must not be disposed by the
        /// caller.
        /// </summary>
        private Bitmap frame;
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        /// <summary>
        /// Bounds are placed manually in screen coordinates, and auto-scaling is off so the window
        /// stays the size it was given.
        /// </summary>
        internal PagePresentationFrame(Bitmap image, Rectangle bounds)
        {
            frame = image;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual; Bounds = bounds;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// Showing the frame does not take activation away from the current window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        // No DWM show/hide animation for the frame.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int disabled = 1;
            DwmSetWindowAttribute(Handle, 3, ref disabled, 4);    // DWMWA_TRANSITIONS_FORCEDISABLED
        }
        protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00000080 | 0x08000000; return p; } }
        protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0); }
        protected override void WndProc(ref Message m) { if (m.Msg == 0x21) m.Result = (IntPtr)4; else base.WndProc(ref m); }
        /// <summary>
        /// Clearing the field after disposal makes any later paint draw nothing instead of touching
        /// a disposed bitmap.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && frame != null) { frame.Dispose(); frame = null; } base.Dispose(disposing); }
    }
}

/*
 * Full-window control that darkens the host and draws a centred rounded dialog with a header, a
 * status strip, a scrolling panel of plan cards and a footer with a message and two buttons.
 * Callers push state in through Apply, SetMessage and SetBusy; user choices leave only through
 * Requested (an action id plus a tier or null) or Dismissed, so the host decides what happens
 * next. OnLayout computes the dialog, strip and footer rectangles, places the card panel and
 * buttons, and drops the cached background bitmap when any of them moved. OnPaint then rebuilds
 * that bitmap through EnsureBackground and draws the changing text over it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ViewerControl.Desktop {
	// Modal chooser for the Free, Pro and Ultimate plans.
	// Escape or a left click outside the dialog dismisses it.
	internal sealed class PlanPopup : Control {
		/// <summary>
		/// Pad insets content from the dialog edge, HeaderHeight reserves the title block, Gap
		/// spaces cards and text and also sets the close icon size, and FooterHeight sizes the
		/// message and button row.
		/// </summary>
		const int Pad = 28, HeaderHeight = 74, Gap = 16, FooterHeight = 58;

		// Matches the host card fill and keeps the plan cards readable.
		public static readonly Color DialogFill = RalmevelUi.Sidebar;

		/// <summary>
		/// Bitmap of the static chrome, covering the whole control; OnLayout disposes it when
		/// geometry changes and the next paint rebuilds it.
		/// </summary>
		Image background;
		/// <summary>
		/// Written only by OnLayout; painting and outside-click testing read them, so they stay
		/// empty until a layout at positive size.
		/// </summary>
		Rectangle dialog, strip, footer;
		readonly RalmevelButton close;
		readonly RalmevelButton refresh;
		readonly RalmevelButton manage;
		readonly Panel body;
		readonly PlanCard[] cards;
		/// <summary>
		/// Card clicks pass the card's action id and tier; the footer buttons pass "refresh" or
		/// "portal" with a null tier.
		/// </summary>
		public event Action<string, string> Requested;
		public event EventHandler Dismissed;

		string tier;
		string notice;
		/// <summary>
		/// Non-null means busy; the Busy property and the footer text both read it.
		/// </summary>
		string busyText;
		bool stacked;
		bool scrolls;

		string account = "", statusLine = "Checking your current plan...";
		string message = ""; Color statusInk = RalmevelUi.Muted, messageInk = RalmevelUi.Muted;

		public PlanPopup() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
			         ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
			         ControlStyles.OptimizedDoubleBuffer, true);
			// Visible around the dialog, because EnsureBackground clears the whole bitmap to this
			// colour.
			BackColor = Color.FromArgb(7, 8, 12);
			TabStop = true;
			AccessibleRole = AccessibleRole.Dialog;
			AccessibleName = "Choose your plan";

			close = new RalmevelButton("", RalmevelButton.Kind.DarkCircle, "close") {
				IconSize = Gap, Surface = DialogFill, AccessibleName = "Close plans"
			};
			close.Size = new Size(40, 40);
			refresh = new RalmevelButton("Refresh status", RalmevelButton.Kind.Ghost, null) {
				TextPx = 13.5f, Tracking = 0f, FaceHeight = 40, Surface = DialogFill,
				AccessibleName = "Refresh plan status", Enabled = false
			};
			manage = new RalmevelButton("Manage subscription", RalmevelButton.Kind.Ghost, "external") {
				TextPx = 13.5f, Tracking = 0f, FaceHeight = 40, IconSize = 14, Surface = DialogFill,
				AccessibleName = "Manage subscription", Enabled = false
			};
			// Starting sizes only; OnLayout measures both buttons again before placing them.
			foreach (var button in new[] { refresh, manage })
				button.Size = button.GetPreferredSize(Size.Empty);

			body = new Panel { AutoScroll = true, BackColor = DialogFill, AccessibleName = "Plans", TabStop = false };
			Theme.Lock(body);
			cards = PlanOffer.All().Select(offer => new PlanCard(offer)).ToArray();
			foreach (var card in cards) {
				// The card's action id is forwarded together with its tier.
				// The handler reads the card's Tag when clicked, so an action set later by
				// card.Apply is the one raised. A null or empty Tag raises nothing.
				card.Action.Click += (s, e) => {
					var action = card.Action.Tag as string;
					if (!string.IsNullOrEmpty(action)) Raise(action, card.Offer.Tier);
				};
				body.Controls.Add(card);
			}

			close.Click += (s, e) => Dismiss();
			refresh.Click += (s, e) => Raise("refresh", null);
			manage.Click += (s, e) => Raise("portal", null);
			Controls.AddRange(new Control[] { body, close, refresh, manage });
			Theme.Lock(this);
			RalmevelUi.DarkScrollbars(body);
		}

		public string CurrentTier => tier;
		public string StatusLine => statusLine;

		public string Notice => notice;

		// Transient busy text takes precedence over static guidance.
		public string Message => busyText ?? message;
		public bool Stacked => stacked;
		public bool Scrolls => scrolls;
		public Rectangle Dialog => dialog;

		public void FocusClose() {
			if (close.CanFocus) close.Focus();
		}

		void Raise(string action, string target) {
			// Copying the delegate first keeps a handler removed between the check and the call
			// from causing a null invocation.
			var raise = Requested; if (raise != null) raise(action, target);
		}
		void Dismiss() {
			var d = Dismissed; if (d != null) d(this, EventArgs.Empty);
		}

		public bool HandleKey(Keys key) {
			// Only Escape is consumed; returning true stops ProcessCmdKey from passing it to the
			// base class.
			if(key==Keys.Escape){Dismiss();return true;}
			return false;
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
			HandleKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			// Clicks on child controls go to those children, so this sees only the popup's own
			// surface; a click inside the dialog but not on a child does nothing.
			if (e.Button == MouseButtons.Left && !dialog.Contains(e.Location)) Dismiss();
		}

		public void Apply(string currentTier, string accountText, string status, Color statusColor,
			string noticeText, PlanCardView[] views, bool manageEnabled, bool refreshEnabled) {
			// Computed before notice is overwritten, and null compares equal to an empty string,
			// so clearing an already empty notice does not force a relayout.
			var noticeChanged = (noticeText ?? "") != (notice ?? "");
			tier = currentTier;
			account = accountText ?? "";
			statusLine = status ?? "";
			statusInk = statusColor;
			// A blank or whitespace notice is stored as null, so the strip reserves no notice
			// lines for it.
			notice = string.IsNullOrWhiteSpace(noticeText) ? null : noticeText;

			// Each card takes the view for its own tier.
			foreach (var card in cards) {
				// A tier missing from views keeps its previous card state; if a tier appears
				// twice, the first view wins.
				var view = views.FirstOrDefault(v => v.Tier == card.Offer.Tier);
				if(view!=null)card.Apply(view);
			}

			// Busy overrides the caller's flags, so Apply during work cannot re-enable the footer
			// buttons.
			manage.Enabled = manageEnabled && busyText == null;
			refresh.Enabled = refreshEnabled && busyText == null;
			// Runs after card.Apply so that a view enabling a card action cannot undo the busy
			// lock.
			if (busyText != null) foreach (var card in cards) card.Action.Enabled = false;
			UpdateAccessibleDescription();
			// A Notice appearing or vanishing changes the Strip's height.
			if (noticeChanged) PerformLayout();
			// Passing false repaints only this control, not the card panel or the buttons.
			Invalidate(false);
		}

		void UpdateAccessibleDescription() {
			// A null or unrecognised tier is announced as "unavailable".
			var planName = tier == "ultimate" ? "Ultimate" : tier == "pro" ? "Pro" : tier == "free" ? "Free" : "unavailable";
			AccessibleDescription =
				("Current plan: " + planName + ". ") +
				statusLine + (notice != null ? " " + notice : "") + " " + Message;
		}
		// Any previously applied snapshot remains visible while asynchronous work is in flight.
		public void SetMessage(string text, Color ink) {
			message = text ?? ""; messageInk = ink; UpdateAccessibleDescription();
			// Repaints only the footer grown by 4 px, leaving the cached background and cards
			// alone.
			Invalidate(new Rectangle(footer.X - 4, footer.Y - 4, footer.Width + 8, footer.Height + 8));
		}

		// While busy, every plan and footer action is disabled.
		public void SetBusy(string text) {
			busyText = text; UpdateAccessibleDescription();
			// SetBusy(null) only clears the text; the buttons come back through a later Apply,
			// which reads busyText again.
			if (text != null) {
				foreach (var card in cards) card.Action.Enabled = false;
				manage.Enabled = false;
				refresh.Enabled = false;
			}
			Invalidate(new Rectangle(footer.X - 4, footer.Y - 4, footer.Width + 8, footer.Height + 8));
		}
		public bool Busy => busyText != null;

		static Font TitleFont => RalmevelUi.FontOf(RalmevelFace.DisplayBold, 27);
		static Font KickerFont => RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12);
		static Font SubFont => RalmevelUi.FontOf(RalmevelFace.BodyBold, 14);
		static Font StripFont => RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f);
		static Font PillFont => RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f);
		static Font MessageFont => RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f);

		/// <summary>
		/// At most three lines, wrapped to the width minus 32 (Gap on both sides), never narrower
		/// than 80.
		/// </summary>
		List<string> NoticeLines(int width) => notice == null
			? new List<string>() : RalmevelUi.Wrap(notice, StripFont, Math.Max(80, width - 32), 0, 3);

		protected override void OnLayout(LayoutEventArgs e) {
			base.OnLayout(e);
			// A minimised or zero-sized host would give negative geometry, so layout waits for a
			// real size.
			if (Width <= 0 || Height <= 0) return;
			var value = dialog;
			var oldStrip = strip;
			var oldFooter = footer;
			// For a 900x700 window the margin is 12, width is min(1120, 876) = 876, contentWidth
			// is 820, and 820 >= 782 keeps the cards side by side.
			int margin = Width < 960 || Height < 680 ? 12 : Pad;
			int width = Math.Max(320, Math.Min(1120, Width - margin * 2));
			int contentWidth = width - 56;
			stacked = contentWidth < 782;

			// Each notice line takes 18 px, with 10 px of padding below the last line.
			int noticeHeight = notice == null ? 0 : NoticeLines(contentWidth).Count * 18 + 10;
			int stripHeight = 50 + noticeHeight;
			// 116 is Pad + HeaderHeight + 14, the strip's top offset; after the strip come 18 px
			// above the cards, 18 below them, the footer and a 22 px bottom inset.
			int fixedHeight = 116 + stripHeight + 18 + 18 + FooterHeight + 22;
			// Three columns share two gaps, so 820 wide gives (820 - 32) / 3 = 262 per card.
			int cardWidth = stacked ? contentWidth : (contentWidth - Gap * 2) / 3;
			int cardHeight = cards.Max(c => c.PreferredHeightFor(cardWidth));
			int desired = stacked ? cards.Length * cardHeight + (cards.Length - 1) * Gap : cardHeight;
			// The dialog is at least 260 tall and never taller than the window minus both margins.
			int height = Math.Max(260, Math.Min(Height - margin * 2, fixedHeight + desired));
			// When the content is taller than the window, the dialog keeps at least half a margin
			// from the top.
			dialog = new Rectangle((Width - width) / 2, Math.Max(margin / 2, (Height - height) / 2), width, height);
			int left = dialog.X+Pad, top = dialog.Y + Pad;
			// The 40 px close button overhangs the padded corner by 6 px right and up.
			close.SetBounds(dialog.Right - Pad + 6 - 40, top - 6, 40, 40);
			this.strip = new Rectangle(left, top + HeaderHeight + 14, contentWidth, stripHeight);
			footer = new Rectangle(left, dialog.Bottom - 22 - FooterHeight, contentWidth, FooterHeight);

			int bodyTop = this.strip.Bottom + 18;
			int bodyHeight = Math.Max(60, footer.Y - 18 - bodyTop);
			scrolls = desired > bodyHeight;
			// A vertical scrollbar takes the panel's width, so cards shrink by its width plus 4
			// and are measured again.
			if (scrolls) {
				int scrollbar = SystemInformation.VerticalScrollBarWidth + 4;
				cardWidth = stacked ? contentWidth - scrollbar : (contentWidth - scrollbar - Gap * 2) / 3;
				cardHeight = cards.Max(c => c.PreferredHeightFor(cardWidth));
			}
			body.SuspendLayout();
			// The scroll position resets only when the panel or the card size changes, so
			// relayouts from Apply keep the user's place.
			bool moved = body.Bounds != new Rectangle(left, bodyTop, contentWidth, bodyHeight) ||
			             cards[0].Size != new Size(cardWidth, cardHeight);
			if (moved) body.AutoScrollPosition = Point.Empty;
			body.SetBounds(left, bodyTop, contentWidth, bodyHeight);
			for (int i = 0; i < cards.Length; i++)
				if (stacked) cards[i].SetBounds(0, i * (cardHeight + Gap), cardWidth, cardHeight);
				else cards[i].SetBounds(i * (cardWidth + Gap), 0, cardWidth, cardHeight);
			body.ResumeLayout(true);

			// Buttons are placed right to left: manage at the footer's right edge, refresh 10 px
			// to its left.
			int actionsX = footer.Right;
			foreach (var button in new[] { manage, refresh }) {
				button.Size = button.GetPreferredSize(Size.Empty);
				actionsX -= button.Width;
				button.SetBounds(actionsX, footer.Y + (FooterHeight - button.Height) / 2 + 4, button.Width, button.Height);
				actionsX -= 10;
			}

			// EnsureBackground checks only the size, so a dialog, strip or footer that moved at
			// the same size is caught here.
			if (background != null && (background.Size != Size || dialog != value || this.strip != oldStrip || footer != oldFooter)) {
				background.Dispose(); background = null;
			}
			Invalidate(false);
		}

		void EnsureBackground() {
			if (background != null && background.Width == Width && background.Height == Height) return;
			if (background != null) background.Dispose();
			// No alpha channel is needed because the bitmap is cleared to BackColor before
			// anything is drawn.
			background = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppRgb);
			using (var g = Graphics.FromImage(background)) {
				g.Clear(BackColor); RalmevelUi.Smooth(g);
				// The translucent fill offset 12 px down, drawn before the dialog, shows as a drop
				// shadow.
				RalmevelUi.Fill(g, new RectangleF(dialog.X, dialog.Y + 12, dialog.Width, dialog.Height),
					26, Color.FromArgb(120, 0, 0, 0));
				RalmevelUi.Fill(g, dialog, 26, DialogFill);
				RalmevelUi.Stroke(g, RectangleF.Inflate(dialog, -.5f, -.5f), 25.5f, RalmevelUi.StatusLine, 1);

				// A green bloom behind the header figure, entirely within the dialog.
				using (var path = new GraphicsPath()) {
					var bloom = new RectangleF(dialog.X+Pad - 18, dialog.Y+Pad - 22, 112, 112);
					path.AddEllipse(bloom);
					using (var brush = new PathGradientBrush(path) {
					CenterColor = Color.FromArgb(70, RalmevelUi.Green),
						SurroundColors = new[] { Color.FromArgb(0, RalmevelUi.Green) }
					}) g.FillPath(brush, path);
				}
				// The character in its excited pose.
				RalmevelUi.DrawRalmevel(g, "excited", new Rectangle(dialog.X+Pad - 4, dialog.Y+Pad - 8, 78, 78));

				// The Strip Card.
				RalmevelUi.Fill(g, strip, 14, RalmevelUi.Card);
				RalmevelUi.Stroke(g, RectangleF.Inflate(strip, -.5f, -.5f), 13.5f, RalmevelUi.Edge, 1);
				// The Footer's own divider.
				using (var divider = new Pen(RalmevelUi.Edge)) {
					g.DrawLine(divider, footer.X, footer.Y, footer.Right, footer.Y);
				}
			}
		}

		// The cached bitmap paints the whole background.
		protected override void OnPaintBackground(PaintEventArgs e) { }

		protected override void OnPaint(PaintEventArgs e) {
			EnsureBackground();
			var g = e.Graphics;
			// Source and destination are the same pixel rectangle, so the cached image is copied
			// without scaling.
			g.DrawImage(background, new Rectangle(0, 0, background.Width, background.Height), 0, 0,
				background.Width, background.Height, GraphicsUnit.Pixel);

			int x=dialog.X+Pad, top=dialog.Y+Pad;
			// 92 px leaves room for the 78 px figure drawn at Pad - 4, plus spacing.
			int titleX = x + 92;
			int titleRight = close.Left - Gap;
			ShellIcons.Logo(g, new RectangleF(titleX, top - 1, 18, 18));
			RalmevelUi.Line(g, "VIEWER LINK PLANS", KickerFont, RalmevelUi.GreenHover,
				new Rectangle(titleX + 24, top - 2, Math.Max(10, titleRight - titleX - 24), 20), 1, false, false);
			RalmevelUi.Line(g, "Choose your plan", TitleFont, RalmevelUi.Cream,
				new Rectangle(titleX, top + 18, Math.Max(10, titleRight - titleX), 36), 0, false, false);
			RalmevelUi.Line(g, "Monthly plans. Change or cancel anytime.", SubFont, RalmevelUi.Muted,
				new Rectangle(titleX, top + 54, Math.Max(10, close.Right - titleX), 20), 0, false, false);

			int x0 = strip.X + Gap, cy = strip.Y + 25;
			RalmevelUi.Line(g, "CURRENT PLAN", KickerFont, RalmevelUi.Muted, new Rectangle(x0, cy - 10, 120, 20), .8f, false, false);
			// Advances past the label at its .8 tracking, plus 12 px, to where the tier chip
			// starts.
			x0 += RalmevelUi.Width("CURRENT PLAN", KickerFont, .8f) + 12;
			int chip = PlanBadge.ChipWidth(CurrentTier, PillFont);
			var chipRect = new Rectangle(x0, cy - 14, chip, 28);
			PlanBadge.Chip(g, chipRect, CurrentTier, PillFont);
			x0 = chipRect.Right + 14;

			// The account text is right aligned and capped at a third of the strip; the status
			// line fills the space between the chip and the account.
			int accountWidth = string.IsNullOrEmpty(account) ? 0 : Math.Min(strip.Width / 3, RalmevelUi.Width(account, StripFont, 0f) + 4);
			if (accountWidth > 0) {
				RalmevelUi.Line(g, account, StripFont, RalmevelUi.Muted,
					new Rectangle(strip.Right - Gap - accountWidth, cy - 10, accountWidth, 20), 0, true, false);
			}
			RalmevelUi.Line(g, statusLine, StripFont, statusInk, new Rectangle(x0, cy - 10, Math.Max(10, strip.Right - Gap - accountWidth - 12 - x0), 20), 0, false, false);

			var noticeLines = NoticeLines(strip.Width);
			for (int i = 0; i < noticeLines.Count; i++)
				RalmevelUi.Line(g, noticeLines[i], StripFont, RalmevelUi.CoralText,
					new Rectangle(strip.X + Gap, strip.Y + 46 + i * 18, strip.Width - 32, 18), 0, false, false);
			int textRight = refresh.Left - Gap;
			string text = busyText ?? message;
			var ink = busyText != null ? RalmevelUi.Soft : messageInk;
			// The footer message wraps to at most two 19 px lines left of the refresh button,
			// centred vertically with the same 4 px drop as the buttons.
			var textLines = RalmevelUi.Wrap(text, MessageFont, Math.Max(60, textRight - footer.X), 0, 2);
			int textY = footer.Y + (FooterHeight - textLines.Count * 19) / 2 + 4;
			for (int i = 0; i < textLines.Count; i++)
				RalmevelUi.Line(g, textLines[i], MessageFont, ink, new Rectangle(footer.X, textY + i * 19, Math.Max(10, textRight - footer.X), 19), 0, false, false);
		}

		protected override void Dispose(bool disposing) {
			// The popup creates the background bitmap and is the only owner that disposes it.
			if (disposing && background != null) { background.Dispose(); background = null; }
			base.Dispose(disposing);
		}
	}
}

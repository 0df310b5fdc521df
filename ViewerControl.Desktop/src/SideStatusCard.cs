using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ViewerControl.Desktop {
  /// <summary>A tinted rounded card on the sidebar. From top to bottom it holds a caps caption, a BodyExtra title, a BodySemi detail that wraps to two lines, a status row with a dot, an optional progress rule and an optional action button.</summary>
  internal sealed class SideStatusCard : Control {
    /// <summary>
    /// Space kept between the caption and the close box when the card can be dismissed, so the two
    /// never overlap.
    /// </summary>
    private const int Gap = 8;

    private bool compact;

    /// <summary>Tightened metrics for the expanded rail while the nav cluster is folded down: the outer pad and the interior lines come in to an 8px cadence. Off, everything measures exactly as it always has.</summary>
    private int Pad { get { return compact ? 8 : 14; } }

    /// <summary>Folds the padding and the interior spacing down for the rail's compact layout.</summary>
    public bool Compact {
      get { return compact; }
      set {
        // Assigning the current value again skips both the relayout and the repaint.
        if (compact == value) return;
        compact = value;
        // A mode change moves every row, so the layout has to run before the repaint that reads
        // those positions.
        PerformLayout();
        Invalidate();
      }
    }

    private string caption = "";
    private string title;
    private string detail;
    private string status;
    private Color statusDot = RalmevelUi.Muted;
    private Color statusInk = RalmevelUi.Muted;
    private float progress = -1f;
    private Image photo;
    public readonly RalmevelButton Action = new RalmevelButton("", RalmevelButton.Kind.Outline, null) {
      TextPx = 13f, Tracking = 0f, Height = 40, Surface = RalmevelUi.StatusCard, Visible = false
    };

    private bool actionShown;
    private bool dismissible;
    private bool closeHot;
    private Color captionInk = RalmevelUi.Muted;
    public event EventHandler Dismissed;

    public SideStatusCard() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
               ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = RalmevelUi.Sidebar;
      TabStop = false;
      Margin = Padding.Empty;
      Controls.Add(Action);
      Theme.Lock(this);
    }

    /// <summary>The caps caption at the top of the card. Null is stored as empty.</summary>
    public string Caption {
      get { return caption; }
      set {
        // Null is turned into an empty string here so that painting can call ToUpperInvariant on
        // the caption without a null check.
        value = value ?? "";
        if (caption == value) return;
        caption = value;
        Changed();
      }
    }

    /// <summary>BodyExtra title line, Cream. Hidden when empty.</summary>
    public string Title { get { return title; } set { if (title == value) return; title = value; Changed(); } }

    /// <summary>BodySemi body line, Muted. Wraps to at most two lines.</summary>
    public string Detail { get { return detail; } set { if (detail == value) return; detail = value; Changed(); } }

    /// <summary>Optional round photo beside the title. When set, the 32px slot (24px compact) with a 10px gap shifts the title.</summary>
    public Image Photo { get { return photo; } set { if (photo == value) return; photo = value; Changed(); } }

    /// <summary>0 to 1 draws a thin rule with a Green fill above the action; negative hides it.</summary>
    public float Progress { get { return progress; } set { if (progress == value) return; progress = value; Changed(); } }

    public string ActionText {
      // Null means the button is hidden. The button's own Text keeps the last string that was set.
      get { return actionShown ? Action.Text : null; }
      set {
        bool on = !string.IsNullOrEmpty(value);
        // The AccessibleName always travels with changed visible text, so the
        // narrator never announces a stale name for the card's action.
        if (on && Action.Text != value) {
          Action.Text = value;
          // The name is built from the caption as it stands now, so a later change to Caption
          // leaves this name stale until the action text changes again.
          Action.AccessibleName = value + " (" + caption + ")";
        }
        // Null or empty hides the button, and setting that again changes nothing further.
        if (actionShown == on) return;
        actionShown = on;
        Action.Visible = on;
        Changed();
      }
    }

    /// <summary>Off by default. On, the card draws a close button in its top right corner and raises Dismissed when it is clicked.</summary>
    public bool Dismissible {
      get { return dismissible; }
      set {
        if (dismissible == value) return;
        dismissible = value;
        Invalidate();
      }
    }

    /// <summary>The caption's ink. Muted by default.</summary>
    public Color CaptionInk { get { return captionInk; } set { if (captionInk == value) return; captionInk = value; Invalidate(); } }

    private Rectangle CloseBox {
      // A 22px square whose right edge sits 4px past the right pad and whose top sits 3px above
      // it. With a width of 200 and a pad of 14 this gives (168, 11, 22, 22).
      get { return new Rectangle(Width - Pad - 18, Pad - 3, 22, 22); }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      // While the card can't be dismissed, the pointer never counts as over the close box, so no
      // hand cursor appears.
      bool on = dismissible && CloseBox.Contains(e.Location);
      if (on == closeHot) return;
      closeHot = on;
      Cursor = on ? Cursors.Hand : Cursors.Default;
      // Only the close box is repainted, since the hover state changes nothing else on the card.
      Invalidate(CloseBox);
    }

    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e);
      if (!closeHot) return;
      closeHot = false;
      Cursor = Cursors.Default;
      Invalidate(CloseBox);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      // Dismissed fires on a left-button release over the box. The press may have started
      // anywhere.
      if (!dismissible || e.Button != MouseButtons.Left) return;
      if (CloseBox.Contains(e.Location) && Dismissed != null) Dismissed(this, EventArgs.Empty);
    }

    public void SetStatus(string text, Color dot, Color ink) {
      // Nothing happens unless the text or one of the two colours has changed.
      if (status == text && statusDot == dot && statusInk == ink) return;
      status = text;
      statusDot = dot;
      statusInk = ink;
      Changed();
    }

    private void Changed() {
      // The parent is laid out as well because the card's preferred height may have changed, and
      // the parent is what sizes it.
      if (Parent != null) Parent.PerformLayout();
      PerformLayout();
      Invalidate();
    }

    private static Font CaptionFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyBold, 12f); } }
    private static Font TitleFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14f); } }
    private static Font DetailFont { get { return RalmevelUi.FontOf(RalmevelFace.BodySemi, 12f); } }
    private static Font StatusFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyBold, 13f); } }

    private List<string> DetailLines(int width) { return DetailLines(width, compact); }

    private List<string> DetailLines(int width, bool dense) {
      if (string.IsNullOrEmpty(detail)) return new List<string>();
      int pad = dense ? 8 : 14;
      // The text wraps inside the padded width, never narrower than 10px, and is capped at two
      // lines.
      return RalmevelUi.Wrap(detail, DetailFont, Math.Max(10, width - pad * 2), 0f, 2);
    }

    private int Measure(int width, out int titleTop, out int detailTop, out int statusTop, out int barTop, out int buttonTop) {
      return Measure(width, compact, out titleTop, out detailTop, out statusTop, out barTop, out buttonTop);
    }

    /// <summary>
    /// This single pass decides the height and every row position for the layout, the paint and the
    /// height queries. Each top is -1 when its row is absent. The 16px caption row is always
    /// counted, even when the caption is empty.
    /// </summary>
    private int Measure(int width, bool dense, out int titleTop, out int detailTop, out int statusTop, out int barTop, out int buttonTop) {
      int pad = dense ? 8 : 14;
      int y = pad;
      titleTop = detailTop = statusTop = barTop = buttonTop = -1;
      y += 16;
      if (!string.IsNullOrEmpty(title)) {
        y += dense ? 2 : 6;
        titleTop = y;
        // The Photo slot grows the line to the circle it decorates.
        y += photo == null ? 20 : (dense ? 24 : 32);
      }
      var lines = DetailLines(width, dense);
      // Dense mode measures the detail lines but gives them no room and no top, so the detail is
      // never painted in that mode.
      if (lines.Count > 0 && !dense) {
        y += 4;
        detailTop = y;
        y += lines.Count * 16;
      }
      if (!string.IsNullOrEmpty(status)) {
        y += dense ? 2 : 8;
        statusTop = y;
        y += 18;
      }
      if (progress >= 0f) {
        y += dense ? 4 : 8;
        barTop = y;
        y += 6;
      }
      if (actionShown) {
        y += dense ? 4 : 8;
        buttonTop = y;
        y += dense ? 30 : 40;
      }
      // When the action shows, 2px is taken off because the button is placed 2px above buttonTop.
      // For example, a non-dense card with only a caption and an action comes to 14+16+8+40+14-2 =
      // 90.
      return y + pad - (actionShown ? 2 : 0);
    }

    /// <summary>
    /// Follows the current Compact setting. The card's height has to be set from this value by
    /// whoever calls it.
    /// </summary>
    public int PreferredHeightFor(int width) {
      return Measure(width, out _, out _, out _, out _, out _);
    }

    /// <summary>The card's uncompact height at the given width, whatever Compact is set to right now.</summary>
    public int ExpandedHeightFor(int width) {
      return Measure(width, false, out _, out _, out _, out _, out _);
    }

    protected override void OnLayout(LayoutEventArgs e) {
      base.OnLayout(e);
      int buttonTop;
      Measure(Width, out _, out _, out _, out _, out buttonTop);
      // The button is not moved when hidden, so it keeps its last bounds.
      if (buttonTop < 0) return;
      // A two-line wrap shifts the button, and the same measure places it,
      // so a resize can no longer disagree with what the paint measured.
      Action.FaceHeight = compact ? 30 : 40;
      // The button is never narrower than 20px. It sits 2px above its measured top, which matches
      // the 2px taken off the height.
      Action.SetBounds(Pad, buttonTop - 2, Math.Max(20, Width - Pad * 2), compact ? 30 : 40);
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      // The square corners outside the rounded card are filled with the sidebar colour.
      using (var bg = new SolidBrush(RalmevelUi.Sidebar)) g.FillRectangle(bg, ClientRectangle);

      var ds = g.Save();
      RalmevelUi.Smooth(g);
      // The card is an ordinary rounded card on the sidebar; the rail's own
      // padding already insets it from both sides.
      RalmevelUi.Fill(g, new RectangleF(0, 0, Width, Height), 12f, RalmevelUi.StatusCard);
      // The stroke is inset by half a pixel, with its radius reduced by the same amount, so the
      // 1px line falls inside the fill's edge.
      RalmevelUi.Stroke(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 11.5f, RalmevelUi.StatusLine, 1f);
      g.Restore(ds);

      int titleTop, detailTop, statusTop, barTop;
      Measure(Width, out titleTop, out detailTop, out statusTop, out barTop, out _);
      // The same padded width, with the same 10px floor, is used for the detail wrap.
      int inner = Math.Max(10, Width - Pad * 2);

      // The close affordance lives inside the same Pad inset as the caption,
      // so the caption stops short of it rather than running underneath.
      RalmevelUi.Line(g, caption.ToUpperInvariant(), CaptionFont, captionInk,
        new Rectangle(Pad, Pad, dismissible ? Math.Max(10, inner - 24) : inner, 16), 0.6f, false, false);

      if (dismissible) {
        var closeBox = CloseBox;
        var cs = g.Save();
        RalmevelUi.Smooth(g);
        if (closeHot) RalmevelUi.Fill(g, closeBox, 6f, RalmevelUi.ButtonHover);
        // Muted while idle, Cream once hovered.
        using (var pen = new Pen(closeHot ? RalmevelUi.Cream : RalmevelUi.Muted, 1.6f)) {
          int cx = closeBox.X + closeBox.Width / 2, cy = closeBox.Y + closeBox.Height / 2;
          g.DrawLine(pen, cx - 4, cy - 4, cx + 4, cy + 4);
          g.DrawLine(pen, cx + 4, cy - 4, cx - 4, cy + 4);
        }
        g.Restore(cs);
      }

      if (titleTop >= 0) {
        int photoDia = compact ? 24 : 32;
        // The title moves right by the photo's diameter plus a 10px gap.
        int shift = photo != null ? photoDia + 10 : 0;
        if (photo != null) {
          // Clipped to a circle and drawn with high-quality compositing.
          var sa = g.Save();
          RalmevelUi.Smooth(g);
          g.CompositingQuality = CompositingQuality.HighQuality;
          using (var circle = new GraphicsPath()) {
            circle.AddEllipse(Pad, titleTop, photoDia, photoDia);
            // This clip ends at the Restore below, so later rows are not clipped.
            g.SetClip(circle);
            g.DrawImage(photo, new Rectangle(Pad, titleTop, photoDia, photoDia), 0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel);
          }
          g.Restore(sa);
        }
        RalmevelUi.Line(g, title, TitleFont, RalmevelUi.Cream,
          new Rectangle(Pad + shift, titleTop + (photo != null ? (compact ? 2 : 6) : 0), Math.Max(10, inner - shift), 20), 0f, false, false);
      }
      if (detailTop >= 0) {
        int y = detailTop;
        foreach (var l in DetailLines(Width)) {
          RalmevelUi.Line(g, l, DetailFont, RalmevelUi.Muted, new Rectangle(Pad, y, inner, 16), 0f, false, false);
          y += 16;
        }
      }
      if (statusTop >= 0) {
        var ss = g.Save();
        RalmevelUi.Smooth(g);
        using (var brush = new SolidBrush(statusDot))
          g.FillEllipse(brush, Pad, statusTop + 5, 8, 8);
        g.Restore(ss);
        RalmevelUi.Line(g, status, StatusFont, statusInk,
          new Rectangle(Pad + 16, statusTop, Math.Max(10, inner - 16), 18), 0f, false, false);
      }
      if (barTop >= 0) {
        var se = g.Save();
        RalmevelUi.Smooth(g);
        var box = new RectangleF(Pad, barTop, inner, 6f);
        RalmevelUi.Fill(g, box, 3f, RalmevelUi.Edge);
        // Values above 1 are drawn as a full bar.
        float param = Math.Max(0f, Math.Min(1f, progress));
        // A nonzero fraction is drawn at least 6px wide so the rounded end stays round. Zero draws
        // only the track.
        if (param > 0f) RalmevelUi.Fill(g, new RectangleF(box.X, box.Y, Math.Max(6f, box.Width * param), 6f), 3f, RalmevelUi.Green);
        g.Restore(se);
      }
    }
  }
}

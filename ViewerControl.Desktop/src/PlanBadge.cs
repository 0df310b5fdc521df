using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ViewerControl.Desktop {
  /// <summary>The plan badge: a tier glyph on a rounded medallion plus the tier's name, drawn as vectors with the app's own fills.</summary>
  internal static class PlanBadge {
    public static string Name(string tier) {
      switch (tier) {
        case "ultimate": return "Ultimate";
        case "pro": return "Pro";
        case "free": return "Free";
      }
      // Tiers that are null or unknown have no name. Callers show a "Checking" text in that case.
      return null;
    }

    public static Color Accent(string tier) {
      switch (tier) {
        case "ultimate": return RalmevelUi.Pro;
        case "pro": return RalmevelUi.Green;
        default: return RalmevelUi.Soft;
      }
    }

    /// <summary>The tier name's ink. Free uses Cream rather than Soft, so the floor tier reads as plainly as any other label in the card.</summary>
    public static Color Label(string tier) {
      switch (tier) {
        case "ultimate": return Color.FromArgb(248, 214, 128);
        case "pro": return RalmevelUi.GreenHover;
        case "free": return RalmevelUi.Cream;
      }
      // Unknown or null tiers fall back to Muted, while Accent, Tint and Line fall back to the
      // Free styling.
      return RalmevelUi.Muted;
    }

    private static Color Tint(string tier) {
      switch (tier) {
        case "ultimate": return Color.FromArgb(37, 30, 13);
        case "pro": return Color.FromArgb(16, 37, 26);
        default: return Color.FromArgb(26, 31, 41);
      }
    }

    private static Color Line(string tier) {
      switch (tier) {
        // Gold at 47% alpha for the top tier.
        case "ultimate": return Color.FromArgb(120, 242, 182, 50);
        case "pro": return Color.FromArgb(110, 52, 209, 122);
        default: return RalmevelUi.Edge;
      }
    }

    /// <summary>The tier's mark on a 24x24 grid scaled to the box. Ultimate is a crown with a base bar, Pro a solid bolt, Free a leaf mark, and anything else an outlined ring.</summary>
    public static void Glyph(Graphics g, string tier, RectangleF box, Color color) {
      var sa = g.Save();
      try {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        const float scale = 24f;
        // The width alone sets the scale, so a box that isn't square stretches nothing but places
        // the glyph from the top left.
        float u = box.Width / scale;
        g.TranslateTransform(box.X, box.Y);
        g.ScaleTransform(u, u);

        using (var brush = new SolidBrush(color))
        using (var line = new Pen(color, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
          if (tier == "ultimate") {
            g.FillPolygon(brush, new[] {
              new PointF(3f, 17f), new PointF(3.6f, 7.5f), new PointF(8.4f, 11.6f),
              new PointF(12f, 4.5f), new PointF(15.6f, 11.6f), new PointF(20.4f, 7.5f),
              new PointF(21f, 17f),
            });
            using (var bar = RalmevelUi.Round(new RectangleF(3f, 18.6f, 18f, 2.6f), 1.2f))
              g.FillPath(brush, bar);
          } else if (tier == "pro") {
            // A solid bolt.
            g.FillPolygon(brush, new[] {
              new PointF(13.5f, 2f), new PointF(4.5f, 13.5f), new PointF(11f, 13.5f),
              new PointF(10f, 22f), new PointF(19.5f, 10f), new PointF(13f, 10f),
            });
          } else if (tier == "free") {
            // The leaf mark: a stem with two leaflets rising off it.
            g.DrawLine(line, 12f, 20.5f, 12f, 11f);
            // Left leaflet.
            using (var leaf = new GraphicsPath()) {
              leaf.AddBezier(12f, 12f, 12f, 7f, 8f, 4.5f, 4f, 4.5f);
              leaf.AddBezier(4f, 4.5f, 4f, 9f, 7.5f, 12f, 12f, 12f);
              leaf.CloseFigure();
              g.FillPath(brush, leaf);
            }
            // Right leaflet, set a little lower on the stem.
            using (var leaf = new GraphicsPath()) {
              leaf.AddBezier(12f, 14f, 12f, 10f, 15f, 7.5f, 20f, 7.5f);
              leaf.AddBezier(20f, 7.5f, 20f, 11.5f, 16.5f, 14f, 12f, 14f);
              leaf.CloseFigure();
              g.FillPath(brush, leaf);
            }
          } else {
            g.DrawEllipse(line, 6, 6, 12, 12);
          }
        }
      } finally {
        // The transform and the smoothing settings are restored even if drawing throws.
        g.Restore(sa);
      }
    }

    /// <summary>The tier's glyph on a rounded medallion tile: a gold gradient for Ultimate, deep green for Pro, the button fill otherwise.</summary>
    public static void Medallion(Graphics g, RectangleF box, string tier) {
      var sa = g.Save();
      RalmevelUi.Smooth(g);
      try {
        // The corner radius is 30% of the width, so a 24px tile has 7.2px corners.
        float r = box.Width * 0.3f;
        using (var circle = RalmevelUi.Round(box, r)) {
          if (tier == "ultimate") {
            using (var fill = new LinearGradientBrush(box, Color.FromArgb(74, 57, 16), Color.FromArgb(44, 34, 9), LinearGradientMode.Vertical))
              g.FillPath(fill, circle);
          } else {
            using (var fill = new SolidBrush(tier == "pro" ? RalmevelUi.DeepGreen : RalmevelUi.ButtonFill))
              g.FillPath(fill, circle);
          }
        }
        RalmevelUi.Stroke(g, RectangleF.Inflate(box, -0.5f, -0.5f), r - 0.5f, Line(tier), 1f);

        // The glyph is inset 20% of the width on every side, so a 24px tile holds a 14.4px glyph.
        float gpad = box.Width * 0.2f;
        // A null tier draws its ring in Gray. Any other tier, unknown ones included, gets its
        // Accent colour.
        Glyph(g, tier, RectangleF.Inflate(box, -gpad, -gpad), tier == null ? RalmevelUi.Gray : Accent(tier));
      } finally {
        g.Restore(sa);
      }
    }

    /// <summary>The strip's whole background: a flat tinted pill with the tier's border, the ultimate tier adding a gold shine. A warning swaps the border to Coral and shows a dot in place of the arrow.</summary>
    public static void Strip(Graphics g, Rectangle box, string tier, bool warning, bool hover) {
      var sa = g.Save();
      RalmevelUi.Smooth(g);

      Color tinted = Tint(tier);
      // Each channel is raised by 8 on hover and capped at 255.
      if (hover) tinted = Color.FromArgb(Math.Min(255, tinted.R + 8), Math.Min(255, tinted.G + 8), Math.Min(255, tinted.B + 8));
      RalmevelUi.Fill(g, box, 10f, tinted);
      // The border priority runs warning, then hover accent, then the tier line. A null tier on
      // hover keeps its plain line.
      RalmevelUi.Stroke(g, RectangleF.Inflate(box, -0.5f, -0.5f), 9.5f, warning ? RalmevelUi.Coral : (hover && tier != null ? Accent(tier) : Line(tier)), 1f);
      if (tier == "ultimate" && !warning) {
        using (var shine = new Pen(Color.FromArgb(70, 255, 226, 150), 1f))
          g.DrawLine(shine, box.X + 12, box.Y + 1.5f, box.Right - 12, box.Y + 1.5f);
      }
      // The state is restored before the medallion and the text, which save and set their own
      // state.
      g.Restore(sa);

      // The medallion is square with a 5px margin top and bottom, so a 36px strip holds a 26px
      // mark.
      int mark = box.Height - 10;
      Medallion(g, new RectangleF(box.X + 6, box.Y + 5, mark, mark), tier);

      string name = Name(tier);
      string text = name == null ? "Checking plan" : name + " plan";
      var font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5f);
      int left = box.X + 6 + mark + 10;
      // The text stops 30px short of the right edge, leaving room for the arrow or the warning
      // dot.
      int right = box.Right - 30;
      RalmevelUi.Line(g, text, font, Label(tier), new Rectangle(left, box.Y, Math.Max(10, right - left), box.Height), 0f, false, false);

      if (warning) {
        var dot = new RectangleF(box.Right - 26, box.Y + (box.Height - 16) / 2f, 16f, 16f);
        var sa2 = g.Save();
        RalmevelUi.Smooth(g);
        using (var b = new SolidBrush(RalmevelUi.Coral)) g.FillEllipse(b, dot);
        g.Restore(sa2);
        RalmevelUi.Line(g, "!", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f), RalmevelUi.Ink, System.Drawing.Rectangle.Round(dot), 0f, false, true);
      } else {
        var sa2 = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var arrow = new Pen(hover ? RalmevelUi.Cream : RalmevelUi.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
          float cx = box.Right - 16, cy = box.Y + box.Height / 2f;
          g.DrawLines(arrow, new[] { new PointF(cx - 2.5f, cy - 4.5f), new PointF(cx + 2f, cy), new PointF(cx - 2.5f, cy + 4.5f) });
        }
        g.Restore(sa2);
      }
    }

    public static int ChipWidth(string tier, Font font) {
      string name = Name(tier) ?? "Checking";
      // This is 32px of lead-in for the pad and glyph plus a 12px tail. Chip uses the same
      // fallback name, so the measured width matches what it draws.
      return 32 + RalmevelUi.Width(name, font, 0f) + 12;
    }

    /// <summary>A compact inline chip: glyph plus name on a tinted pill.</summary>
    public static void Chip(Graphics g, Rectangle box, string tier, Font font) {
      var sa2 = g.Save();
      RalmevelUi.Smooth(g);
      RalmevelUi.Fill(g, box, box.Height / 2f, Tint(tier));
      RalmevelUi.Stroke(g, RectangleF.Inflate(box, -0.5f, -0.5f), box.Height / 2f - 0.5f, Line(tier), 1f);
      g.Restore(sa2);
      Glyph(g, tier, new RectangleF(box.X + 7, box.Y + (box.Height - 16) / 2f, 16, 16), tier == null ? RalmevelUi.Gray : Accent(tier));
      string name = Name(tier) ?? "Checking";
      // The text starts 32px in, after a 7px inset, the 16px glyph, and the rest as a gap.
      RalmevelUi.Line(g, name, font, Label(tier), new Rectangle(box.X + 6 + 18 + 8, box.Y, Math.Max(10, box.Width - 32), box.Height), 0f, false, false);
    }
  }
}

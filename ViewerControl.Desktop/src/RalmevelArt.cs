using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
namespace ViewerControl.Desktop;

// The drawn art: named line icons, the mascot, game covers and the dotted page backdrop.
internal static partial class RalmevelUi
{
    /// <summary>A named icon drawn on a 24-unit grid scaled into bounds. Names: search, swap,
    /// play, stop, folder, close, check, pad, link, flask, external, lock. Unknown or null names
    /// (the page rail's page keys among them) draw nothing.</summary>
    public static void DrawIcon(Graphics g, string name, Rectangle bounds, Color color)
    {
        if (string.IsNullOrEmpty(name) || bounds.Width <= 0 || bounds.Height <= 0) return;
        float s = Math.Min(bounds.Width, bounds.Height) / 24f;
        float ox = bounds.X + (bounds.Width - 24 * s) / 2, oy = bounds.Y + (bounds.Height - 24 * s) / 2;
        Func<float, float, PointF> p = (x, y) => new PointF(ox + x * s, oy + y * s);
        Func<float, float, float, float, RectangleF> r = (x, y, w, h) => new RectangleF(ox + x * s, oy + y * s, w * s, h * s);
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(color, Math.Max(1.2f, 2f * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        using (SolidBrush brush = new SolidBrush(color))
        {
            switch (name)
            {
                case "search":
                    g.DrawEllipse(pen, r(4, 4, 12, 12));
                    g.DrawLine(pen, p(15, 15), p(20, 20));
                    break;
                case "swap":
                    g.DrawLines(pen, new[] { p(4, 8), p(19, 8), p(15, 4) });
                    g.DrawLine(pen, p(19, 8), p(15, 12));
                    g.DrawLines(pen, new[] { p(20, 16), p(5, 16), p(9, 12) });
                    g.DrawLine(pen, p(5, 16), p(9, 20));
                    break;
                case "play":
                    g.FillPolygon(brush, new[] { p(7, 4.5f), p(19.5f, 12), p(7, 19.5f) });
                    break;
                case "stop":
                    Fill(g, r(6, 6, 12, 12), 2.5f * s, color);
                    break;
                case "folder":
                    g.DrawLines(pen, new[] { p(3, 18), p(3, 6), p(9, 6), p(11, 8.5f), p(21, 8.5f), p(21, 18), p(3, 18) });
                    break;
                case "close":
                    g.DrawLine(pen, p(6, 6), p(18, 18));
                    g.DrawLine(pen, p(18, 6), p(6, 18));
                    break;
                case "check":
                    g.DrawLines(pen, new[] { p(5, 12.5f), p(10, 17.5f), p(19, 7) });
                    break;
                case "pad":
                    Stroke(g, r(2.5f, 7, 19, 11), 5 * s, color, pen.Width);
                    g.DrawLine(pen, p(6, 12.5f), p(10, 12.5f));
                    g.DrawLine(pen, p(8, 10.5f), p(8, 14.5f));
                    g.FillEllipse(brush, r(14.5f, 9.8f, 2.4f, 2.4f));
                    g.FillEllipse(brush, r(16.8f, 12.8f, 2.4f, 2.4f));
                    break;
                case "link":
                    Stroke(g, r(2.5f, 8.5f, 11, 7), 3.5f * s, color, pen.Width);
                    Stroke(g, r(10.5f, 8.5f, 11, 7), 3.5f * s, color, pen.Width);
                    break;
                case "flask":
                    g.DrawLines(pen, new[] { p(9.5f, 3.5f), p(9.5f, 9.5f), p(4.5f, 19), p(5.5f, 20.5f), p(18.5f, 20.5f), p(19.5f, 19), p(14.5f, 9.5f), p(14.5f, 3.5f) });
                    g.DrawLine(pen, p(8, 3.5f), p(16, 3.5f));
                    g.DrawLine(pen, p(7, 15), p(17, 15));
                    break;
                case "external":
                    g.DrawLines(pen, new[] { p(11, 5), p(5, 5), p(5, 19), p(19, 19), p(19, 13) });
                    g.DrawLine(pen, p(11, 13), p(20, 4));
                    g.DrawLines(pen, new[] { p(14, 4), p(20, 4), p(20, 10) });
                    break;
                case "lock":
                    Fill(g, r(5, 10.5f, 14, 10), 2.5f * s, color);
                    g.DrawArc(pen, r(8, 4, 8, 11), 180, 180);
                    g.DrawLine(pen, p(8, 9.5f), p(8, 11));
                    g.DrawLine(pen, p(16, 9.5f), p(16, 11));
                    break;
            }
        }
        g.Restore(state);
    }

    /// <summary>The mascot in a mood: its picture for the mood, else its mark, else the drawn
    /// shape (eyes closed while napping).</summary>
    public static void DrawRalmevel(Graphics g, string mood, Rectangle bounds)
    {
        Image art = LoadImage("ralmevel/ralmevel-" + mood + ".png") ?? LoadImage("ralmevel/ralmevel-mark.png");
        if (art == null) { DrawRalmevelShape(g, bounds, mood == "napping"); return; }
        // The picture keeps its proportions and is centred in the bounds.
        float scale = Math.Min(bounds.Width / (float)art.Width, bounds.Height / (float)art.Height);
        float w = art.Width * scale, h = art.Height * scale;
        g.DrawImage(art, bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h);
    }

    /// <summary>The mascot drawn from shapes, for when its pictures are missing: a cream fox face
    /// with green inner ears, on a 24-unit grid; asleep gives closed eyes.</summary>
    public static void DrawRalmevelShape(Graphics g, RectangleF bounds, bool asleep)
    {
        float s = Math.Min(bounds.Width, bounds.Height) / 24f;
        float ox = bounds.X + (bounds.Width - 24 * s) / 2, oy = bounds.Y + (bounds.Height - 24 * s) / 2;
        Func<float, float, PointF> p = (x, y) => new PointF(ox + x * s, oy + y * s);
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush cream = new SolidBrush(Cream))
        using (SolidBrush green = new SolidBrush(Green))
        using (SolidBrush ink = new SolidBrush(Ink))
        {
            g.FillPolygon(cream, new[] { p(2.5f, 12), p(5, 1.5f), p(11, 7) });
            g.FillPolygon(cream, new[] { p(21.5f, 12), p(19, 1.5f), p(13, 7) });
            g.FillPolygon(green, new[] { p(5, 9), p(5.8f, 4.5f), p(8.6f, 7.2f) });
            g.FillPolygon(green, new[] { p(19, 9), p(18.2f, 4.5f), p(15.4f, 7.2f) });
            g.FillEllipse(cream, ox + 2.5f * s, oy + 5 * s, 19 * s, 17 * s);
            if (asleep)
            {
                using (Pen lid = new Pen(Ink, Math.Max(1f, 1.3f * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawArc(lid, ox + 7 * s, oy + 11 * s, 3.4f * s, 2.4f * s, 0, 180);
                    g.DrawArc(lid, ox + 13.6f * s, oy + 11 * s, 3.4f * s, 2.4f * s, 0, 180);
                }
            }
            else
            {
                g.FillEllipse(ink, ox + 7.2f * s, oy + 10.2f * s, 3f * s, 3.8f * s);
                g.FillEllipse(ink, ox + 13.8f * s, oy + 10.2f * s, 3f * s, 3.8f * s);
            }
            g.FillEllipse(green, ox + 10.8f * s, oy + 15.6f * s, 2.4f * s, 1.7f * s);
        }
        g.Restore(state);
    }

    // One 24px tile of the dot grid, painted as a texture.
    private static TextureBrush dots;

    /// <summary>The page backdrop: Ink with a faint dot every 24px, fixed to the control's origin.</summary>
    public static void PaintDots(Graphics g, Rectangle bounds)
    {
        if (dots == null)
        {
            Bitmap tile = new Bitmap(24, 24);
            using (Graphics t = Graphics.FromImage(tile))
            {
                t.Clear(Ink);
                t.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush dot = new SolidBrush(Edge)) t.FillEllipse(dot, 11, 11, 2.2f, 2.2f);
            }
            dots = new TextureBrush(tile, WrapMode.Tile);
        }
        g.FillRectangle(dots, bounds);
    }

    /// <summary>The art key of a game: its id, else its name, in lower case with every run of
    /// other characters turned into one "-".</summary>
    public static string CoverKey(string gameId, string displayName)
    {
        string source = !string.IsNullOrWhiteSpace(gameId) ? gameId : displayName ?? "";
        StringBuilder key = new StringBuilder();
        foreach (char c in source.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) key.Append(c);
            else if (key.Length > 0 && key[key.Length - 1] != '-') key.Append('-');
        }
        return key.ToString().TrimEnd('-');
    }

    /// <summary>A game's short title: its name up to a subtitle (after ":", " - ", " — " or
    /// "("), else the key's words.</summary>
    public static string ShortName(string key, string displayName)
    {
        string name = (displayName ?? "").Trim();
        foreach (string mark in new[] { ":", " - ", " — ", "(" })
        {
            int at = name.IndexOf(mark, StringComparison.Ordinal);
            if (at > 0) name = name.Substring(0, at).Trim();
        }
        if (name.Length > 0) return name;
        return string.Join(" ", (key ?? "").Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>A game's cover art ("covers/key.png"), or null.</summary>
    public static Image Cover(string key)
    {
        return string.IsNullOrEmpty(key) ? null : LoadImage("covers/" + key + ".png");
    }

    /// <summary>A game's backdrop art ("backdrops/key.png"), or null.</summary>
    public static Image Backdrop(string key)
    {
        return string.IsNullOrEmpty(key) ? null : LoadImage("backdrops/" + key + ".png");
    }

    /// <summary>The image scaled to cover bounds, centred and cropped, inside clip.</summary>
    public static void FillImage(Graphics g, GraphicsPath clip, Rectangle bounds, Image image)
    {
        if (image == null || bounds.Width <= 0 || bounds.Height <= 0) return;
        float z = Math.Max(bounds.Width / (float)image.Width, bounds.Height / (float)image.Height);
        float cw = bounds.Width / z, ch = bounds.Height / z;
        GraphicsState state = g.Save();
        g.SetClip(clip, CombineMode.Intersect);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, bounds, (image.Width - cw) / 2f, (image.Height - ch) / 2f, cw, ch, GraphicsUnit.Pixel);
        g.Restore(state);
    }

    /// <summary>The generated cover for a game without art: a diagonal wash in the name's tone, a
    /// band of dots and the name in the display face, wrapped to three lines.</summary>
    public static void DrawCoverPlaceholder(Graphics g, GraphicsPath clip, RectangleF bounds, string name, float px)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        name = string.IsNullOrEmpty(name) ? "?" : name;
        Color tone = AvatarColor(name);
        GraphicsState state = g.Save();
        g.SetClip(clip, CombineMode.Intersect);
        using (LinearGradientBrush wash = new LinearGradientBrush(bounds, Blend(tone, Ink, 0.55f), Blend(tone, Ink, 0.85f), LinearGradientMode.ForwardDiagonal))
            g.FillRectangle(wash, bounds);
        using (SolidBrush dot = new SolidBrush(Color.FromArgb(40, Cream)))
            for (float y = bounds.Y + 10; y < bounds.Y + bounds.Height * 0.35f; y += 12)
                for (float x = bounds.X + 10; x < bounds.Right - 4; x += 12) g.FillEllipse(dot, x, y, 2.4f, 2.4f);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        Rectangle box = Rectangle.Round(RectangleF.Inflate(bounds, -Math.Max(4, bounds.Width * 0.08f), 0));
        string title = name.ToUpperInvariant();
        // The size steps down until the longest word fits the width, so words are not split.
        Font font = FontOf(RalmevelFace.DisplayBold, px);
        foreach (string word in title.Split(' '))
            while (px > 8 && Width(word, font) > box.Width) font = FontOf(RalmevelFace.DisplayBold, px = Math.Max(8, px * 0.9f));
        int lineHeight = (int)Math.Ceiling(px * 1.2f);
        List<string> lines = Wrap(title, font, box.Width, 0, 3);
        int top = (int)(bounds.Y + bounds.Height * 0.62f - lines.Count * lineHeight / 2f);
        for (int i = 0; i < lines.Count; i++)
            Line(g, lines[i], font, Cream, new Rectangle(box.X, top + i * lineHeight, box.Width, lineHeight), 0, false, true);
        g.Restore(state);
    }
}

/// <summary>The Viewer Link logo: a green rounded tile with the link mark.</summary>
internal static class ShellIcons
{
    public static void Logo(Graphics g, RectangleF bounds)
    {
        float s = Math.Min(bounds.Width, bounds.Height);
        RectangleF tile = new RectangleF(bounds.X + (bounds.Width - s) / 2, bounds.Y + (bounds.Height - s) / 2, s, s);
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        RalmevelUi.Fill(g, tile, s * 0.28f, RalmevelUi.Green);
        RalmevelUi.DrawIcon(g, "link", Rectangle.Round(RectangleF.Inflate(tile, -s * 0.18f, -s * 0.18f)), RalmevelUi.AccentText);
        g.Restore(state);
    }
}

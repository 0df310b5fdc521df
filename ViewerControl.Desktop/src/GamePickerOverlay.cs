/*
 * Covers its host with a dimmed still image and a cream dialog that lists games as a filterable
 * grid of cover tiles. The constructor sorts the choices by short name, gives each a tilt, and
 * wires tile clicks, the search box and the close button to the Picked and Dismissed events.
 * Typing re-runs the filter, and the resulting visibility changes flow into OnLayout, which sizes
 * the dialog and places the visible tiles. OnPaint draws a cached background bitmap, rebuilt after
 * each layout, then the title, the count and any empty-state message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
namespace ViewerControl.Desktop
{
    internal sealed class GamePickerOverlay : Control
    {
        /// <summary>
        /// Tilts cycle every eight tiles in sorted order, so neighbouring covers lean in different
        /// directions.
        /// </summary>
        private static readonly float[] tilts = new[] { -2f, 1.5f, -1f, 2f, -1.5f, 1f, -2.5f, 0.5f };
        /// <summary>
        /// Owned by the overlay from construction on, and disposed in Dispose.
        /// </summary>
        private readonly Bitmap snapshot;
        private readonly List<CoverTile> tiles = new List<CoverTile>();
        private readonly TextBox query = new TextBox { AccessibleName = "Find a game" };
        private readonly RalmevelField field;
        private readonly RalmevelButton close;
        private Bitmap background;
        /// <summary>
        /// Dialog bounds in overlay coordinates, set by OnLayout; a mouse press outside them
        /// dismisses the overlay.
        /// </summary>
        private Rectangle dialog;
        public event Action<int> Picked;
        public event EventHandler Dismissed;
        public GamePickerOverlay(Bitmap snapshot, IList<GameChoice> choices)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            this.snapshot = snapshot;
            BackColor = RalmevelUi.Ink;
            AccessibleRole = AccessibleRole.Dialog;
            AccessibleName = "Choose a game";
            TabStop = false;
            field = new RalmevelField(query, "search", null, true) { Size = new Size(300, 44) };
            RalmevelUi.Cue(query, "Find a game");
            close = new RalmevelButton("", RalmevelButton.Kind.DarkCircle, "close") { IconSize = 18, Size = new Size(44, 44), AccessibleName = "Close game picker", Surface = RalmevelUi.Cream };
            Controls.Add(field);
            Controls.Add(close);
            List<GameChoice> ordered = choices.OrderBy(x => x.Short, StringComparer.OrdinalIgnoreCase).ToList();
            for (int index = 0; index < ordered.Count; index++)
            {
                // Tilt is written into the GameChoice objects themselves, so the caller's
                // instances change too.
                ordered[index].Tilt = tilts[index % tilts.Length];
                CoverTile tile = new CoverTile(ordered[index]);
                // A per-iteration copy for the closure; capturing index would make every tile see
                // the loop's final value.
                GameChoice pick = ordered[index];
                // Picked carries the choice's own Index, not its sorted position.
                tile.Click += (s, e) => Pick(pick.Index);
                tiles.Add(tile);
                Controls.Add(tile);
            }
            close.Click += (s, e) => Dismiss();
            query.TextChanged += (s, e) => Filter();
            // Enter picks the first tile still visible after filtering and does nothing when none
            // match. SuppressKeyPress keeps the key out of the text box.
            query.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CoverTile first = tiles.FirstOrDefault(t => t.Visible); if (first != null) Pick(first.Choice.Index); } };
        }
        public void FocusSearch() { query.Focus(); }
        private void Pick(int index)
        {
            Action<int> handler = Picked; if (handler != null) handler(index);
        }
        private void Dismiss()
        {
            EventHandler handler = Dismissed; if (handler != null) handler(this, EventArgs.Empty);
        }
        private void Filter()
        {
            String text = query.Text.Trim();
            SuspendLayout();
            // A tile stays visible when the trimmed text is empty or appears, ignoring case, in
            // its short name or full title.
            foreach (CoverTile tile in tiles) tile.Visible = text.Length == 0 || tile.Choice.Short.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || tile.Choice.Title.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            // ResumeLayout runs the layout deferred while visibility changed, so the grid reflows
            // once rather than once per tile.
            ResumeLayout();
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape dismisses the overlay even while focus is in the search box.
            if (keyData == Keys.Escape) { Dismiss(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!dialog.Contains(e.Location)) Dismiss();
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Width <= 0 || Height <= 0) return;
            List<CoverTile> visible = tiles.Where(t => t.Visible).ToList();
            // Dialog width is the overlay width less 48, clamped to 560–1196. For an overlay 1000
            // wide: width 952, cover area 900, tile width (900 − 126) / 10 = 77, cover height 116
            // and cell height 156.
            int width = Math.Min(1196, Math.Max(560, Width - 48));
            int coverWidth = width - 26 * 2;
            const int columns = 10;
            const int gap = 14;
            int tileWidth = Math.Max(40, (coverWidth - (columns - 1) * gap) / columns);
            int coverHeight = (int)Math.Round(tileWidth * 1.5);
            int cell = coverHeight + 8 + 32;
            // Rows round up: 25 visible tiles give 3 rows, 3 × 156 + 2 × 18 = 504 pixels of tiles,
            // and a dialog height of 114 + 504 + 28 = 646.
            int rows = (visible.Count + columns - 1) / columns;
            // With no tiles visible, a 100-pixel band is kept for the empty-state message that
            // OnPaint draws.
            int tilesHeight = visible.Count == 0 ? 100 : rows * cell + (rows - 1) * 18;
            int height = 114 + tilesHeight + 28;
            // Centred horizontally; vertically centred but kept at least 12 pixels from the top.
            dialog = new Rectangle((Width - width) / 2, Math.Max(12, (Height - height) / 2), width, height);
            close.SetBounds(dialog.Right - 26 - 44, dialog.Y + 22 + 14, 44, 44);
            field.SetBounds(close.Left - 16 - 300, dialog.Y + 22 + 14, 300, 44);
            // Whatever the ten columns and nine gaps leave over is split to centre the grid.
            int left = dialog.X + 26 + (coverWidth - (columns * tileWidth + (columns - 1) * gap)) / 2;
            int top = dialog.Y + 22 + 72 + 20;
            for (int index = 0; index < visible.Count; index++)
            {
                int column = index % columns, row = index / columns;
                int tileX = left + column * (tileWidth + gap), tileY = top + row * (cell + 18);
                // Bounds grow by the tile's margins, so the card drawn at MarginX, MarginY lands
                // at tileX, tileY. Hidden tiles keep their old bounds.
                visible[index].SetBounds(tileX - CoverTile.MarginX, tileY - CoverTile.MarginY, tileWidth + CoverTile.MarginX * 2, cell + CoverTile.MarginY * 2);
            }
            // The cached background depends on dialog, so it is dropped here and rebuilt on the
            // next paint.
            if (background != null) { background.Dispose(); background = null; }
            Invalidate(true);
        }
        private void EnsureBackground()
        {
            // Rebuilt only when missing or when its size no longer matches the control.
            if (background != null && background.Width == Width && background.Height == Height) return;
            if (background != null) background.Dispose();
            background = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppRgb);
            using (Graphics graphics = Graphics.FromImage(background))
            {
                graphics.Clear(RalmevelUi.Ink);
                // The snapshot is drawn pixel for pixel from the top-left, not stretched; any area
                // beyond it keeps the Ink fill under the wash.
                if (snapshot != null) graphics.DrawImage(snapshot, new Rectangle(0, 0, snapshot.Width, snapshot.Height), 0, 0, snapshot.Width, snapshot.Height, GraphicsUnit.Pixel);
                // The dark wash, alpha 189 of 255, dims everything behind the dialog.
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(189, 8, 8, 12))) graphics.FillRectangle(wash, 0, 0, Width, Height);
                RalmevelUi.Smooth(graphics);
                // The drop shadow is the dialog shape shifted 10 pixels down, drawn before the
                // cream card.
                RalmevelUi.Fill(graphics, new RectangleF(dialog.X, dialog.Y + 10, dialog.Width, dialog.Height), 28, Color.FromArgb(115, 0, 0, 0));
                RalmevelUi.Fill(graphics, dialog, 28, RalmevelUi.Cream);
                RalmevelUi.DrawRalmevel(graphics, "excited", new Rectangle(dialog.X + 26, dialog.Y + 22, 72, 72));
            }
        }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            EnsureBackground();
            Graphics graphics = e.Graphics;
            graphics.DrawImage(background, new Rectangle(0, 0, background.Width, background.Height), 0, 0, background.Width, background.Height, GraphicsUnit.Pixel);
            // Title text starts right of the 72-pixel image and stops 16 pixels before the search
            // field.
            int titleX = dialog.X + 26 + 72 + 16, titleRight = field.Left - 16;
            Font title = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 28), caption = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14.5f);
            int titleHeight = 58; int titleY = dialog.Y + 22 + (72 - titleHeight) / 2;
            RalmevelUi.Line(graphics, "CHOOSE A GAME", title, RalmevelUi.Ink, new Rectangle(titleX, titleY, Math.Max(10, titleRight - titleX), 36), 1.12f, false);
            // Counts all tiles, not only the visible ones, so the number stays the same while
            // filtering.
            string subtitle = tiles.Count == 1 ? "1 game connector installed" : tiles.Count + " game connectors installed";
            RalmevelUi.Line(graphics, subtitle, caption, RalmevelUi.Slate, new Rectangle(titleX, titleY + 38, Math.Max(10, titleRight - titleX), 20), 0);
            if (!tiles.Any(t => t.Visible))
            {
                // Tells an empty game list apart from a search with no matches.
                String message = tiles.Count == 0 ? "No game connectors were found in the connectors folder." : "No games match that search.";
                RalmevelUi.Line(graphics, message, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 15), RalmevelUi.Slate, new Rectangle(dialog.X, dialog.Y + 22 + 72 + 20, dialog.Width, 100), 0, false, true);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (background != null) background.Dispose(); if (snapshot != null) snapshot.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

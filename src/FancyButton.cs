/*
 * Draws a button entirely by hand. It copies the part of its parent launcher form's backdrop that
 * lies behind it, then draws a rounded gradient body, a border and centered text. The colors
 * depend on Primary, Enabled, hover and pressed state. Mouse and enabled-state overrides update
 * the hover and down flags and call Invalidate, so OnPaint redraws with the new look.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;

internal sealed class FancyButton : Button {
    public bool Primary;
    /// <summary>
    /// Mouse leave clears both flags, so dragging off while pressed also drops the pressed look.
    /// </summary>
    private bool hover, down;
    public FancyButton() {
        // UserPaint makes OnPaint responsible for all drawing, and double buffering keeps each
        // Invalidate from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }
    protected override bool ShowFocusCues { get { return false; } }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        LauncherForm lf = Parent as LauncherForm;
        // Bounds is in parent coordinates, so this copies the backdrop region under the button
        // into ClientRectangle to mimic transparency. Other parents get no backdrop.
        if (lf != null) g.DrawImage(lf.Backdrop, ClientRectangle, Bounds, GraphicsUnit.Pixel);

        // Inset by 1 and shrunk by 3 so the 1px border stays inside the control. For example, a
        // 100x40 button draws within x 1..98 and y 1..38.
        Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
        int radius = Primary ? 8 : 5;
        Color fill1, fill2, border, text;

        // Disabled wins over pressed, and pressed wins over hover.
        if (Primary) {
            if (!Enabled) {
                fill1 = Color.FromArgb(58, 62, 78); fill2 = Color.FromArgb(38, 41, 54);
                border = Color.FromArgb(78, 82, 98); text = Color.FromArgb(128, 133, 150);
            }
            else if (down) {
                fill1 = Ui.GoldDark; fill2 = Ui.Gold; border = Ui.GoldLight; text = Color.FromArgb(30, 20, 6);
            }
            else {
                fill1 = hover ? Color.FromArgb(255, 226, 156) : Ui.GoldLight;
                fill2 = hover ? Ui.Gold : Ui.GoldDark;
                border = Color.FromArgb(255, 236, 180); text = Color.FromArgb(34, 22, 6);
            }
        } else {
            fill1 = !Enabled ? Color.FromArgb(22, 27, 44) : (hover ? Color.FromArgb(44, 58, 98) : Color.FromArgb(32, 43, 76));
            fill2 = !Enabled ? Color.FromArgb(18, 22, 36) : (hover ? Color.FromArgb(30, 40, 70) : Color.FromArgb(22, 30, 54));
            border = !Enabled ? Color.FromArgb(48, 56, 78) : (hover ? Ui.Gold : Color.FromArgb(120, Ui.Gold));
            text = Enabled ? Ui.Text : Color.FromArgb(100, 108, 128);
        }

        using (GraphicsPath path = Ui.Round(r, radius)) {
            if (Primary && Enabled && hover) {
                // Four faint 2px outlines, grown from 4 down to 1 pixel outward, form a glow.
                // Since r is inset only 1px, the outer rings are clipped at the control's edge.
                for (int i = 4; i >= 1; i--) {
                    using (GraphicsPath gp = Ui.Round(Rectangle.Inflate(r, i, i), radius + i))
                    using (Pen pen = new Pen(Color.FromArgb(18, Ui.GoldLight), 2)) g.DrawPath(pen, gp);
                }
            }
            // The gradient spans the whole control rather than r, so the fill colors land at the
            // control's top and bottom edges.
            using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), fill1, fill2, LinearGradientMode.Vertical))
                g.FillPath(br, path);
            using (Pen p = new Pen(border, 1)) g.DrawPath(p, path);
        }
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

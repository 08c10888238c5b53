namespace StoreMonitor.Ui;

/// <summary>
/// Flat button that paints itself in the colours of its state: the Active* colours while
/// enabled and the Disabled* colours while disabled (a plain disabled button would ignore its
/// colours and draw grey system text). The icon chosen by UiButtonIcons is drawn in the current
/// text colour.
/// </summary>
internal sealed class StateAwareButton : Button
{
    private bool _hovered;
    private bool _pressed;

    public StateAwareButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public Color ActiveBackColor { get; set; }
    public Color ActiveForeColor { get; set; }
    public Color ActiveBorderColor { get; set; }
    public Color DisabledBackColor { get; set; }
    public Color DisabledForeColor { get; set; }
    public Color DisabledBorderColor { get; set; }

    /// <summary>Glyph drawn before the text; null draws no icon.</summary>
    internal string? IconKind { get; set; }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovered = false;
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        _pressed = mevent.Button == MouseButtons.Left;
        Invalidate();
        base.OnMouseDown(mevent);
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(mevent);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        _hovered = false;
        _pressed = false;
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var graphics = pevent.Graphics;
        var enabled = Enabled;
        // Colours not set yet (Color.Empty) fall back to the plain BackColor/ForeColor.
        var back = enabled ? OrDefault(ActiveBackColor, BackColor) : OrDefault(DisabledBackColor, BackColor);
        var fore = enabled ? OrDefault(ActiveForeColor, ForeColor) : OrDefault(DisabledForeColor, SystemColors.GrayText);
        var border = enabled
            ? (FlatAppearance.BorderSize > 0 ? ActiveBorderColor : Color.Empty)
            : DisabledBorderColor;
        if (enabled && (_hovered || _pressed))
        {
            // Hover and press tint the fill toward the text colour, which reads on light and dark
            // themes alike.
            back = Blend(back, fore, _pressed ? 0.24 : 0.12);
        }

        graphics.Clear(back);
        if (!border.IsEmpty)
        {
            using var borderPen = new Pen(border);
            graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
        }

        var content = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical);
        if (content.Width <= 0 || content.Height <= 0)
        {
            return;
        }

        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis;
        var text = Text ?? string.Empty;
        var textWidth = text.Length == 0 ? 0 : TextRenderer.MeasureText(graphics, text, Font, content.Size, flags).Width;
        var iconSize = IconKind is null ? 0 : UiButtonIcons.IconSize;
        var gap = iconSize > 0 && textWidth > 0 ? 4 : 0;
        var totalWidth = Math.Min(content.Width, iconSize + gap + textWidth);
        var x = content.Left + ((content.Width - totalWidth) / 2);
        if (IconKind is not null)
        {
            UiButtonIcons.Draw(graphics, IconKind, new Rectangle(x, content.Top + ((content.Height - iconSize) / 2), iconSize, iconSize), fore);
        }

        if (textWidth > 0)
        {
            var textBounds = new Rectangle(x + iconSize + gap, content.Top, Math.Max(0, totalWidth - iconSize - gap), content.Height);
            TextRenderer.DrawText(graphics, text, Font, textBounds, fore, flags);
        }
    }

    private static Color OrDefault(Color color, Color fallback) => color.IsEmpty ? fallback : color;

    private static Color Blend(Color from, Color to, double amount)
    {
        int Mix(int a, int b) => (int)Math.Round(a + ((b - a) * amount));
        return Color.FromArgb(Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
    }
}

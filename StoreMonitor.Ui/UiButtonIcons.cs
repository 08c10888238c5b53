using System.Drawing.Drawing2D;

namespace StoreMonitor.Ui;

/// <summary>
/// Small line icons for buttons, picked from a keyword in the caption ("스캔", "저장", ...).
/// Plain buttons get a bitmap in the accent or neutral text colour; a StateAwareButton also
/// remembers the icon kind and redraws it in its current text colour, so the icon follows
/// theme and enabled-state changes.
/// </summary>
internal static class UiButtonIcons
{
    internal const int IconSize = 14;

    private static readonly Color AccentIconColor = Color.FromArgb(6, 16, 30);
    private static readonly Color NeutralIconColor = Color.FromArgb(117, 228, 255);

    // Checked in order: "스캔 취소" is a stop button, not a scan button.
    private static readonly (string Keyword, string Kind)[] KeywordIcons =
    {
        ("취소", "stop"),
        ("중지", "stop"),
        ("삭제", "close"),
        ("닫기", "close"),
        ("추가", "add"),
        ("시작", "play"),
        ("스캔", "scan"),
        ("검사", "scan"),
        ("저장", "save"),
        ("가져오기", "save"),
        ("업데이트", "refresh"),
        ("동기화", "refresh"),
        ("보고서", "send"),
        ("전송", "send")
    };

    private static readonly char[] CaptionMarks = { '◀', '▶', '▲', '▼', '●' };

    public static void Apply(Button button, string text, bool accent)
    {
        var kind = ResolveKind(text);
        // A caption without a keyword leaves the button's current Image and alignment untouched.
        if (kind is null)
        {
            return;
        }

        button.Image = Render(kind, accent ? AccentIconColor : NeutralIconColor);
        button.ImageAlign = ContentAlignment.MiddleLeft;
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
        if (button is StateAwareButton stateAwareButton)
        {
            stateAwareButton.IconKind = kind;
        }
    }

    private static string? ResolveKind(string? text)
    {
        // Captions that already carry an arrow or bullet ("◀ 전날", "예상매출 ▼") keep only that mark.
        if (string.IsNullOrWhiteSpace(text) || text!.IndexOfAny(CaptionMarks) >= 0)
        {
            return null;
        }

        // The first keyword found wins, so reordering KeywordIcons changes which icon a caption
        // gets.
        foreach (var (keyword, kind) in KeywordIcons)
        {
            // This is a substring match, so the keyword may sit anywhere in the caption.
            if (text.Contains(keyword))
            {
                return kind;
            }
        }

        return null;
    }

    private static Bitmap Render(string kind, Color color)
    {
        var bitmap = new Bitmap(IconSize, IconSize);
        using var graphics = Graphics.FromImage(bitmap);
        Draw(graphics, kind, new Rectangle(0, 0, IconSize, IconSize), color);
        return bitmap;
    }

    internal static void Draw(Graphics graphics, string kind, Rectangle bounds, Color color)
    {
        // Draw may paint on a caller's Graphics, so the smoothing mode is put back at the end.
        var previousSmoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        // The icon is drawn as a square of the shorter side from the top-left of bounds. With
        // 20×14 bounds it covers only the left 14×14.
        float size = Math.Min(bounds.Width, bounds.Height);
        // P maps unit coordinates to pixels. With size 14, P(0.5, 0.5) is (X+7, Y+7).
        PointF P(double u, double v) => new((float)(bounds.X + (u * size)), (float)(bounds.Y + (v * size)));

        // An unknown kind draws nothing.
        switch (kind)
        {
            case "play":
                graphics.FillPolygon(brush, new[] { P(0.25, 0.15), P(0.85, 0.5), P(0.25, 0.85) });
                break;
            case "stop":
                graphics.FillRectangle(brush, new RectangleF(P(0.2, 0.2), new SizeF(size * 0.6f, size * 0.6f)));
                break;
            case "close":
                graphics.DrawLine(pen, P(0.22, 0.22), P(0.78, 0.78));
                graphics.DrawLine(pen, P(0.78, 0.22), P(0.22, 0.78));
                break;
            case "add":
                graphics.DrawLine(pen, P(0.5, 0.15), P(0.5, 0.85));
                graphics.DrawLine(pen, P(0.15, 0.5), P(0.85, 0.5));
                break;
            case "scan":
                graphics.DrawEllipse(pen, new RectangleF(P(0.1, 0.1), new SizeF(size * 0.52f, size * 0.52f)));
                graphics.DrawLine(pen, P(0.58, 0.58), P(0.88, 0.88));
                break;
            case "save":
                graphics.DrawLine(pen, P(0.5, 0.1), P(0.5, 0.64));
                graphics.DrawLines(pen, new[] { P(0.26, 0.42), P(0.5, 0.66), P(0.74, 0.42) });
                graphics.DrawLine(pen, P(0.15, 0.88), P(0.85, 0.88));
                break;
            case "refresh":
                // A clockwise arc from -60° round to 230°, with an arrowhead along the tangent at its end.
                graphics.DrawArc(pen, new RectangleF(P(0.15, 0.15), new SizeF(size * 0.7f, size * 0.7f)), -60, 290);
                // The arc ends at -60 + 290 = 230°. On its circle (centre 0.5, radius 0.35) that
                // end is about (0.275, 0.232).
                var end = 230 * Math.PI / 180;
                double ex = 0.5 + (0.35 * Math.Cos(end)), ey = 0.5 + (0.35 * Math.Sin(end));
                // (-sin, cos) points the way the angle grows, clockwise on screen. The tip lies
                // 0.2 ahead and the base spreads 0.13 to each side.
                double tx = -Math.Sin(end), ty = Math.Cos(end);
                graphics.FillPolygon(brush, new[]
                {
                    P(ex + (0.2 * tx), ey + (0.2 * ty)),
                    P(ex + (0.13 * ty), ey - (0.13 * tx)),
                    P(ex - (0.13 * ty), ey + (0.13 * tx))
                });
                break;
            case "send":
                graphics.DrawPolygon(pen, new[] { P(0.1, 0.45), P(0.9, 0.12), P(0.62, 0.9), P(0.48, 0.56) });
                graphics.DrawLine(pen, P(0.48, 0.56), P(0.9, 0.12));
                break;
        }

        graphics.SmoothingMode = previousSmoothing;
    }
}

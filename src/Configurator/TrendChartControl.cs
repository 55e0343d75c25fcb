/*
 * Custom-painted control that draws one channel's net and gross weight over a time window. SetData
 * only stores state and invalidates, so all work runs in OnPaint on each repaint. OnPaint draws
 * the frame, title and legend, then shows either a centred status message or the plot. For the
 * plot, raw samples are converted to weights using the channel's decimals and the value range is
 * padded. TrendSegments.Build then splits the samples at time gaps, and each segment becomes its
 * own polyline, so gaps stay unjoined.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using LANSARIA.Core;

namespace LANSARIA.Configurator;

public sealed class TrendChartControl : Control
{
    private static readonly Color NetColor = Color.FromArgb(0, 102, 204);
    private static readonly Color GrossColor = Color.FromArgb(204, 102, 0);
    /// <summary>
    /// Gap threshold passed to TrendSegments.Build; each returned segment is drawn separately.
    /// </summary>
    private static readonly TimeSpan SegmentGap = TimeSpan.FromSeconds(2);
    private TrendHistory? _history;
    private ChannelParameters? _parameters;
    private int _channel;
    private bool _connected;
    /// <summary>
    /// Starts true, so before the first SetData the control shows the not-connected message rather
    /// than the authorization one.
    /// </summary>
    private bool _authorized = true;

    public TrendChartControl()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public void SetData(int channel, TrendHistory? history, ChannelParameters? parameters, bool connected, bool authorized)
    {
        _channel = channel;
        _history = history;
        _parameters = parameters;
        _connected = connected;
        _authorized = authorized;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle bounds = ClientRectangle;
        using SolidBrush brush = new(BackColor);
        graphics.FillRectangle(brush, bounds);
        using Pen border = new(Color.FromArgb(200, 200, 200));
        graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1);
        // Margins are 58 px on the left for value labels, 24 px on top for title and legend, 12 px
        // on the right, and 22 px at the bottom for time labels. The 10 px floor keeps the size
        // positive when the control is tiny.
        Rectangle plot = new(bounds.Left + 58, bounds.Top + 24, Math.Max(10, bounds.Width - 70), Math.Max(10, bounds.Height - 46));

        string title = $"趋势：CH{_channel}";
        if (_parameters is not null) title += $"（{WeightFormatter.UnitName(_parameters.Unit)}，{_parameters.Decimals} 位小数）";
        using (Font titleFont = new("Microsoft YaHei UI", 9f, FontStyle.Bold))
        using (SolidBrush titleBrush = new(Color.FromArgb(52, 52, 52)))
            graphics.DrawString(title, titleFont, titleBrush, new PointF(bounds.Left + 8, bounds.Top + 4));
        DrawLegend(graphics, bounds);

        // The checks run in priority order. Missing authorization hides data even when history
        // exists. A lost connection blocks only when there is no history. Parameters are required
        // because converting raw values needs the decimals.
        if (!_authorized)
        {
            DrawMessage(graphics, plot, "未激活/授权状态无法确认：不显示有效重量曲线");
            return;
        }
        if (!_connected && _history is null)
        {
            DrawMessage(graphics, plot, "未连接：不显示趋势");
            return;
        }
        if (_parameters is null)
        {
            DrawMessage(graphics, plot, "通道参数尚未读取，无法换算重量");
            return;
        }
        IReadOnlyList<TrendPoint> points = _history?.Points ?? Array.Empty<TrendPoint>();
        if (points.Count == 0)
        {
            DrawMessage(graphics, plot, "无有效数据");
            return;
        }

        DrawGrid(graphics, plot);
        List<(DateTimeOffset Time, double Net, double Gross)> converted = new();
        int decimals = _parameters.Decimals;
        foreach (TrendPoint point in points)
        {
            // Invalid samples become NaN so the range loop below skips them.
            if (!point.Valid)
            {
                converted.Add((point.Time, double.NaN, double.NaN));
                continue;
            }
            converted.Add((point.Time,
                (double)WeightFormatter.ToWeight(point.NetRaw, decimals),
                (double)WeightFormatter.ToWeight(point.GrossRaw, decimals)));
        }

        double minimum = double.MaxValue;
        double maximum = double.MinValue;
        foreach ((_, double netWeight, double grossWeight) in converted)
        {
            // Net and gross become NaN together, so testing net alone is enough.
            if (double.IsNaN(netWeight)) continue;
            minimum = Math.Min(minimum, Math.Min(netWeight, grossWeight));
            maximum = Math.Max(maximum, Math.Max(netWeight, grossWeight));
        }
        // The range is still inverted only when every sample was invalid.
        if (minimum > maximum)
        {
            DrawMessage(graphics, plot, "无有效数据");
            return;
        }
        // A flat trace would make maximum - minimum zero and divide by zero in DrawSeries, so it
        // is widened by 1 each way: all samples at 5.0 give 4 to 6. Otherwise 8% headroom is added
        // per side: 0 to 100 becomes -8 to 108.
        if (Math.Abs(maximum - minimum) < 0.0001)
        {
            minimum -= 1;
            maximum += 1;
        }
        else
        {
            double padding = (maximum - minimum) * 0.08;
            minimum -= padding;
            maximum += padding;
        }

        // The window ends at the last sample's time, not the clock, so a disconnected chart keeps
        // its last view. Samples older than Window are pinned to the left edge by the clamp in
        // DrawSeries.
        DateTimeOffset windowEnd = points[^1].Time;
        DateTimeOffset windowStart = windowEnd - TrendHistory.Window;
        DrawAxisLabels(graphics, plot, windowStart, windowEnd, minimum, maximum);
        IReadOnlyList<IReadOnlyList<TrendPoint>> segments = TrendSegments.Build(points, SegmentGap);
        using Pen net = new(NetColor, 1.6f);
        using Pen gross = new(GrossColor, 1.6f);
        foreach (IReadOnlyList<TrendPoint> segment in segments)
        {
            DrawSeries(graphics, plot, segment, point => point.NetRaw, net, decimals, windowStart, windowEnd, minimum, maximum);
            DrawSeries(graphics, plot, segment, point => point.GrossRaw, gross, decimals, windowStart, windowEnd, minimum, maximum);
        }
        // With history but no connection, the kept trace is still drawn and a banner is added at
        // the plot's top right.
        if (!_connected)
        {
            using Font banner = new("Microsoft YaHei UI", 8.5f);
            using SolidBrush bannerBrush = new(Color.DimGray);
            graphics.DrawString("未连接（历史保留，缺口处不连线）", banner, bannerBrush, new PointF(plot.Right - 190, plot.Top + 2));
        }
    }

    private void DrawSeries(Graphics graphics, Rectangle plot, IReadOnlyList<TrendPoint> segment,
        Func<TrendPoint, int> selector, Pen pen, int decimals, DateTimeOffset windowStart, DateTimeOffset windowEnd,
        double minimum, double maximum)
    {
        // One sample cannot form a line, so a single-point segment draws nothing.
        if (segment.Count < 2) return;
        double seconds = (windowEnd - windowStart).TotalSeconds;
        if (seconds <= 0) return;
        PointF[] points = new PointF[segment.Count];
        for (int index = 0; index < segment.Count; index++)
        {
            TrendPoint item = segment[index];
            // x is the elapsed fraction of the window: a sample 45 s into a 60 s window gives
            // 0.75.
            double x = (item.Time - windowStart).TotalSeconds / seconds;
            double value = (double)WeightFormatter.ToWeight(selector(item), decimals);
            // y is the fraction of the padded range, inverted because screen y grows downward.
            // With -8 to 108, a value of 50 gives 58/116 = 0.5, which is mid-height. Clamping
            // keeps out-of-range points on the border.
            double y = (value - minimum) / (maximum - minimum);
            points[index] = new PointF(
                plot.Left + (float)(Math.Clamp(x, 0, 1) * plot.Width),
                plot.Bottom - (float)(Math.Clamp(y, 0, 1) * plot.Height));
        }
        graphics.DrawLines(pen, points);
    }

    private static void DrawGrid(Graphics graphics, Rectangle plot)
    {
        using Pen pen = new(Color.FromArgb(232, 232, 232));
        for (int index = 0; index <= 4; index++)
        {
            // Draws five lines each way at the quarter positions, both edges included, using
            // integer pixel division.
            int x = plot.Left + plot.Width * index / 4;
            int y = plot.Top + plot.Height * index / 4;
            graphics.DrawLine(pen, x, plot.Top, x, plot.Bottom);
            graphics.DrawLine(pen, plot.Left, y, plot.Right, y);
        }
    }

    private static void DrawAxisLabels(Graphics graphics, Rectangle plot, DateTimeOffset windowStart,
        DateTimeOffset windowEnd, double minimum, double maximum)
    {
        using Font font = new("Consolas", 7.5f);
        using SolidBrush brush = new(Color.Gray);
        for (int index = 0; index <= 4; index++)
        {
            // Value labels run from maximum at the top to minimum at the bottom, matching the
            // inverted y in DrawSeries, with up to three decimals in invariant format. Time labels
            // span window start to end at the same quarters and are shown in local time.
            double value = maximum - (maximum - minimum) * index / 4;
            string label = value.ToString("0.###", CultureInfo.InvariantCulture);
            float y = plot.Top + plot.Height * index / 4f;
            graphics.DrawString(label, font, brush, new PointF(plot.Left - 8 - graphics.MeasureString(label, font).Width, y - 6));
            DateTimeOffset time = windowStart + TimeSpan.FromTicks((long)((windowEnd - windowStart).Ticks * (index / 4.0)));
            string text = time.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            float x = plot.Left + plot.Width * index / 4f;
            graphics.DrawString(text, font, brush, new PointF(x - graphics.MeasureString(text, font).Width / 2, plot.Bottom + 4));
        }
    }

    private static void DrawLegend(Graphics graphics, Rectangle bounds)
    {
        using Font font = new("Microsoft YaHei UI", 8.5f);
        float x = bounds.Right - 150;
        float y = bounds.Top + 6;
        using Pen net = new(NetColor, 2.2f);
        using Pen gross = new(GrossColor, 2.2f);
        using SolidBrush brush = new(Color.FromArgb(64, 64, 64));
        graphics.DrawLine(net, x, y + 7, x + 22, y + 7);
        graphics.DrawString("净重", font, brush, x + 26, y);
        graphics.DrawLine(gross, x + 76, y + 7, x + 98, y + 7);
        graphics.DrawString("毛重", font, brush, x + 102, y);
    }

    private static void DrawMessage(Graphics graphics, Rectangle plot, string message)
    {
        using Font font = new("Microsoft YaHei UI", 10f);
        using SolidBrush brush = new(Color.Gray);
        // Centres the text in the plot using its measured size.
        SizeF size = graphics.MeasureString(message, font);
        graphics.DrawString(message, font, brush, new PointF(plot.Left + (plot.Width - size.Width) / 2, plot.Top + (plot.Height - size.Height) / 2));
    }
}

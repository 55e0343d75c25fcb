/*
 * Fills the trend chart, the production info line and the record label with generated values, so
 * the window can be drawn and inspected without a device.
 */
using System.Drawing;
using System.Windows.Forms;
using LANSARIA.Core;

namespace LANSARIA.Configurator;

/// <summary>
/// 离屏自检：向趋势图注入两路含断线区间的演示数据，并填充生产信息与记录状态。
/// </summary>
public sealed partial class MainForm
{
    internal void SelfTestSeedTrendData()
    {
        _trendStore.ClearAll();
        // 240 points 500 ms apart span two minutes, so the series ends at about the current time.
        DateTimeOffset start = DateTimeOffset.Now - TimeSpan.FromMinutes(2);
        for (int channel = 0; channel < 2; channel++)
        {
            for (int i = 0; i < 240; i++)
            {
                // A sine wave around 1000 with a slow upward slope. For example, i = 0 gives 1000,
                // and i = 100 gives about 1000 + 220·sin(5.56) + 80.
                double wave = 1000 + Math.Sin(i / 18d) * 220 + i * 0.8;
                // Gross is always 150 above net. The fourth argument is true for the first 40 and
                // the last 39 points.
                _trendStore[channel].Add(
                    start + TimeSpan.FromMilliseconds(i * 500),
                    (int)Math.Round(wave),
                    (int)Math.Round(wave + 150),
                    i is < 40 or > 200);
            }
        }
        // Fixed sample parameters give the chart a unit and decimals without reading any device.
        ChannelParameters sample = new(0, 2, 10, 50_000, 10_000, 8, 10, 200, 0, 2000, false, 5, true, 50, false, 50, 5, true, 1000, 0);
        _trendChart.SetData(0, _trendStore[0], sample, true, true);
        _productionInfoLabel.Text = new ProductionInfo(8, 308_000, 8, 0).Describe();
        _recordStatusLabel.Text = "记录：演示数据（离屏自检）";
        _recordStatusLabel.ForeColor = Color.DarkGreen;
    }
}

/*
 * Modal dialog for entering one channel's preset tare as a weight. The range runs from 0 to the
 * rated load, and each step is one unit of the last decimal place. On OK the value is converted to
 * a raw integer. The caller reads TareRaw after ShowDialog returns OK; on cancel or close it stays
 * 0.
 */
using LANSARIA.Core;

namespace LANSARIA.Configurator;

public sealed class PresetTareDialog : Form
{
    private readonly NumericUpDown _weightInput;

    public PresetTareDialog(int channel, ChannelParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        int decimals = parameters.Decimals;
        decimal rated = parameters.RatedLoadWeight;
        // The step is one unit of the last shown decimal: 2 decimals gives 1/100 = 0.01, and 0
        // decimals gives 1.
        decimal minimumStep = decimals == 0 ? 1m : 1m / Pow10(decimals);

        Text = $"CH{channel} 预置皮重";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(430, 200);
        Font = new Font("Microsoft YaHei UI", 9f);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        Label summary = new()
        {
            Text = $"单位 {parameters.UnitName}，{decimals} 位小数；额定载荷 {rated} {parameters.UnitName}。" +
                   "预置皮重立即替换运行皮重，不掉电保存；现场去皮会覆盖它，清皮或重启清 0。",
            Left = 12, Top = 12, Width = 400, Height = 52
        };
        Label caption = new() { Text = "皮重（重量）", Left = 12, Top = 78, Width = 90 };
        // The initializer sets DecimalPlaces, Minimum and Maximum before Value, and Value is
        // capped at the same bound, because NumericUpDown rejects a Value outside
        // Minimum..Maximum. A non-positive rated load pins the range to 0..0.
        _weightInput = new NumericUpDown
        {
            Left = 106, Top = 74, Width = 140,
            DecimalPlaces = decimals,
            Increment = minimumStep,
            Minimum = 0m,
            Maximum = rated > 0m ? rated : 0m,
            Value = Math.Min(parameters.PresetTareWeight, rated > 0m ? rated : 0m)
        };
        Label unit = new() { Text = parameters.UnitName, Left = 252, Top = 78, Width = 40 };
        Button ok = new() { Text = "确定", Left = 236, Top = 140, Width = 84, Height = 30, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "取消", Left = 330, Top = 140, Width = 84, Height = 30, DialogResult = DialogResult.Cancel };

        Controls.Add(summary);
        Controls.Add(caption);
        Controls.Add(_weightInput);
        Controls.Add(unit);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        TareRaw = 0;
        ok.Click += (_, _) =>
        {
            // Conversion happens only in this handler, which AcceptButton also triggers on Enter,
            // so cancelling keeps the 0 set above.
            TareRaw = WeightFormatter.ToRaw(_weightInput.Value, decimals);
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    public int TareRaw { get; private set; }

    private static decimal Pow10(int decimals)
    {
        // Multiplies 1 by 10 once per decimal, so 3 gives 1000; zero or a negative count gives 1.
        decimal value = 1m;
        for (int index = 0; index < decimals; index++) value *= 10m;
        return value;
    }
}

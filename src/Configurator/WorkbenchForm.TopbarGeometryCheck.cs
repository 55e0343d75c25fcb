/*
 * Checks the layout of the embedded page's top bar from a script-reported geometry snapshot and
 * records one PASS or FAIL line for the given viewport. The script result is unwrapped from its
 * JSON-string form and parsed, and controls, labels, column gaps, optional fields and the
 * container's right edge are read from it. Each mismatch beyond a 1px tolerance adds a problem
 * text. A failing line goes to both _languageFailures and _languageAssertionLines, and a passing
 * line goes only to the latter.
 */
using System.Text.Json;
using System.Windows.Forms;
using LANSARIA.Protocol;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    private async Task VerifyTopbarGeometryAsync(string viewport)
    {
        // The script result is itself a JSON string, so it is first deserialized to get the inner
        // JSON text. A null result becomes "{}", which has no "controls" and gives a FAIL line.
        using var document = JsonDocument.Parse(
            JsonSerializer.Deserialize<string>(
                await ExecuteScriptTrackedAsync(TopbarGeometryScript)) ?? "{}");
        var root = document.RootElement;
        if (!root.TryGetProperty("controls", out _))
        {
            var missing = $"[FAIL] topbar {viewport} 页面未给出顶栏几何";
            _languageFailures.Add(missing);
            _languageAssertionLines.Add(missing);
            return;
        }

        var controls = new List<JsonElement>();
        foreach (var item in root.GetProperty("controls").EnumerateArray())
        {
            controls.Add(item);
        }

        var labels = new List<JsonElement>();
        foreach (var item in root.GetProperty("labels").EnumerateArray())
        {
            labels.Add(item);
        }

        var gaps = root
            .GetProperty("gaps")
            .EnumerateArray()
            .Select(item => item.GetDouble())
            .ToList();
        var connectionRight = root.GetProperty("connectionRight").GetDouble();
        var problems = new List<string>();
        // controls must be non-empty, because Min and Max throw on an empty sequence. Spreads
        // above 1px fail: tops of 40.0 and 41.5 give 1.5, which is reported.
        var top = controls.Min(item => item.GetProperty("top").GetDouble());
        var topMax = controls.Max(item => item.GetProperty("top").GetDouble());
        var height = controls.Min(item => item.GetProperty("height").GetDouble());
        var heightMax = controls.Max(item => item.GetProperty("height").GetDouble());
        if (topMax - top > 1)
        {
            problems.Add($"控件 top 不一致：{top:F1}..{topMax:F1}");
        }

        if (heightMax - height > 1)
        {
            problems.Add($"控件 height 不一致：{height:F1}..{heightMax:F1}");
        }

        // Labels are optional, and an empty array skips the label alignment check.
        if (labels.Count > 0)
        {
            var labelTop = labels.Min(item => item.GetProperty("top").GetDouble());
            var labelTopMax = labels.Max(item => item.GetProperty("top").GetDouble());
            if (labelTopMax - labelTop > 1)
            {
                problems.Add($"标签 top 不一致：{labelTop:F1}..{labelTopMax:F1}");
            }
        }

        // Each column gap must be 12px within 1px: 11.2 passes, while 10.8 differs by 1.2 and
        // fails.
        foreach (var gap in gaps)
        {
            if (Math.Abs(gap - 12) > 1)
            {
                problems.Add($"列间距异常：{gap:F1}px");
            }
        }

        // Fields are optional. A labelHeight of 0 or less means the field has no label, and both
        // per-field checks are skipped.
        if (root.TryGetProperty("fields", out var fields))
        {
            foreach (var field in fields.EnumerateArray())
            {
                var labelHeight = field.GetProperty("labelHeight").GetDouble();
                if (labelHeight > 0 && Math.Abs(labelHeight - 16) > 1)
                {
                    problems.Add($"{field.GetProperty("id").GetString()} 标签高度={labelHeight:F1}px，期望 16px");
                }

                // The label-to-control gap is checked only when it is present as a number, so a
                // null or missing gap is skipped.
                if (labelHeight > 0 &&
                    field.TryGetProperty("gap", out var verticalGap) &&
                    verticalGap.ValueKind == JsonValueKind.Number &&
                    Math.Abs(verticalGap.GetDouble() - 4) > 1)
                {
                    problems.Add($"{field.GetProperty("id").GetString()} 标签与控件间距={verticalGap.GetDouble():F1}px，期望 4px");
                }
            }
        }

        // The rightmost control edge is left plus width. It may exceed the container's right edge
        // by at most 1px.
        var last = controls.Max(item =>
            item.GetProperty("left").GetDouble() +
            item.GetProperty("width").GetDouble());
        if (last > connectionRight + 1)
        {
            problems.Add($"顶栏内容超出容器：{last:F1} > {connectionRight:F1}");
        }

        var detail = string.Join(
            " ",
            controls.Select(item =>
                $"{item.GetProperty("id").GetString()}:t={item.GetProperty("top").GetDouble():F1}," +
                $"h={item.GetProperty("height").GetDouble():F1},l={item.GetProperty("left").GetDouble():F1}"));
        var result =
            $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] topbar {viewport} " +
            $"gaps={string.Join(",", gaps.Select(gap => gap.ToString("F1")))} {detail}";
        // Problems are joined onto the same line, so the failure entry and the assertion entry
        // hold identical text.
        if (problems.Count > 0)
        {
            result += " problem=" + string.Join("；", problems);
            _languageFailures.Add(result);
        }

        _languageAssertionLines.Add(result);
    }
}

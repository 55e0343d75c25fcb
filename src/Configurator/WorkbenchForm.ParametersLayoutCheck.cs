/*
 * Checks the parameter page's layout at one viewport size. It applies the parameters UI, runs a
 * page-side probe that returns its measurements as JSON, compares them with fixed expectations and
 * records one PASS or FAIL summary line through AddLayoutResult. The probe's own problems seed the
 * list, and each failed check adds a message to it. An exception anywhere in the run becomes a
 * FAIL line and is also added to _languageFailures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    private async Task VerifyParametersLayoutAsync(string viewport)
    {
        try
        {
            WriteDiagnostic("    ApplyUi parameters 开始");
            await ApplyUiAsync("parameters");
            WriteDiagnostic("    ApplyUi parameters 完成");
            // When the probe function is missing, the script yields '{}', so the first GetProperty
            // below throws and the run ends in the catch block.
            JsonElement probe = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameters() : '{}'");

            // A default value that is then filled field by field must be a struct, so passing it
            // by ref lets CheckFieldWidth act on this same value rather than on a copy.
            ParameterLayoutState layout = default;
            // Null entries become empty strings, so later joins and Contains calls never see null.
            layout.problems = probe.GetProperty("problems").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            double leftDelta = probe.GetProperty("leftDelta").GetDouble();
            // Read here but only checked in the pass condition, which needs exactly 1.
            int duplicates = probe.GetProperty("duplicates").GetInt32();
            int groups = probe.GetProperty("groups").GetInt32();
            int contentHeight = probe.GetProperty("contentHeight").GetInt32();
            int viewportHeight = probe.GetProperty("viewportHeight").GetInt32();
            int channelWidth = probe.GetProperty("channelWidth").GetInt32();
            List<string> groupTitles = probe.GetProperty("groupTitles").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            string delayText = probe.GetProperty("delayText").GetString() ?? "";
            List<string> clipping = probe.GetProperty("clipping").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            string unitText = probe.GetProperty("unitText").GetString() ?? "";
            bool unitClipped = probe.GetProperty("unitClipped").GetBoolean();
            layout.widths = new Dictionary<string, int>();
            // Field widths are keyed by element name, and the summary line later reads them with
            // GetValueOrDefault, which gives 0 for a key the probe did not report.
            foreach (JsonProperty property in probe.GetProperty("fieldWidths").EnumerateObject())
            {
                layout.widths[property.Name] = property.Value.GetInt32();
            }

            List<(string, int)> rowCounts = probe.GetProperty("rowCounts").EnumerateArray()
                .Select(item => (item.GetProperty("group").GetString() ?? "", item.GetProperty("count").GetInt32()))
                .ToList();

            if (groups != 3)
            {
                layout.problems.Add($"参数分组数={groups}，期望 3（基本/滤波/稳定与追踪）");
            }

            if (!groupTitles.Any(title => title.Contains("基本", StringComparison.Ordinal))
                || !groupTitles.Any(title => title.Contains("滤波", StringComparison.Ordinal))
                || !groupTitles.Any(title => title.Contains("稳定", StringComparison.Ordinal)))
            {
                layout.problems.Add("参数分组标题不完整：[" + string.Join("/", groupTitles) + "]");
            }

            if (!delayText.Contains("ms", StringComparison.Ordinal))
            {
                layout.problems.Add("平均次数预计延迟未显示：" + delayText);
            }

            // The three width tiers (96, 128 and 148 px) are each checked by CheckFieldWidth
            // against the listed keys.
            string[] groupUnitKeys = ["pUnit", "pDecimals"];
            foreach (string key in groupUnitKeys)
            {
                CheckFieldWidth(key, 96, ref layout);
            }

            string[] compactKeys = ["pDivision", "pAverage", "pTau", "pStableRange", "pStableTime", "pTrackingEnabled", "pTrackingRange", "pCreepEnabled", "pCreepRange", "pCreepCount", "pEnabled", "pCoefficient", "pChannelRate"];
            foreach (string key in compactKeys)
            {
                CheckFieldWidth(key, 128, ref layout);
            }

            string[] longValueKeys = ["pRatedLoad", "pReferenceWeight", "pSensitivity"];
            foreach (string key in longValueKeys)
            {
                CheckFieldWidth(key, 148, ref layout);
            }

            // Allows about 1.5 px either way: 141 passes, while 142 differs by 2 and fails.
            if (Math.Abs(channelWidth - 140) > 1.5)
            {
                layout.problems.Add($"当前通道宽度={channelWidth}px，期望 140px");
            }

            // These two use TryGetProperty, so when they are absent the values fall back to "" and
            // 0 and show up as problems instead of throwing like the earlier reads.
            string channelRateTag = probe.TryGetProperty("channelRateTag", out JsonElement tagElement) ? tagElement.GetString() ?? "" : "";
            int channelRateOptionCount = probe.TryGetProperty("channelRateOptionCount", out JsonElement countElement) ? countElement.GetInt32() : 0;
            if (!string.Equals(channelRateTag, "SELECT", StringComparison.Ordinal))
            {
                layout.problems.Add("通道采样率控件应为 <select>，实际 " + channelRateTag);
            }

            if (channelRateOptionCount != 5)
            {
                layout.problems.Add($"通道采样率下拉选项数={channelRateOptionCount}，期望 5（编码 0/1/2/3/4）");
            }

            foreach ((string group, int count) in rowCounts)
            {
                // Only rows with 3 or 4 fields are flagged, so rows of 1 or 2 fields pass this
                // check, as do rows of 5 or more.
                if (count > 2 && count < 5)
                {
                    layout.problems.Add($"{group} 分组某行只有 {count} 个字段（期望 ≥5）");
                }
            }

            // The Count check comes first because Max throws on an empty list.
            if (rowCounts.Count == 0 || rowCounts.Max(row => row.Item2) < 6)
            {
                layout.problems.Add($"没有一行字段数 ≥6（实际 {rowCounts.Count} 行）");
            }

            if (clipping.Count > 0)
            {
                layout.problems.Add("短值/字段被裁切：" + string.Join(",", clipping));
            }

            // Uses non-short-circuit |, so both operands are always evaluated; either missing 'g'
            // or a clipped flag adds a problem.
            if (!unitText.Contains('g') | unitClipped)
            {
                layout.problems.Add($"单位下拉“g”显示不完整：text={unitText} clipped={unitClipped}");
            }

            // A viewport string starting with "1480" allows 360 px of overflow, and any other
            // allows 560. With viewportHeight 800 and "1480…", contentHeight may be at most 1160.
            int bound = viewport.StartsWith("1480", StringComparison.Ordinal) ? 360 : 560;
            // leftDelta, duplicates and height are not in the problems list, so a run can FAIL
            // with that list empty.
            bool passed = layout.problems.Count == 0 && leftDelta <= 1d && duplicates == 1 && groups == 3 && contentHeight <= viewportHeight + bound;
            string summary = $"[{(passed ? "PASS" : "FAIL")}] params {viewport} 左边缘偏差={leftDelta:F2}px " +
                             $"id数量={duplicates} 分组={groups}[{string.Join("/", groupTitles)}] " +
                             $"单位={layout.widths.GetValueOrDefault("pUnit")}px 小数位={layout.widths.GetValueOrDefault("pDecimals")}px " +
                             $"分度值={layout.widths.GetValueOrDefault("pDivision")}px 额定载荷={layout.widths.GetValueOrDefault("pRatedLoad")}px " +
                             $"通道={channelWidth}px 行字段数=[{string.Join(",", rowCounts.Select(row => $"{row.Item1}:{row.Item2}"))}] " +
                             $"延迟={delayText} 内容高={contentHeight}px/视口={viewportHeight}px 单位文本={unitText} ";
            AddLayoutResult(summary, layout.problems);
        }
        catch (Exception exception)
        {
            // Passes an empty problems list, so the exception message in the summary is the only
            // detail recorded for this viewport.
            AddLayoutResult("[FAIL] params " + viewport + " 检查异常：" + exception.Message, new List<string>());
            _languageFailures.Add("params " + viewport + " 检查异常：" + exception.Message);
        }
    }
}

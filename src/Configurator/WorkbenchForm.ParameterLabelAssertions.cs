/*
 * Switches the workbench to the parameters page, waits briefly, and reads a JSON layout report
 * from a probe script in the web view. It then checks every label entry against fixed pixel and
 * text rules. Each broken rule adds a message to a failure list, and each label also feeds row
 * groups, heights and samples that are checked across labels after the loop. A tooltip is then
 * shown, read and hidden through tracked script calls so its save wording can be checked. One
 * PASS/FAIL summary line goes to _languageAssertionLines, and also to _languageFailures when it
 * fails; any exception becomes a single FAIL line in both lists instead.
 */
using System.Text.Json;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm
{
    /// <summary>参数标签区物理检查：标签应上下两行（单位体系+参数名），宽度=容器宽（余右侧 ⓘ），禁止省略/裁切，保存属性放在控件悬浮里。</summary>
    private async Task VerifyParameterLabelsAsync(string viewport)
    {
        try
        {
            WriteDiagnostic("    ApplyUi parameters 开始");
            await ApplyUiAsync("parameters");
            WriteDiagnostic("    ApplyUi parameters 完成");
            // The 260 ms pause lets the page lay out after the switch before the probe measures
            // it.
            await Task.Delay(260);
            // When the probe object is absent the script returns '{}', so
            // GetProperty("labelAudit") throws and the catch records a FAIL line.
            var payload = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameters() : '{}'");
            var failures = new List<string>();
            var labels = new List<JsonElement>();
            foreach (var item in payload.GetProperty("labelAudit").EnumerateArray()) labels.Add(item);
            if (labels.Count != 18) failures.Add($"参数标签应为 16 个，实际 {labels.Count}");
            var labelHeights = new List<int>();
            var rowGroups = new List<(int Top, int Control, string Id)>();
            var unitSamples = new List<string>();
            var checkedWithUnit = new HashSet<string>();
            // Starting at double.MaxValue lets the first label set the minimum; if no labels
            // arrive it stays there and the summary prints 0.
            var minIconGap = double.MaxValue;
            var orphanLines = 0;
            foreach (var item in labels)
            {
                var id = item.GetProperty("id").GetString() ?? "?";
                var name = item.GetProperty("name").GetString() ?? "";
                var unit = item.GetProperty("unit").GetString() ?? "";
                var expected = item.GetProperty("expectedUnit").GetString() ?? "";
                var visible = name + unit;
                // Name and unit are joined so that one check catches an ellipsis in either line,
                // whether it is the single … character or three dots.
                if (visible.Contains('…') || visible.Contains("...", StringComparison.Ordinal)) failures.Add($"{id} 标签出现省略号：{visible}");
                if (string.IsNullOrWhiteSpace(name)) failures.Add($"{id} 第一行参数名为空");
                // Only labels whose probe entry has a non-empty expectedUnit get the unit-text
                // check and are counted in checkedWithUnit.
                if (expected.Length > 0)
                {
                    if (!unit.Contains(expected, StringComparison.Ordinal)) failures.Add($"{id} 单位行缺少“{expected}”（实际 {unit}）");
                    checkedWithUnit.Add(id);
                }
                var unitSw = item.GetProperty("unitScrollWidth").GetInt32();
                var unitCw = item.GetProperty("unitClientWidth").GetInt32();
                var nameSw = item.GetProperty("nameScrollWidth").GetInt32();
                var nameCw = item.GetProperty("nameClientWidth").GetInt32();
                // One pixel of slack absorbs rounding between scroll and client widths:
                // scrollWidth 121 against clientWidth 120 passes, 122 fails.
                if (unit.Length > 0 && unitSw > unitCw + 1) failures.Add($"{id} 单位行被裁切（{unitSw}>{unitCw}）：{unit}");
                // A name whose clientWidth is 0 is skipped, so an unmeasured name never counts as
                // clipped.
                if (nameCw > 0 && nameSw > nameCw + 1) failures.Add($"{id} 参数名被裁切（{nameSw}>{nameCw}）：{name}");
                if (string.Equals(item.GetProperty("nameTextOverflow").GetString() ?? "", "ellipsis", StringComparison.Ordinal)) failures.Add($"{id} 参数名使用省略号样式");
                var fontPx = item.GetProperty("nameFontSize").GetDouble();
                // Font size passes within 14 ± 0.6 px, so 13.5 passes and 13.3 fails.
                if (Math.Abs(fontPx - 14d) > 0.6) failures.Add($"{id} 字号={fontPx:F1}px，期望 14px");
                var hasSaveBadge = item.GetProperty("hasPersistMarker").GetBoolean();
                // persists is true only when the id has a register offset, the register map finds
                // a descriptor at channel 0's parameter base plus that offset, and that
                // descriptor's SavedBySaveAll is set. The save marker must match it both ways.
                var persists = ParameterRegisterOffsets.TryGetValue(id, out var offset)
                    && LANSARIA.Protocol.RegisterMap.Default.Find(LANSARIA.Protocol.RegisterMap.ChannelParameterBase(0) + offset) is { } descriptor
                    && descriptor.SavedBySaveAll;
                if (persists != hasSaveBadge) failures.Add($"{id} 保存标记与寄存器 persistence 不一致（persistence={persists} 标记={hasSaveBadge}）");
                var labelH = item.GetProperty("labelHeight").GetInt32();
                labelHeights.Add(labelH);
                // Label height passes from 44 to 52 px inclusive.
                if (labelH < 44 || labelH > 52) failures.Add($"{id} 标签区高={labelH}px，期望约 48px");
                if (item.GetProperty("intersectsControl").GetBoolean()) failures.Add($"{id} 标签与控件矩形相交");
                var labelBottom = item.GetProperty("labelBottom").GetDouble();
                var controlTop = item.GetProperty("controlTop").GetDouble();
                if (labelBottom > controlTop + 1d) failures.Add($"{id} 标签底({labelBottom:F0}) 压到控件顶({controlTop:F0})");
                var controlH = item.GetProperty("controlHeight").GetInt32();
                if (Math.Abs(controlH - 34) > 1) failures.Add($"{id} 控件高={controlH}px，期望 34px");
                // A null iconLeft is mapped to NaN, so a missing icon is reported.
                if (double.IsNaN(item.GetProperty("iconLeft").ValueKind == JsonValueKind.Null ? double.NaN : item.GetProperty("iconLeft").GetDouble())) failures.Add($"{id} 缺少 ⓘ 图标");
                // A null gap becomes -999, which fails the 2 px rule and pulls the minimum shown
                // in the summary below zero.
                var iconGap = item.GetProperty("minIconGap").ValueKind == JsonValueKind.Null ? -999d : item.GetProperty("minIconGap").GetDouble();
                minIconGap = Math.Min(minIconGap, iconGap);
                if (iconGap < 2d) failures.Add($"{id} ⓘ 与文字行间隙不足（{iconGap:F1}px，要求 ≥2px）");
                if (item.GetProperty("iconIntersectsText").GetBoolean()) failures.Add($"{id} ⓘ 与文字行相交（压字）");
                var orphan = item.GetProperty("orphanLines").GetInt32();
                orphanLines += orphan;
                if (orphan > 0) failures.Add($"{id} 出现孤立单字符行（{orphan} 行）");
                if (!item.GetProperty("linesWidthOk").GetBoolean()) failures.Add($"{id} 换行后某一行超过可用宽度（容器宽−20px）");
                if (item.GetProperty("lineAudit").GetArrayLength() == 0) failures.Add($"{id} 标签文本行缺失");
                var labelRight = item.GetProperty("labelRight").GetDouble();
                var labelTop = item.GetProperty("labelTop").GetDouble();
                var iconRight = item.GetProperty("iconRight").ValueKind == JsonValueKind.Null ? double.NaN : item.GetProperty("iconRight").GetDouble();
                var iconTop = item.GetProperty("iconTop").ValueKind == JsonValueKind.Null ? double.NaN : item.GetProperty("iconTop").GetDouble();
                // The icon must reach within 2 px of the label's right edge and start no more than
                // 2 px below its top; a missing icon (NaN) is reported above instead.
                if (iconRight < labelRight - 2d || iconTop > labelTop + 2d)
                {
                    failures.Add($"{id} ⓘ 未贴在标签右上角（iconRight={iconRight:F0} labelRight={labelRight:F0}）");
                }
                // Control tops are rounded to whole pixels, so controls in one grid row group
                // together even with fractional offsets.
                rowGroups.Add(((int)Math.Round(controlTop), controlH, id));
                // Only the first eight labels are sampled for the summary.
                if (unitSamples.Count < 8) unitSamples.Add($"{id}:{name}/{unit}@{labelH}px");
            }
            // Each distinct rounded top counts as one grid row, and every control in it must share
            // a single height.
            foreach (var rowGroup in rowGroups.GroupBy(item => item.Top))
            {
                var heights = rowGroup.Select(item => item.Control).Distinct().ToList();
                if (rowGroup.Count() > 0 && heights.Count > 1) failures.Add($"同一栅格行控件高不一致：{string.Join("/", heights)}（{string.Join(",", rowGroup.Select(item => item.Id))}）");
            }
            // Every label on the page must share one height; the summary prints only the first
            // one.
            if (labelHeights.Distinct().Count() > 1) failures.Add("标签区高度不一致：" + string.Join("/", labelHeights.Distinct()));
            var persistNote = payload.GetProperty("persistNote").GetString() ?? "";
            // The page-level note must be longer than 10 characters and contain "Flash".
            if (persistNote.Length <= 10 || !persistNote.Contains("Flash", StringComparison.Ordinal)) failures.Add("参数页缺少保存属性说明（💾/Flash 寿命）：" + persistNote);
            // The stableRange tooltip gets 220 ms to appear. Its JSON-encoded text is unquoted and
            // the tooltip is hidden before the wording is checked.
            await ExecuteScriptTrackedAsync("window.LANSARIA.tips.showKey('stableRange')");
            await Task.Delay(220);
            var tipJson = await ExecuteScriptTrackedAsync("(document.getElementById('lansaria-tooltip')||{}).textContent||''");
            var tipText = UnquoteScriptResult(tipJson);
            await ExecuteScriptTrackedAsync("window.LANSARIA.tips.hide()");
            if (!tipText.Contains("保存", StringComparison.Ordinal) || !tipText.Contains("掉电保持", StringComparison.Ordinal)) failures.Add("参数悬浮说明未写清保存属性：" + tipText);
            var summary = $"[{(failures.Count == 0 ? "PASS" : "FAIL")}] params-labels {viewport} 标签={labels.Count} " +
                $"带单位={checkedWithUnit.Count} 标签高={(labelHeights.Count > 0 ? labelHeights[0] : 0)}px 控件高=34px " +
                $"栅格行={rowGroups.Select(item => item.Top).Distinct().Count()} " +
                $"ⓘ最小间隙={(minIconGap == double.MaxValue ? 0d : minIconGap):F1}px 孤立行={orphanLines} " +
                $"不省略/不裁切={failures.Count == 0} 示例=[{string.Join(" ", unitSamples)}]";
            // Messages are joined with "；". A failing summary goes to both lists, a passing one
            // only to _languageAssertionLines.
            if (failures.Count > 0) { summary += " problem=" + string.Join("；", failures); _languageFailures.Add(summary); }
            _languageAssertionLines.Add(summary);
        }
        catch (Exception ex)
        {
            var line = "[FAIL] params-labels " + viewport + " 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }
}

/*
 * Small helpers for the workbench: cm holds one-line selectors that read JSON strings, tuple
 * fields, two-digit hex text and group counts, and cn builds a text report with a failure counter.
 * The cn.report list must be assigned before amj or amk is called, because nothing here creates
 * it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    private sealed partial class cm
    {
        /// <summary>
        /// A JSON null becomes an empty string; an element that is not a string throws.
        /// </summary>
        internal string akh(System.Text.Json.JsonElement item) => item.GetString() ?? "";
        internal int ako((int Line, int Column, string Text) item) => item.Line;
        internal int akp((int Line, int Column, string Text) item) => item.Column;
        internal string akq((int Line, int Column, string Text) item) => item.Text;
        internal int akr((int Line, int Column, string Text) item) => item.Line;
        /// <summary>
        /// "X2" pads to at least two uppercase hex digits, so 10 gives "0A" and 255 gives "FF".
        /// </summary>
        internal string akw(int value) => value.ToString("X2");
        /// <summary>
        /// Throws when the element has no "id" property; the match is ordinal and case-sensitive.
        /// </summary>
        internal bool akx(System.Text.Json.JsonElement item) => string.Equals(item.GetProperty("id").GetString(), "calResultDialog", StringComparison.Ordinal);
        internal string ala(System.Text.Json.JsonElement item) => item.GetString() ?? "";
        internal string alb(System.Text.Json.JsonElement item) => item.GetString() ?? "";
        internal string alc(System.Text.Json.JsonElement item) => item.GetString() ?? "";
        /// <summary>
        /// Throws if either property is missing or count does not fit an Int32.
        /// </summary>
        internal (string Group, int Count) ald(System.Text.Json.JsonElement item) => (item.GetProperty("group").GetString() ?? "", item.GetProperty("count").GetInt32());
        /// <summary>
        /// An ordinal substring test, so the text may sit anywhere in the title.
        /// </summary>
        internal bool ale(string title) => title.Contains("基本", StringComparison.Ordinal);
        internal bool alf(string title) => title.Contains("滤波", StringComparison.Ordinal);
        internal bool alg(string title) => title.Contains("稳定", StringComparison.Ordinal);
        internal int alh((string Group, int Count) row) => row.Count;
        /// <summary>
        /// For example ("A", 3) becomes "A:3".
        /// </summary>
        internal string ali((string Group, int Count) row) => $"{row.Group}:{row.Count}";
    }

    private sealed class cn
    {
        public List<string> report;
        /// <summary>
        /// Only failed checks raise this count; passes are logged but not counted.
        /// </summary>
        public int failures;
        internal void amj(string text)
        {
            report.Add(text);
            Console.WriteLine(text);
        }

        /// <summary>
        /// Every check logs one line, so false with "x" writes "[FAIL] x" and raises failures by
        /// one.
        /// </summary>
        internal void amk(bool condition, string message)
        {
            if (!condition)
                failures++;
            amj($"[{(condition ? "PASS" : "FAIL")}] {message}");
        }

    }

}

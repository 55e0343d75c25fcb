/*
 * Keeps one in-memory recording session of RecordRow values and writes it to a CSV file. TryStart
 * empties the buffer and turns recording on. Append adds rows until MaxRows is reached, then stops
 * recording by itself. Stop halts recording but keeps the rows. ExportToCsv copies the rows under
 * the lock, writes them outside it to a temporary file in the target directory, and then moves
 * that file over the target. All shared state goes through the single _sync lock, and IsExporting
 * blocks TryStart and any second export while a write is running.
 */
using System.Text;

namespace LANSARIA.Core;

/// <summary>
/// 本次运行会话。约定是：开始记录 -> 停止 -> 导出；导出中禁止开始新记录。
/// 记录上限默认为 20 万行；写满后自动停止记录并提示导出。
/// </summary>
public sealed class SessionRecorder
{
    public const int DefaultMaxRows = 200_000;

    /// <summary>
    /// Shared by recording and export, and read or changed only while holding _sync.
    /// </summary>
    private readonly List<RecordRow> _rows = [];
    private readonly object _sync = new();
    /// <summary>
    /// Set by an export that succeeds when it held every row, and cleared by TryStart and by each
    /// appended row, so rows recorded during or after an export count as unexported.
    /// </summary>
    private bool _exported;

    /// <summary>
    /// 构造会话记录器。
    /// </summary>
    /// <param name="maxRows">行数上限，至少 1。</param>
    /// <exception cref="ArgumentOutOfRangeException">行数上限小于 1。</exception>
    public SessionRecorder(int maxRows = DefaultMaxRows)
    {
        // The smallest allowed value is 1, and in that case the first Append already fills the
        // session.
        if (maxRows < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRows), maxRows, "记录上限必须大于 0");
        }

        MaxRows = maxRows;
    }

    /// <summary>
    /// 记录可保存的最大行数。
    /// </summary>
    public int MaxRows { get; }

    /// <summary>
    /// 当前是否正在追加记录。
    /// </summary>
    public bool IsRecording { get; private set; }

    /// <summary>
    /// 是否已到达行数上限（到达后自动停止记录）。
    /// </summary>
    public bool IsFull { get; private set; }

    /// <summary>
    /// 是否正在导出；导出期间不得开始新记录或更改内容。
    /// </summary>
    public bool IsExporting { get; private set; }

    /// <summary>
    /// 当前最新已缓存行数；读取操作与记录、导出互斥。
    /// </summary>
    public int RowCount
    {
        get
        {
            lock (_sync)
            {
                return _rows.Count;
            }
        }
    }

    /// <summary>
    /// 是否存在自上次成功导出以来尚未导出的记录。
    /// </summary>
    public bool HasUnexportedData
    {
        get
        {
            lock (_sync)
            {
                return _rows.Count > 0 && !_exported;
            }
        }
    }

    /// <summary>
    /// 当前记录状态的可读说明。
    /// </summary>
    public string StatusText
    {
        get
        {
            lock (_sync)
            {
                return BuildStatusText();
            }
        }
    }

    /// <summary>
    /// 开始记录（会清空上一次尚未导出的会话）。
    /// </summary>
    /// <param name="message">启动后的状态说明。</param>
    /// <returns>已开始；如果正在导出则为 <see langword="false"/>。</returns>
    public bool TryStart(out string message)
    {
        lock (_sync)
        {
            if (IsExporting)
            {
                message = "正在导出 CSV，禁止开始新记录";
                return false;
            }

            // Any rows still held are dropped here without a check for unexported data, so callers
            // must check HasUnexportedData before calling this if those rows matter.
            _rows.Clear();
            _exported = false;
            IsFull = false;
            IsRecording = true;
            message = "已开始记录";
            return true;
        }
    }

    /// <summary>
    /// 停止记录（缓冲保留，可继续导出）。
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            IsRecording = false;
        }
    }

    /// <summary>
    /// 记录器未处于记录状态时调用本方法会被忽略。
    /// </summary>
    /// <param name="row">要追加的记录行。</param>
    /// <returns>追加结果。</returns>
    /// <exception cref="ArgumentNullException"><paramref name="row"/> 为空。</exception>
    public RecordAppendResult Append(RecordRow row)
    {
        // The null check runs before the recording check, so a null row throws even when recording
        // is off.
        ArgumentNullException.ThrowIfNull(row);
        lock (_sync)
        {
            if (!IsRecording)
            {
                return RecordAppendResult.NotRecording;
            }

            _rows.Add(row);
            _exported = false;
            // The row that reaches the cap is kept. For example, with MaxRows 3 the third Append
            // returns Full and turns recording off, and a fourth returns NotRecording.
            if (_rows.Count >= MaxRows)
            {
                IsFull = true;
                IsRecording = false;
                return RecordAppendResult.Full;
            }

            return RecordAppendResult.Appended;
        }
    }

    /// <summary>
    /// 将缓冲的全部记录写入 CSV（先写临时文件再改名；导出期间禁止重新开始记录）。
    /// </summary>
    /// <param name="path">目标文件路径。</param>
    /// <returns>已写入的数据行数（不含表头）。</returns>
    /// <exception cref="ArgumentException"><paramref name="path"/> 为空。</exception>
    /// <exception cref="InvalidOperationException">没有可导出记录，或正处于另一次导出。</exception>
    /// <exception cref="DirectoryNotFoundException">目标目录不存在。</exception>
    public int ExportToCsv(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("导出路径不能为空", nameof(path));
        }

        RecordRow[] snapshot;
        lock (_sync)
        {
            if (IsExporting)
            {
                throw new InvalidOperationException("正在导出 CSV，请等待完成");
            }

            if (_rows.Count == 0)
            {
                throw new InvalidOperationException("没有可导出的记录");
            }

            // The file gets this copy, so rows appended while the file is being written are not in
            // it.
            snapshot = _rows.ToArray();
            // The flag is set in the same lock block that checks it, so two concurrent exports
            // cannot both get past the check.
            IsExporting = true;
        }

        try
        {
            WriteAtomic(path, snapshot);
            lock (_sync)
            {
                // Reached only if WriteAtomic returned without throwing, so a failed write leaves
                // the data counted as unexported; so do rows appended while the file was written.
                _exported = _rows.Count == snapshot.Length;
            }
            return snapshot.Length;
        }
        finally
        {
            // This runs even when the write fails, so a later export or TryStart is not blocked
            // forever.
            lock (_sync)
            {
                IsExporting = false;
            }
        }
    }

    /// <summary>
    /// The order of the checks sets the priority of the messages: exporting, then recording, then
    /// full, then empty. Callers hold _sync.
    /// </summary>
    private string BuildStatusText()
    {
        if (IsExporting)
        {
            return "正在导出…";
        }

        if (IsRecording)
        {
            return $"记录中… 已记录 {_rows.Count} / {MaxRows} 行";
        }

        if (IsFull)
        {
            return $"记录已写满上限（{MaxRows} 行），已自动停止，请导出";
        }

        if (_rows.Count == 0)
        {
            return "未记录";
        }

        var exported = _exported ? "（已导出）" : "";
        return $"已停止，待导出 {_rows.Count} 行{exported}";
    }

    private static void WriteAtomic(string path, IReadOnlyList<RecordRow> rows)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        // GetDirectoryName returns null for a root path, so that case is also reported as a
        // missing directory.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("导出目录不存在：" + directory);
        }

        // The temporary file goes in the target's own directory, so the final Move stays on one
        // volume. The random suffix stops two exports to the same name from sharing a temporary
        // file.
        var temp = Path.Combine(
            directory,
            "." + Path.GetFileName(full) + ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Passing true makes the encoding write a UTF-8 byte order mark at the start of the
            // file.
            using (var writer = new StreamWriter(temp, false, new UTF8Encoding(true)))
            {
                writer.NewLine = "\r\n";
                WriteLine(writer, RecordRow.Header);
                foreach (var row in rows)
                {
                    WriteLine(writer, row.ToFields());
                }

                writer.Flush();
            }

            // Passing true lets the move replace an existing target file. The target is therefore
            // never left half-written by this method.
            File.Move(temp, full, true);
        }
        catch
        {
            // Any failure, including the move, removes the temporary file and then rethrows the
            // original exception.
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// Fields are joined with commas, each escaped by CsvText.Escape, and the line ends with the
    /// writer's CRLF.
    /// </summary>
    private static void WriteLine(TextWriter writer, IReadOnlyList<string> fields)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (i > 0)
            {
                writer.Write(',');
            }

            writer.Write(CsvText.Escape(fields[i]));
        }

        writer.WriteLine();
    }

    /// <summary>
    /// Only I/O and access errors are swallowed, so a failed cleanup cannot hide the exception that
    /// caused it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

using System.Collections.ObjectModel;
using System.Text;

namespace KuaishouUploader.Services;

/// <summary>
/// The run log: entries kept in memory for the log views and appended to a daily file under the
/// signed-in user's data folder. Services log from worker threads, so changes to Logs are posted to
/// the UI thread's SynchronizationContext once one is known (WPF lists refuse changes from other
/// threads); LogAdded is raised after the entry is in Logs, and its handlers marshal their own UI work.
/// </summary>
public class LogService
{
    public static LogService Instance { get; } = new();

    private readonly object _gate = new();
    private readonly object _fileGate = new();
    private SynchronizationContext? _uiContext;
    private int _uiThreadId;

    public ObservableCollection<LogEntry> Logs { get; } = new();
    public event Action<LogEntry>? LogAdded;

    public void Info(string message) => Write(LogLevel.Info, message);
    public void Success(string message) => Write(LogLevel.Success, message);
    public void Warning(string message) => Write(LogLevel.Warning, message);
    public void Error(string message) => Write(LogLevel.Error, message);

    /// <summary>
    /// For messages from services that report plain text (upload progress and the like): the level
    /// is read from the wording, so failures still show under the error filter.
    /// </summary>
    public void Log(string message)
    {
        var text = message ?? "";
        var level = text.Contains("失败") || text.Contains("错误") || text.Contains("异常") || text.Contains('❌') ? LogLevel.Error
            : text.Contains("警告") || text.Contains('⚠') ? LogLevel.Warning
            : text.Contains("成功") || text.Contains('✅') ? LogLevel.Success
            : LogLevel.Info;
        Write(level, text);
    }

    /// <summary>Empties the in-memory log; the daily files stay as a record.</summary>
    public void Clear() => OnUiThread(() =>
    {
        lock (_gate) Logs.Clear();
    });

    public string GetLogDir()
    {
        var dir = Path.Combine(UserDataService.Current.RootDir, "logs");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// One line per entry, each ending in "\n" (callers count lines by it). Without entries, the
    /// whole log is used; errorsOnly keeps errors and warnings.
    /// </summary>
    public string BuildText(IEnumerable<LogEntry>? entries, bool errorsOnly)
    {
        List<LogEntry> list;
        if (entries != null) list = entries.ToList();
        else lock (_gate) list = Logs.ToList();

        var text = new StringBuilder();
        foreach (var entry in list)
        {
            if (errorsOnly && entry.Level is not (LogLevel.Error or LogLevel.Warning)) continue;
            text.Append(entry.ToString().ReplaceLineEndings(" ")).Append('\n');
        }
        return text.ToString();
    }

    private void Write(LogLevel level, string message)
    {
        var entry = new LogEntry { Time = DateTime.Now, Level = level, Message = message ?? "" };
        AppendToFile(entry);
        OnUiThread(() =>
        {
            lock (_gate) Logs.Add(entry);
            LogAdded?.Invoke(entry);
        });
    }

    private void OnUiThread(Action action)
    {
        var current = SynchronizationContext.Current;
        if (_uiContext == null && IsUiContext(current))
        {
            _uiContext = current;
            _uiThreadId = Environment.CurrentManagedThreadId;
        }
        if (_uiContext == null || Environment.CurrentManagedThreadId == _uiThreadId) action();
        else _uiContext.Post(_ => action(), null);
    }

    /// <summary>
    /// Recognised by type name so this class needs no WPF reference (tests load it on Linux, where
    /// the test runner's own context must not be mistaken for a UI thread).
    /// </summary>
    private static bool IsUiContext(SynchronizationContext? context) =>
        context?.GetType().FullName is "System.Windows.Threading.DispatcherSynchronizationContext"
            or "System.Windows.Forms.WindowsFormsSynchronizationContext";

    private void AppendToFile(LogEntry entry)
    {
        try
        {
            var file = Path.Combine(GetLogDir(), $"{entry.Time:yyyy-MM-dd}.log");
            lock (_fileGate) File.AppendAllText(file, entry.ToString() + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging must never break the work it reports on; the entry still reaches the views.
        }
    }
}

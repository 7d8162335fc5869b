namespace BIMEstimator.Core.Logging;

/// <summary>The estimator's log.</summary>
public interface IEstimatorLog
{
    void Info(string message);
    void Warning(string message);
    void Error(string message, Exception? ex = null);
}

/// <summary>Appends dated lines to one file a day in the log folder.</summary>
public sealed class FileEstimatorLog : IEstimatorLog
{
    private readonly string _folder;
    private readonly object _gate = new();

    public FileEstimatorLog(string folder) { _folder = folder; }

    public void Info(string message) => Write("INFO", message);
    public void Warning(string message) => Write("WARN", message);
    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private void Write(string level, string message)
    {
        var now = DateTime.Now;
        lock (_gate)
        {
            Directory.CreateDirectory(_folder);
            File.AppendAllText(Path.Combine(_folder, $"estimator-{now:yyyy-MM-dd}.log"),
                $"{now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }
}

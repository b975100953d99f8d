/*
 * Provides one process-wide logger that configures NLog on first use. It writes every level from
 * Debug to Fatal both to a size-rolled file under the roaming application data folder and to the
 * console. Building the instance assigns LogManager.Configuration, which replaces any NLog
 * configuration set earlier in the process. Each level method forwards to a single NLog logger.
 * Notice maps to Info and Critical maps to Fatal. The params overloads join their items with
 * spaces first.
 */
namespace ZenviTro;
using NLog;
using NLog.Config;
using NLog.Targets;

public class AquaLogger
{
    /// <summary>
    /// Lazy&lt;T&gt; with its default thread-safety mode runs the private constructor at most once,
    /// even when several threads touch Shared at the same time.
    /// </summary>
    private static readonly Lazy<AquaLogger> _shared = new Lazy<AquaLogger>(() => new AquaLogger());
    public static AquaLogger Shared => _shared.Value;

    private readonly ILogger _logger;

    private AquaLogger()
    {
        var config = new LoggingConfiguration();

        // File target for logging
        var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "Aqua Voice", "Logs", "bridge.log");
        // The folder must exist before NLog writes; CreateDirectory does nothing if the folder is
        // already there.
        Directory.CreateDirectory(Path.GetDirectoryName(logFile));

        var fileTarget = new FileTarget("file")
        {
            FileName = logFile,
            Layout = @"${longdate} [${uppercase:${level}}] [${callsite:fileName=true:skipFrames=1}:${callsite-linenumber:skipFrames=1}]: ${message}",
            ArchiveAboveSize = 5 * 1024 * 1024, // 5MB
            MaxArchiveFiles = 3
        };

        // Console target for debug output
        var consoleTarget = new ConsoleTarget("console")
        {
            Layout = @"${longdate} [${uppercase:${level}}] [${callsite:fileName=true:skipFrames=1}:${callsite-linenumber:skipFrames=1}]: ${message}"
        };

        config.AddTarget(fileTarget);
        config.AddTarget(consoleTarget);

        // Add rules - log all levels to both targets
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, consoleTarget);

        // This assignment is global, so it affects every NLog logger in the process, not just this
        // one.
        LogManager.Configuration = config;
        _logger = LogManager.GetCurrentClassLogger();
    }

    public void Debug(string message)
    {
        _logger.Debug(message);
    }

    public void Info(string message)
    {
        _logger.Info(message);
    }

    public void Notice(string message)
    {
        _logger.Info(message); // NLog doesn't have Notice, use Info
    }

    public void Warning(string message)
    {
        _logger.Warn(message);
    }

    public void Error(string message)
    {
        _logger.Error(message);
    }

    public void Critical(string message)
    {
        _logger.Fatal(message); // Use Fatal for critical
    }

    // Logging with variadic parameters
    public void Debug(params object[] items)
    {
        _logger.Debug(string.Join(" ", items));
    }

    public void Info(params object[] items)
    {
        _logger.Info(string.Join(" ", items));
    }

    public void Notice(params object[] items)
    {
        _logger.Info(string.Join(" ", items)); // NLog doesn't have Notice, use Info
    }

    public void Warning(params object[] items)
    {
        _logger.Warn(string.Join(" ", items));
    }

    public void Error(params object[] items)
    {
        _logger.Error(string.Join(" ", items));
    }

    public void Critical(params object[] items)
    {
        _logger.Fatal(string.Join(" ", items)); // Use Fatal for critical
    }
}

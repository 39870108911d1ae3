using Serilog;
using Serilog.Events;

namespace KsefAPI.Logging;

/// <summary>
/// Replaces the console-only start-up logger with the console plus a daily log file under
/// BaseDirPath/Logs; the file also keeps Debug entries.
/// </summary>
public static class LoggerConfigurator
{
    private const string OutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

    public static void Configure(string baseDirPath)
    {
        Log.CloseAndFlush();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information, outputTemplate: OutputTemplate)
            .WriteTo.File(
                Path.Combine(baseDirPath, "Logs", "ksef-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}

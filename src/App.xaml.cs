/*
 * At startup, unhandled exceptions from both the AppDomain and the WPF dispatcher are routed to
 * LogCrash. LogCrash appends a timestamped entry with the exception type, message and stack trace
 * to crash.log under the common application data folder. The dispatcher handler leaves Handled
 * unset, so the exception still follows its default course after being logged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace BrivaVio
{
    public partial class App : System.Windows.Application
    {
        // Любое необработанное исключение записываем в лог.
        protected override void OnStartup(StartupEventArgs e)
        {
            // ExceptionObject need not be an Exception, so "as" can yield null; the
            // null-conditional accesses in LogCrash then write empty type and message fields.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                LogCrash("AppDomain", args.ExceptionObject as Exception);
            DispatcherUnhandledException += (_, args) =>
            {
                LogCrash("Dispatcher", args.Exception);
            };
            base.OnStartup(e);
        }

        private static readonly string CrashLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrivaVio", "crash.log");

        private static void LogCrash(string source, Exception ex)
        {
            try
            {
                // The folder is created first because AppendAllText does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLog)!);
                File.AppendAllText(CrashLog,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {ex?.GetType().FullName}: {ex?.Message}{Environment.NewLine}{ex?.StackTrace}{Environment.NewLine}----{Environment.NewLine}");
            }
            catch { }
        }
    }
}

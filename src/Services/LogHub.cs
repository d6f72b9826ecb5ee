using System.Collections.ObjectModel;

namespace BrivaVio.Services;

/// <summary>
/// Общий журнал приложения, к которому привязан список лога в главном окне.
/// </summary>
public static class LogHub
{
    /// <summary>
    /// The context is captured on first use, in MainWindow's constructor on the UI thread. Lines
    /// written from other threads are posted to it, because a bound collection must change on the
    /// UI thread. With no context, as in tests, lines are added directly.
    /// </summary>
    private static readonly SynchronizationContext? UiContext;
    private static readonly int UiThreadId;

    public static ObservableCollection<string> Lines { get; } = new();

    static LogHub()
    {
        UiContext = SynchronizationContext.Current;
        UiThreadId = Environment.CurrentManagedThreadId;
    }

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        if (UiContext == null || Environment.CurrentManagedThreadId == UiThreadId)
            Lines.Add(line);
        else
            UiContext.Post(_ => Lines.Add(line), null);
    }
}

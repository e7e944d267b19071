// Runs every test body on one long-lived thread, the thread whose dispatcher the library's
// CommonDispatcher takes, and pumps that dispatcher with a DispatcherFrame while a test waits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Ui
{
    static readonly BlockingCollection<Action> s_queue = new BlockingCollection<Action>();

    static Ui()
    {
        var thread = new Thread(() => { foreach (Action body in s_queue.GetConsumingEnumerable()) body(); });
        thread.IsBackground = true;
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception error = null;
        var done = new ManualResetEventSlim();
        s_queue.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Pumps until the condition holds or the time is up; returns the condition.</summary>
    public static bool Pump(Func<bool> condition, int milliseconds = 10000)
    {
        var frame = new DispatcherFrame();
        var watch = Stopwatch.StartNew();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background,
            (s, e) => { if (condition() || watch.ElapsedMilliseconds > milliseconds) frame.Continue = false; },
            Dispatcher.CurrentDispatcher);
        timer.Start();
        Dispatcher.PushFrame(frame);
        timer.Stop();
        return condition();
    }

    /// <summary>Pumps for the given time.</summary>
    public static void Wait(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        Pump(() => watch.ElapsedMilliseconds >= milliseconds, milliseconds + 1000);
    }
}

// Runs every test body on one long-lived thread, the thread whose dispatcher the library's
// CommonDispatcher takes, and pumps that dispatcher (through Host.Pump) while a test waits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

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
        if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("the test body did not end");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Pumps until the condition holds or the time is up; returns the condition.</summary>
    public static bool Pump(Func<bool> condition, int milliseconds = 10000)
    {
        return Host.Pump(condition, milliseconds);
    }

    /// <summary>
    /// The profile beside the running program (the test host): a short keep-alive interval, and
    /// the IP-setup target pointed at the unit stand-in's address on this machine.
    /// </summary>
    public static void UseTestProfile()
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(MELDARIA.WPFHelper.ProfileHelper.GetAppPath()),
            System.IO.Path.GetFileNameWithoutExtension(MELDARIA.WPFHelper.ProfileHelper.GetAppPath()) + ".ini");
        if (System.IO.File.Exists(path)) return;
        System.IO.File.WriteAllText(path, "[IntervalSettings]\nPCConnection=200\n[IPConfig]\nTargetAddress=" + UnitAddress + "\n");
        AppDomain.CurrentDomain.ProcessExit += (s, e) => System.IO.File.Delete(path);
    }

    /// <summary>The unit stand-in's address on the test NIC (scripts/setup.sh makes it).</summary>
    public const string UnitAddress = "10.77.0.2";

    /// <summary>A TCP port that is free now.</summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Pumps for the given time.</summary>
    public static void Wait(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        Pump(() => watch.ElapsedMilliseconds >= milliseconds, milliseconds + 1000);
    }
}

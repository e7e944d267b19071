// The native host's side of the bridge, as the example (and the tests) play it: objects live in
// the host runtime's memory (stubs/NativeHost, below 2 GiB, so that the bridge's 4-byte cells hold
// their addresses), and the host's interface objects carry its functions as function pointers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

internal static unsafe class Host
{
    /// <summary>Delegates handed to native code stay alive as long as the program.</summary>
    private static readonly List<Delegate> s_functions = new List<Delegate>();

    public static IntPtr Function(Delegate function)
    {
        s_functions.Add(function);
        return Marshal.GetFunctionPointerForDelegate(function);
    }

    /// <summary>A zeroed object in the host runtime's memory.</summary>
    public static T* New<T>() where T : unmanaged
    {
        T* p = (T*)Module1.@new((uint)sizeof(T));
        *p = default(T);
        return p;
    }

    public static CBrowseElementList* NewList(bool ownsElements)
    {
        CBrowseElementList* list = New<CBrowseElementList>();
        Module1.PtrListConstruct((CPtrList*)list, 10);
        list->ownsElements = (byte)(ownsElements ? 1 : 0);
        return list;
    }

    public static void FreeList(CBrowseElementList* list)
    {
        Module1.BrowseElementListRemoveAll(list);
        Module1.TypedPtrListDestruct((CBrowseElementPtrList*)list);
        Module1.delete(list);
    }

    /// <summary>The elements of a list, walked with GetNext from the head.</summary>
    public static List<IntPtr> Elements(CBrowseElementList* list)
    {
        var elements = new List<IntPtr>();
        int position = list->list.list.pNodeHead;
        while (position != 0)
        {
            void** slot = Module1.PtrListGetNext((CPtrList*)list, (__POSITION**)&position);
            elements.Add((IntPtr)(*(int*)slot));
        }
        return elements;
    }

    /// <summary>An address as the bridge passes it: the first octet in the high byte.</summary>
    public static string IP(uint address)
    {
        return string.Format("{0}.{1}.{2}.{3}", address >> 24, (address >> 16) & 255, (address >> 8) & 255, address & 255);
    }

    public static uint IP(string address)
    {
        byte[] b = System.Net.IPAddress.Parse(address).GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    /// <summary>Runs the dispatcher, as the host's message loop does, until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> condition, int milliseconds = 15000)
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
}

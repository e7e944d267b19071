// The example: the native host's part and no more. Against the unit stand-in running as several
// units, it browses the network settings through CTCPIPSetting, then opens a CDataEditManager and
// a CDataStatusManager on the first available unit. Start it with example/run.sh.
using System;
using System.Linq;
using System.Net;
using MELDARIA.IPConfigHelper;

internal static unsafe class Program
{
    static int Main(string[] args)
    {
        string nic = "10.77.0.1";
        int editPort = 50010, statusPort = 50011;
        // Options are read in name-value pairs. An unknown name skips its value, a trailing name
        // with no value is ignored, and int.Parse throws on a port that is not a number.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--nic") nic = args[i + 1];
            else if (args[i] == "--edit-port") editPort = int.Parse(args[i + 1]);
            else if (args[i] == "--status-port") statusPort = int.Parse(args[i + 1]);
        }
        // Array.IndexOf compares with IPAddress.Equals, so the index is the position of the
        // matching local address. An address that is not local gives -1, which is passed on
        // unchanged as the NIC index.
        int nicIndex = Array.IndexOf(IPConfig.EnumLocalAddress(), IPAddress.Parse(nic));
        // BrowseSettings returns 0 when the available list is empty, so 0 means no unit here.
        uint unit = BrowseSettings(nicIndex);
        if (unit == 0)
        {
            Console.WriteLine("no available unit");
            return 1;
        }
        // The exit code is 0 only when both the upload and the download in UseUnit reported result
        // 0.
        return UseUnit(unit, editPort, statusPort) ? 0 : 1;
    }

    static void PrintList(string name, CBrowseElementList* list)
    {
        Console.WriteLine("{0}:", name);
        foreach (IntPtr p in Host.Elements(list))
        {
            // Each list element is a pointer to a CBrowseElement, read through the Module1 getters
            // below.
            var e = (CBrowseElement*)p;
            // Addresses print as dotted quads with the first octet from the high byte. The MAC
            // prints as 12 hex digits and the CPU version as 8.
            Console.WriteLine("  IP {0,-12} NIC {1}/{2} gateway {3} MAC {4:X12} unit ID {5} CPU version {6:X8}",
                Host.IP(Module1.BrowseElementGetIPAddress(e)), Host.IP(Module1.BrowseElementGetNICAddress(e)),
                Host.IP(Module1.BrowseElementGetNICSubnetMask(e)), Host.IP(Module1.BrowseElementGetDefaultGateway(e)),
                Module1.BrowseElementGetMACAddress(e), Module1.BrowseElementGetDeviceID(e), Module1.BrowseElementGetCPUFirmVersion(e));
        }
    }

    /// <summary>Searches, prints the lists, moves the other-area unit into this area and starts a test; returns the first available unit's address.</summary>
    static uint BrowseSettings(int nicIndex)
    {
        // The observer lambdas append to this list, so its last entry is always the most recent
        // search or remove result.
        var results = new System.Collections.Generic.List<string>();
        IObserverTCPIPSetting* observer = Host.New<IObserverTCPIPSetting>();
        // Host.Function keeps each delegate referenced for the life of the program, so the pointer
        // stored in the observer stays callable.
        observer->OnResultSearch = Host.Function(new NativeModule.Notify2((self, r, e) => results.Add("search result " + r + " " + e)));
        observer->OnResultRemove = Host.Function(new NativeModule.Notify2((self, r, e) => results.Add("remove result " + r + " " + e)));
        // The setting's memory comes zeroed from Host.New and is handed to the constructor;
        // Destruct and delete undo both at the end.
        CTCPIPSetting* setting = Module1.TCPIPSettingConstruct(Host.New<CTCPIPSetting>());
        CBrowseElementList* all = Host.NewList(true), available = Host.NewList(true), otherArea = Host.NewList(true), conflict = Host.NewList(true);

        Console.WriteLine("searching through NIC {0}", nicIndex);
        Module1.TCPIPSettingBeginSearch(setting, nicIndex, false, observer);
        // results.Last() is read without pumping, so this relies on the search result being
        // reported before BeginSearch returns. An empty list would make Last throw
        // InvalidOperationException.
        Console.WriteLine(results.Last());
        Module1.TCPIPSettingGetAllElements(setting, all);
        Module1.TCPIPSettingGetAvailableElements(setting, available);
        Module1.TCPIPSettingGetOtherAreaElements(setting, otherArea);
        Module1.TCPIPSettingGetIPConflictElements(setting, conflict);
        PrintList("all", all);
        PrintList("available", available);
        PrintList("other area", otherArea);
        PrintList("IP conflict", conflict);

        // Stays 0 when the available list is empty, which Main reads as no unit.
        uint first = 0;
        // Host.Elements walks the list again on each call, and the element taken is the head of
        // the list.
        if (Host.Elements(available).Count > 0)
        {
            var element = (CBrowseElement*)Host.Elements(available)[0];
            first = Module1.BrowseElementGetIPAddress(element);
            // The test runs on the same unit whose address is returned, identified by its MAC.
            Module1.TCPIPSettingStartTest(setting, Module1.BrowseElementGetMACAddress(element));
            Console.WriteLine("test started on {0:X12}", Module1.BrowseElementGetMACAddress(element));
        }
        if (Host.Elements(otherArea).Count > 0)
        {
            var element = (CBrowseElement*)Host.Elements(otherArea)[0];
            Console.WriteLine("moving {0} to 10.77.0.5", Host.IP(Module1.BrowseElementGetIPAddress(element)));
            Module1.TCPIPSettingModify(setting, element, Host.IP("10.77.0.5"), Host.IP("255.255.255.0"), 0);
            // The count is taken before Commit, so Pump waits for a result added by the commit
            // rather than one already listed. If none arrives within 15 seconds, the next line
            // prints the earlier entry.
            int count = results.Count;
            Module1.TCPIPSettingCommit(setting, observer);
            Host.Pump(() => results.Count > count);
            Console.WriteLine("commit: " + results.Last());
        }

        // The four lists are freed before the setting is destroyed. Destruct runs before delete
        // releases the setting's memory, and the observer is deleted last.
        Host.FreeList(all);
        Host.FreeList(available);
        Host.FreeList(otherArea);
        Host.FreeList(conflict);
        Module1.TCPIPSettingDestruct(setting);
        Module1.delete(setting);
        Module1.delete(observer);
        return first;
    }

    /// <summary>Opens the edit and status sessions on the unit and runs the data jobs through them.</summary>
    static bool UseUnit(uint address, int editPort, int statusPort)
    {
        // int.MinValue marks a status not reported yet; any reported value, 0 included, replaces
        // it.
        int opened = int.MinValue, statusOpened = int.MinValue, events = 0;
        IObserverEditData* editObserver = Host.New<IObserverEditData>();
        editObserver->OnOpened = Host.Function(new NativeModule.NotifyOpened((self, status, cpu, dsp, id) =>
        {
            opened = status;
            Console.WriteLine("edit session opened: {0}, CPU {1:X8}, DSP {2:X8}, unit ID {3}", status, cpu, dsp, id);
        }));
        // Fields left unset, such as OnUnitIDChanged, stay zero from Host.New, so NativeModule
        // skips those notifications.
        editObserver->OnClosed = Host.Function(new NativeModule.Notify0(self => Console.WriteLine("edit session closed")));
        IObserverStatusData* statusObserver = Host.New<IObserverStatusData>();
        statusObserver->OnOpened = Host.Function(new NativeModule.Notify1((self, status) => { statusOpened = status; Console.WriteLine("status session opened: {0}", status); }));
        statusObserver->OnLoadPreset = Host.Function(new NativeModule.Notify1((self, preset) => { events++; Console.WriteLine("status: preset {0} loaded", preset); }));

        CDataEditManager* edit = Module1.DataEditManagerConstruct(Host.New<CDataEditManager>());
        CDataStatusManager* status = Module1.DataStatusManagerConstruct(Host.New<CDataStatusManager>());
        // The status observer is set before Connect, so the OnOpened notification can find it at
        // offset 12.
        Module1.DataStatusManagerSetObserver(status, statusObserver);
        Module1.DataEditManagerConnect(edit, address, editPort, editObserver);
        Module1.DataStatusManagerConnect(status, address, statusPort);
        // Gives up when either session has not reported within the Pump timeout, or when the edit
        // session reports a nonzero status. The status session's value is printed but not checked.
        if (!Host.Pump(() => opened != int.MinValue && statusOpened != int.MinValue) || opened != 0)
        {
            Console.WriteLine("the unit did not open");
            return false;
        }

        // Each of the seven handlers set up here adds one to events, a counter it shares with the
        // status observer's OnLoadPreset.
        IDataControlListener* listener = Host.New<IDataControlListener>();
        listener->ResultEditStatus = Host.Function(new NativeModule.Notify1((self, v) => { events++; Console.WriteLine("edit status {0}", v); }));
        listener->ResultPresetNo = Host.Function(new NativeModule.Notify1((self, v) => { events++; Console.WriteLine("preset {0}", v); }));
        IDataControlListener2* listener2 = Host.New<IDataControlListener2>();
        listener2->ResultMuteAll = Host.Function(new NativeModule.NotifyBool((self, v) => { events++; Console.WriteLine("mute all {0}", v); }));
        listener2->ResultFrontMute = Host.Function(new NativeModule.NotifyFlags((self, flags, n) => { events++; Console.WriteLine("front mute {0}", Flags(flags, n)); }));
        listener2->ResultCCStatus = Host.Function(new NativeModule.NotifyFlags((self, flags, n) => { events++; Console.WriteLine("CC status {0}", Flags(flags, n)); }));
        listener2->ResultFANStatus = Host.Function(new NativeModule.NotifyBool((self, v) => { events++; Console.WriteLine("fan {0}", v); }));
        listener2->ResultFrontLock = Host.Function(new NativeModule.NotifyBool((self, v) => { events++; Console.WriteLine("front lock {0}", v); }));
        Module1.DataEditManagerQueryRemoteInfo(edit, listener);
        Module1.DataEditManagerQueryRemoteInfo2(edit, listener2);
        // 7 equals the number of handlers on listener and listener2. Pump's result is ignored, so
        // the example carries on after a timeout.
        Host.Pump(() => events == 7);

        Console.WriteLine("changing the preset to 5 and muting front output 3");
        FRONT_MUTE* mute = Host.New<FRONT_MUTE>();
        // Index 2 is the third of the six output bytes, which is output 3 when counting from 1.
        mute->output[2] = 1;
        Module1.DataEditManagerUpdatePresetNo(edit, 5);
        Module1.DataEditManagerUpdateFrontMute(edit, mute);
        Module1.DataEditManagerQueryPresetNo(edit, listener);
        Module1.DataEditManagerQueryRemoteInfo2(edit, listener2);
        // The count is compared with ==, so the wait ends only when events is exactly 14, 7 more
        // than before. That is one more than the six handlers queried here, and OnLoadPreset also
        // counts toward it.
        Host.Pump(() => events == 14);

        // 64 bytes holding 0 to 63, sent on upload and compared byte for byte after download.
        byte[] stored = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        int sent = int.MinValue, received = int.MinValue;
        IDataSyncSource* sync = Host.New<IDataSyncSource>();
        // The callback writes all 64 bytes without looking at max and returns 64. NativeModule's 1
        // MiB buffer holds them and is trimmed to 64 bytes.
        sync->RequireStoredData = Host.Function(new NativeModule.FillStoredData((self, area, index, data, max) =>
        {
            for (int i = 0; i < stored.Length; i++) data[i] = stored[i];
            return stored.Length;
        }));
        // Every area and index gets the same time stamp.
        sync->RequireTimeStamp = Host.Function(new NativeModule.RequireULong((self, area, index) => 0x01D9000000000000ul));
        // sent and received take the result codes; UseUnit succeeds only when both are 0.
        sync->NotifySendStoredData = Host.Function(new NativeModule.Notify2((self, area, result) => { sent = result; Console.WriteLine("uploaded area {0}: {1}", area, result); }));
        sync->ReadyForStoredData = Host.Function(new NativeModule.NotifyStoredData((self, area, data, length, result) =>
        {
            received = result;
            Console.WriteLine("downloaded area {0}: {1}, {2} bytes, {3}", area, result, length,
                length == stored.Length && Enumerable.Range(0, length).All(i => data[i] == stored[i]) ? "the same" : "different");
        }));
        Module1.DataEditManagerUploadStoredData(edit, sync, 1, true);
        // The download starts only after the upload of area 1 has reported its result.
        Host.Pump(() => sent != int.MinValue);
        Module1.DataEditManagerDownloadStoredData(edit, sync, 1, true);
        Host.Pump(() => received != int.MinValue);

        Module1.DataEditManagerDisconnect(edit);
        Module1.DataStatusManagerDisconnect(status);
        // Waits until both managers report disconnected, bounded by the timeout; the next line
        // prints the state either way.
        Host.Pump(() => !Module1.DataEditManagerIsConnected(edit) && !Module1.DataStatusManagerIsConnected(status));
        Console.WriteLine("disconnected: edit {0}, status {1}", !Module1.DataEditManagerIsConnected(edit), !Module1.DataStatusManagerIsConnected(status));

        // Each manager is destructed before delete frees its memory. The loop then frees all eight
        // host objects, the two managers included.
        Module1.DataEditManagerDestruct(edit);
        Module1.DataStatusManagerDestruct(status);
        foreach (void* p in new void*[] { edit, status, editObserver, statusObserver, listener, listener2, mute, sync }) Module1.delete(p);
        return sent == 0 && received == 0;
    }

    static string Flags(byte* flags, int count)
    {
        // One character per byte, nonzero as 1; six bytes with only index 2 set print "001000".
        return string.Concat(Enumerable.Range(0, count).Select(i => flags[i] != 0 ? "1" : "0"));
    }
}

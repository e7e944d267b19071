// The bridge as the native host calls it (the host's part as the example plays it, with its
// objects in the host runtime stand-in's memory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MELDARIA.IPConfigHelper;
using MELDARIA.NetworkConfig;
using RuntimeSupport;
using UnitStandIn;
using Xunit;

public unsafe class BridgeTests
{
    static string Hosts(CBrowseElementList* list)
    {
        return string.Join(",", Host.Elements(list).Select(e => Host.IP(Module1.BrowseElementGetIPAddress((CBrowseElement*)e))).OrderBy(a => a));
    }

    [Fact]
    public void SettingBrowserThroughTheBridge()
    {
        Ui.Run(() =>
        {
            Ui.UseTestProfile();
            using (var unit = new Unit(IPAddress.Parse(Ui.UnitAddress)))
            {
                unit.StartIpSetup();
                unit.AddUnit(IPAddress.Parse("10.1.0.5"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("10.1.0.1"));
                unit.AddUnit(IPAddress.Parse("10.77.0.9"), IPAddress.Parse("255.255.255.0"), IPAddress.Any);
                unit.AddUnit(IPAddress.Parse("10.77.0.9"), IPAddress.Parse("255.255.255.0"), IPAddress.Any);
                var results = new List<string>();
                // The observer lives in host memory, and its slots hold host function pointers
                // made from the delegates. The bridge reports each result and error code back
                // through them, and they land in the results list as text.
                IObserverTCPIPSetting* observer = Host.New<IObserverTCPIPSetting>();
                observer->OnResultSearch = Host.Function(new NativeModule.Notify2((self, r, e) => results.Add("search " + r + " " + e)));
                observer->OnResultRemove = Host.Function(new NativeModule.Notify2((self, r, e) => results.Add("remove " + r + " " + e)));
                // Construct sets up the setting in place in host-allocated memory and returns the
                // pointer that every later call takes.
                CTCPIPSetting* setting = Module1.TCPIPSettingConstruct(Host.New<CTCPIPSetting>());
                // Passing true makes these lists own their elements, as the list test further down
                // shows. Each Get call below fills one of them from the setting.
                CBrowseElementList* all = Host.NewList(true), available = Host.NewList(true), other = Host.NewList(true), conflict = Host.NewList(true);
                // BeginSearch takes the NIC's position in EnumLocalAddress, not the address
                // itself; if the NIC is missing, the index is -1.
                int index = Array.IndexOf(IPConfig.EnumLocalAddress(), IPAddress.Parse("10.77.0.1"));

                // With true the call returns before the search ends, so the test pumps until the
                // observer's search callback fires. With false, as further down, the lists can be
                // read right after the call.
                Module1.TCPIPSettingBeginSearch(setting, index, true, observer);
                Assert.True(Ui.Pump(() => results.Count == 1, 15000));
                Assert.Equal("search 0 0", results[0]);
                Module1.TCPIPSettingGetAllElements(setting, all);
                Module1.TCPIPSettingGetAvailableElements(setting, available);
                Module1.TCPIPSettingGetOtherAreaElements(setting, other);
                Module1.TCPIPSettingGetIPConflictElements(setting, conflict);
                Assert.Equal("10.1.0.5,10.77.0.2,10.77.0.9,10.77.0.9", Hosts(all));
                Assert.Equal("10.77.0.2", Hosts(available));
                Assert.Equal("10.1.0.5", Hosts(other));
                Assert.Equal("10.77.0.9,10.77.0.9", Hosts(conflict));

                var main = (CBrowseElement*)Host.Elements(available)[0];
                // The available element is the unit itself, so its MAC reaches Units[0]. The
                // recorded control 1 is the value a CC_TEST_START control leaves in the IP setup
                // tests.
                Module1.TCPIPSettingStartTest(setting, Module1.BrowseElementGetMACAddress(main));
                Assert.True(Ui.Pump(() => unit.Units[0].Controls.Count == 1));
                Assert.Equal(1, unit.Units[0].Controls[0]);

                // Removing one of the two conflicting entries reports through the observer's
                // remove slot. Refilling the conflict list then shows the other copy still there.
                Module1.TCPIPSettingRemove(setting, (CBrowseElement*)Host.Elements(conflict)[0], observer);
                Assert.True(Ui.Pump(() => results.Count == 2));
                Assert.Equal("remove 0 0", results[1]);
                Module1.TCPIPSettingGetIPConflictElements(setting, conflict);
                Assert.Equal("10.77.0.9", Hosts(conflict));

                var moved = (CBrowseElement*)Host.Elements(other)[0];
                // This moves the other-area element into the NIC's subnet with gateway 0.
                // Committing writes it to the unit and reruns the search, whose result comes back
                // as the third entry. A blocking search afterwards then lists it as available
                // beside 10.77.0.2.
                Module1.TCPIPSettingModify(setting, moved, Host.IP("10.77.0.5"), Host.IP("255.255.255.0"), 0);
                Module1.TCPIPSettingCommit(setting, observer);
                Assert.True(Ui.Pump(() => results.Count == 3));
                Assert.Equal("search 0 0", results[2]);
                Module1.TCPIPSettingBeginSearch(setting, index, false, observer);
                Module1.TCPIPSettingGetAvailableElements(setting, available);
                Assert.Equal("10.77.0.2,10.77.0.5", Hosts(available));

                // The four lists are freed before the setting is destructed.
                foreach (var list in new[] { (IntPtr)all, (IntPtr)available, (IntPtr)other, (IntPtr)conflict }) Host.FreeList((CBrowseElementList*)list);
                Module1.TCPIPSettingDestruct(setting);
                // After Destruct, the setting's handle field in the host struct reads 0.
                Assert.Equal(0, setting->setting);
            }
        });
    }

    static TCPIPSettingInfo Info()
    {
        return new TCPIPSettingInfo(new TOAIPCFG(IPAddress.Parse("10.0.0.5")) { SubnetMask = IPAddress.Parse("255.255.255.0") });
    }

    [Fact]
    public void ElementGettersAndSettersMeetTheInfo()
    {
        TCPIPSettingInfo info = Info();
        // The element's adaptee resolves to the very info passed in, not a copy. Setters on the
        // element therefore show up on the info, and the asserts below can check either side.
        CBrowseElement* e = Module1.NewBrowseElement(info);
        Assert.Same(info, Module1.GetSettingInfo(Module1.BrowseElementGetAdaptee(e)));

        Module1.BrowseElementSetIPSetting(e, Host.IP("192.168.1.10"), Host.IP("255.255.0.0"), Host.IP("192.168.0.1"));
        Assert.Equal("192.168.1.10", info.HostAddressString);
        Assert.Equal("255.255.0.0", info.SubnetMaskString);
        Assert.Equal("192.168.1.10", Host.IP(Module1.BrowseElementGetIPAddress(e)));
        Assert.Equal("192.168.0.1", Host.IP(Module1.BrowseElementGetDefaultGateway(e)));

        // The CPU version round-trips as the raw uint. The DSP version is checked through the
        // info's string, which reads 0x02000100 as 2.0.1.
        Module1.BrowseElementSetCPUFirmVersion(e, 0x01020300);
        Module1.BrowseElementSetDSPFirmVersion(e, 0x02000100);
        Assert.Equal(0x01020300u, Module1.BrowseElementGetCPUFirmVersion(e));
        Assert.Equal("2.0.1", info.DSPFirmVersionNoString);
        Module1.BrowseElementSetDeviceID(e, 3);
        Assert.Equal(3u, Module1.BrowseElementGetDeviceID(e));
        // MAC addresses are 48-bit values held in a ulong. IsMACAddress matches only the exact
        // value, and setting all 48 bits to one makes HasMACAddress report no address.
        Module1.BrowseElementSetMACAddress(e, 0x001122334455);
        Assert.True(Module1.BrowseElementIsMACAddress(e, 0x001122334455));
        Assert.False(Module1.BrowseElementIsMACAddress(e, 0x001122334456));
        Assert.True(Module1.BrowseElementHasMACAddress(e));
        Module1.BrowseElementSetMACAddress(e, 0xFFFFFFFFFFFF);
        Assert.False(Module1.BrowseElementHasMACAddress(e));
        Module1.BrowseElementSetWideArea(e, true);
        Assert.True(info.IsWideArea && Module1.BrowseElementIsWideArea(e));
        Module1.BrowseElementSetError(e, -7);
        Assert.Equal(-7, Module1.BrowseElementGetError(e));

        // Destruct releases the adaptee and zeroes its handle, so a second call finds nothing to
        // do. The struct's memory stays readable afterwards, and delete is what frees the element
        // struct itself.
        Module1.BrowseElementDestruct(e);
        Assert.Equal(0, e->adaptee);
        Module1.BrowseElementDestruct(e);                  // a second destruct does nothing
        Module1.delete(e);
    }

    /// <summary>An element whose info only the element's root holds; the weak reference sees it go.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static CBrowseElement* Element(List<WeakReference> infos)
    {
        TCPIPSettingInfo info = Info();
        // The weak reference does not keep the info alive. Once this method returns, only the
        // handle inside the element roots it, and NoInlining keeps the local from lingering in the
        // caller's frame.
        infos.Add(new WeakReference(info));
        return Module1.NewBrowseElement(info);
    }

    static bool Collected(WeakReference info)
    {
        // The second collection picks up objects that became unreachable only after the finalizers
        // ran. The method returns true when the info has been reclaimed.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        return !info.IsAlive;
    }

    [Fact]
    public void RemoveAllAndMoveFromKeepOrFreeElementsAsTheListOwnsThem()
    {
        var infos = new List<WeakReference>();
        // false makes a list that only borrows its elements; true makes one that owns them and
        // destroys them when it lets go.
        CBrowseElementList* borrowed = Host.NewList(false), owning = Host.NewList(true), target = Host.NewList(true);
        CBrowseElement* a = Element(infos), b = Element(infos), c = Element(infos);
        Module1.BrowseElementListAddTail((CBrowseElementPtrList*)borrowed, a);
        Module1.BrowseElementListAddTail((CBrowseElementPtrList*)borrowed, b);
        // Clearing a borrowing list only unlinks the elements: a still answers its getters, and
        // its info stays reachable.
        Module1.BrowseElementListRemoveAll(borrowed);
        Assert.Equal(0, borrowed->list.list.nCount);
        Assert.Equal("10.0.0.5", Host.IP(Module1.BrowseElementGetIPAddress(a)));   // not destroyed
        Assert.False(Collected(infos[0]));

        Module1.BrowseElementListAddTail((CBrowseElementPtrList*)owning, a);
        Module1.BrowseElementListAddTail((CBrowseElementPtrList*)owning, b);
        Module1.BrowseElementListAddTail((CBrowseElementPtrList*)target, c);
        // The source ends empty and a, b keep their order in the target, while c's info becomes
        // collectable.
        Module1.BrowseElementListMoveFrom(target, owning);  // the target's own element is destroyed
        Assert.Equal(0, owning->list.list.nCount);
        Assert.Equal(new[] { (IntPtr)a, (IntPtr)b }, Host.Elements(target));
        Assert.True(Collected(infos[2]));

        Module1.BrowseElementListRemoveAll(target);          // owning: the elements are destroyed
        Assert.Equal(0, target->list.list.nCount);
        // Only now, with the owning list cleared, do the infos of a and b become collectable.
        Assert.True(Collected(infos[0]) && Collected(infos[1]));
        Host.FreeList(borrowed);
        Host.FreeList(owning);
        Host.FreeList(target);
    }

    static void RegisterTwoHandlers()
    {
        // The callback is a static method with no captured state, so the log path travels as
        // domain data set before the call.
        string log = (string)AppDomain.CurrentDomain.GetData("log");
        // Handlers are added in the order first, then second; the unload is expected to run them
        // in reverse.
        ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => File.AppendAllText(log, "first\n"));
        ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => File.AppendAllText(log, "second\n"));
    }

    [Fact]
    public void UninitializerRunsHandlersInReverseOrderWhenTheDomainUnloads()
    {
        string log = Path.GetTempFileName();
        // The new domain reuses this domain's setup information, so it resolves the same
        // assemblies.
        AppDomain domain = AppDomain.CreateDomain("unload", null, AppDomain.CurrentDomain.SetupInformation);
        domain.SetData("log", log);
        domain.DoCallBack(RegisterTwoHandlers);
        // Registering writes nothing; the handlers run only when the domain goes away.
        Assert.Equal("", File.ReadAllText(log));
        AppDomain.Unload(domain);
        Assert.Equal(new[] { "second", "first" }, File.ReadAllLines(log));
        File.Delete(log);
    }
}

// IP setup over UDP against the unit stand-in, through the test NIC meld0 (10.77.0.1) to the
// unit's address 10.77.0.2, both on this machine (scripts/setup.sh).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using MELDARIA.IPConfigHelper;
using MELDARIA.NetworkConfig;
using MELDARIA.SP3Network;
using MELDARIA.WPFHelper;
using UnitStandIn;
using Xunit;

public class IpSetupTests
{
    /// <summary>
    /// Every request in these tests goes out from this NIC address, and each reply reports it as
    /// the local address.
    /// </summary>
    static readonly IPAddress s_nic = IPAddress.Parse("10.77.0.1");

    /// <summary>
    /// Starts the unit's IP setup responder on Ui.UnitAddress and disposes the unit after the body
    /// returns.
    /// </summary>
    static void WithUnit(Action<Unit> body)
    {
        Ui.Run(() =>
        {
            Ui.UseTestProfile();
            using (var unit = new Unit(IPAddress.Parse(Ui.UnitAddress)))
            {
                unit.StartIpSetup();
                body(unit);
            }
        });
    }

    static List<TOAIPCFG> Search(IPAddress nic)
    {
        var found = new List<TOAIPCFG>();
        bool ended = false;
        // The callback gets one config per reply and then null once the search is over; found
        // holds only the configs.
        IPConfig.Search(nic, cfg => { if (cfg == null) ended = true; else found.Add(cfg); });
        // The 15 s limit leaves room for the search's own wait for replies.
        Assert.True(Ui.Pump(() => ended, 15000));
        return found;
    }

    [Fact]
    public void SearchFindsEveryUnitThenNull()
    {
        WithUnit(unit =>
        {
            unit.AddUnit(IPAddress.Parse("10.77.0.20"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("10.77.0.254"));
            List<TOAIPCFG> found = Search(s_nic);
            Assert.Equal(new[] { "10.77.0.2", "10.77.0.20" }, found.Select(c => c.HostAddress.ToString()).OrderBy(a => a));
            // Replies can arrive in either order, so the added unit is picked out by its MAC
            // differing from the first unit's.
            TOAIPCFG second = found.Single(c => c.MACAddress != unit.Units[0].Mac);
            Assert.Equal(0x001122330002ul, second.MACAddress);
            Assert.Equal("10.77.0.254", second.DefaultGW.ToString());
            Assert.Equal("DP-SP3", second.ModelName);
            Assert.Equal("Unit2", second.Name);
            Assert.Equal(s_nic, second.LocalAddress);
            Assert.Equal("255.255.255.0", second.IPv4Mask.ToString());
        });
    }

    [Fact]
    public void WriteMovesTheUnitAndAProtectedUnitRefuses()
    {
        WithUnit(unit =>
        {
            TOAIPCFG cfg = Search(s_nic)[0];
            // Writing a changed address back is acknowledged with WSOK and the unit's MAC, and a
            // fresh search finds the unit at 10.77.0.3.
            cfg.HostAddress = IPAddress.Parse("10.77.0.3");
            var acks = new List<TOAIPWRIACK>();
            IPConfig.Write(s_nic, cfg, acks.Add);
            Assert.True(Ui.Pump(() => acks.Count == 1));
            Assert.Equal(WRITESTATUS.WSOK, acks[0].GetStatus());
            Assert.Equal(cfg.MACAddress, acks[0].MACAddress);
            Assert.Equal("10.77.0.3", Search(s_nic)[0].HostAddress.ToString());

            // With write protection on, the unit answers WSDISABLED and keeps 10.77.0.3.
            unit.Units[0].WriteProtected = true;
            cfg.HostAddress = IPAddress.Parse("10.77.0.4");
            IPConfig.Write(s_nic, cfg, acks.Add);
            Assert.True(Ui.Pump(() => acks.Count == 2));
            Assert.Equal(WRITESTATUS.WSDISABLED, acks[1].GetStatus());
            Assert.Equal("10.77.0.3", unit.Units[0].Address.ToString());
        });
    }

    [Fact]
    public void ControlIsAcknowledgedAndAWrongCheckValueGetsNoAnswer()
    {
        WithUnit(unit =>
        {
            var acks = new List<TOAIPCTRLACK>();
            // Each control is acknowledged with the command it carried. The unit records reset as
            // 0 and test start as 1.
            IPConfig.Ctrl(s_nic, new TOAIPCTRLACK(CTRLCMD.CC_RESET, unit.Units[0].Mac), acks.Add);
            Assert.True(Ui.Pump(() => acks.Count == 1));
            IPConfig.Ctrl(s_nic, new TOAIPCTRLACK(CTRLCMD.CC_TEST_START, unit.Units[0].Mac), acks.Add);
            Assert.True(Ui.Pump(() => acks.Count == 2));
            Assert.Equal(new[] { "CC_RESET", "CC_TEST_START" }, acks.Select(a => a.Command.ToString()));
            Assert.All(acks, a => Assert.Equal(CTRLSTATUS.CSOK, a.GetStatus()));
            Assert.Equal(new[] { 0, 1 }, unit.Units[0].Controls);

            // The check value of a write is made from the address kept in the settings, so sending
            // them through the other NIC makes it wrong for the sender's address.
            TOAIPCFG cfg = Search(s_nic)[0];
            var writes = new List<TOAIPWRIACK>();
            // No ack arrives, so after the wait the callback gets null instead.
            IPConfig.Write(IPAddress.Parse("10.77.0.2"), cfg, writes.Add);
            Assert.True(Ui.Pump(() => writes.Count == 1, 15000));
            Assert.Null(writes[0]);

            // a NIC address this machine does not hold: no socket, and the callbacks still end
            var ended = new List<object>();
            IPAddress gone = IPAddress.Parse("10.77.0.99");
            IPConfig.Write(gone, cfg, a => ended.Add(a));
            IPConfig.Ctrl(gone, new TOAIPCTRLACK(CTRLCMD.CC_RESET, unit.Units[0].Mac), a => ended.Add(a));
            // Both callbacks end with null well inside the 5 s that a search waits for replies.
            Assert.True(Ui.Pump(() => ended.Count == 2, 2000));
            Assert.All(ended, Assert.Null);
        });
    }

    [Fact]
    public void ADatagramThatIsNoReplyEndsTheSearchWithNull()
    {
        Ui.Run(() =>
        {
            Ui.UseTestProfile();
            // Binding the unit's address and IP setup port puts a plain socket where the unit
            // would listen, so the test sees the raw request.
            using (var echo = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Parse(Ui.UnitAddress), Unit.IpSetupPort)))
            {
                // If no request arrives within 5 s, Receive throws and the test fails instead of
                // hanging.
                echo.Client.ReceiveTimeout = 5000;
                var found = new List<TOAIPCFG>();
                bool ended = false;
                IPConfig.Search(s_nic, cfg => { if (cfg == null) ended = true; else found.Add(cfg); });
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = echo.Receive(ref from);
                echo.Send(request, request.Length, from);  // the request itself comes back
                Assert.True(Ui.Pump(() => ended, 3000));    // before the 5 s wait for replies
                Assert.Empty(found);
            }
        });
    }

    [Fact]
    public void LocalNICsAreListed()
    {
        // The NIC list holds meld0's address but not loopback.
        Assert.Contains(s_nic, IPConfig.EnumLocalAddress());
        Assert.DoesNotContain(IPAddress.Loopback, IPConfig.EnumLocalAddress());
        var nic = IPConfig.GetLocalNICInfo(s_nic);
        Assert.Equal("meld0", nic.Name);
        // The mask is read from meld0's unicast entry for s_nic. Asking the same NIC about
        // loopback gives null, as do its gateway lookup and a NIC lookup by the loopback address.
        Assert.Equal("255.255.255.0", IPConfig.GetUnicastIPAddressInformation(nic, s_nic).IPv4Mask.ToString());
        Assert.Null(IPConfig.GetUnicastIPAddressInformation(nic, IPAddress.Loopback));
        Assert.Null(IPConfig.GetGatewayIPAddressInformation(nic));
        Assert.Null(IPConfig.GetLocalNICInfo(IPAddress.Loopback));
    }

    [Fact]
    public void SettingBrowserSortsModifiesCommitsRemovesAndTests()
    {
        WithUnit(unit =>
        {
            unit.AddUnit(IPAddress.Parse("10.1.0.5"), IPAddress.Parse("255.255.255.0"), IPAddress.Parse("10.1.0.1"));
            unit.AddUnit(IPAddress.Parse("10.77.0.9"), IPAddress.Parse("255.255.255.0"), IPAddress.Any);
            unit.AddUnit(IPAddress.Parse("10.77.0.9"), IPAddress.Parse("255.255.255.0"), IPAddress.Any);
            var setting = new TCPIPSetting();
            var results = new List<string>();
            // The delegates record the result and error codes as text, in the order the setting
            // reports them.
            setting.m_dlgResultSearch = (r, e) => results.Add("search " + r + " " + e);
            setting.m_dlgResultRemove = (r, e) => results.Add("remove " + r + " " + e);
            // replies may arrive in any order
            Func<IEnumerable<TCPIPSettingInfo>, string> hosts = list => string.Join(",", list.Select(i => i.HostAddressString).OrderBy(a => a));

            // The setting takes the NIC's index in EnumLocalAddress.
            int index = Array.IndexOf(IPConfig.EnumLocalAddress(), s_nic);
            setting.BeginSearch(index, false);             // returns when the search has ended
            Assert.Equal(new[] { "search 0 0" }, results);
            Assert.Equal("10.1.0.5,10.77.0.2,10.77.0.9,10.77.0.9", hosts(setting.AllInfoEnumeration()));
            Assert.Equal("10.77.0.2", hosts(setting.ValidInfoEnumeration()));
            Assert.Equal("10.1.0.5", hosts(setting.OtherAreaInfoEnumeration()));
            Assert.Equal("10.77.0.9,10.77.0.9", hosts(setting.IPConflictInfoEnumeration()));

            TCPIPSettingInfo main = setting.ValidInfoEnumeration().Single();
            IPAddress previous = main.HostAddress;
            main.HostAddress = IPAddress.Parse("10.77.0.3");
            // Modify takes the element after the change together with the address it had before.
            setting.Modify(main, previous);
            // Commit returns at once; its write and the search after it report through the search
            // delegate.
            setting.Commit();
            Assert.True(Ui.Pump(() => results.Count == 2));
            Assert.Equal("search 0 0", results[1]);

            // StartTest takes the MAC split into its top and bottom 32 bits, so 0x001122334455
            // goes as 0x0011 and 0x22334455.
            setting.StartTest((uint)(main.MACAddress >> 32), (uint)main.MACAddress);
            Assert.True(Ui.Pump(() => unit.Units[0].Controls.Count == 1));
            Assert.Equal(1, unit.Units[0].Controls[0]);

            results.Clear();
            // This time the search runs in the background, and the test pumps for its result.
            setting.BeginSearch(index, true);
            Assert.True(Ui.Pump(() => results.Count == 1, 15000));
            Assert.Equal("10.77.0.3", hosts(setting.ValidInfoEnumeration()));

            TCPIPSettingInfo other = setting.OtherAreaInfoEnumeration().Single();
            // Removing sends a reset (control 0) to that unit and drops its info from the
            // enumerations.
            setting.Remove(other);
            Assert.True(Ui.Pump(() => results.Count == 2));
            Assert.Equal("remove 0 0", results[1]);
            Assert.DoesNotContain(other, setting.AllInfoEnumeration());
            Assert.Empty(setting.OtherAreaInfoEnumeration());
            Assert.Equal(new[] { 0 }, unit.Units[1].Controls);

            unit.Units[0].WriteProtected = true;
            main = setting.ValidInfoEnumeration().Single();
            // Modify with an unchanged address still makes Commit write. The refusal comes back as
            // result 1, with the WSDISABLED status as the error code.
            setting.Modify(main, main.HostAddress);
            setting.Commit();
            Assert.True(Ui.Pump(() => results.Count == 3));
            Assert.Equal("search 1 " + (int)WRITESTATUS.WSDISABLED, results[2]);
        });
    }

    [Fact]
    public void ArpEntryRemovalRunsArpOnlyForAValidAddress()
    {
        string dir = Path.Combine(Path.GetTempPath(), "arp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string log = Path.Combine(dir, "log");
        // A script named arp, placed first on PATH, appends its arguments to the log in place of
        // the system tool.
        File.WriteAllText(Path.Combine(dir, "arp"), "#!/bin/sh\necho \"$@\" >> " + log + "\n");
        Process.Start("chmod", "+x " + Path.Combine(dir, "arp")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        var traced = new StringWriter();
        var listener = new TextWriterTraceListener(traced);
        Trace.Listeners.Add(listener);
        try
        {
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            // A string that does not parse as an address runs nothing and traces "invalid
            // address"; the valid one runs arp -d with it.
            TCPAsyncClient.DeleteArpCache("no address");
            TCPAsyncClient.DeleteArpCache("10.77.0.9");
            var watch = Stopwatch.StartNew();
            while (!File.Exists(log) && watch.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(50);
            System.Threading.Thread.Sleep(200);
            Assert.Equal(new[] { "-d 10.77.0.9" }, File.ReadAllLines(log));
            listener.Flush();
            Assert.Contains("invalid address", traced.ToString());
        }
        finally
        {
            // PATH, the trace listeners and the script directory are restored even when an assert
            // fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Trace.Listeners.Remove(listener);
            Directory.Delete(dir, true);
        }
    }
}

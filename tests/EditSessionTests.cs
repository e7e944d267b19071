// The edit session against the unit stand-in on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MELDARIA.DPSP3CommManager;
using UnitStandIn;
using Xunit;

public class EditSessionTests
{
    /// <summary>Opens an edit session on a fresh unit; the body gets both.</summary>
    static void WithSession(Action<Unit, DataEditManager, List<int>> body)
    {
        Ui.Run(() =>
        {
            Ui.UseTestProfile();
            using (var unit = new Unit(IPAddress.Loopback))
            {
                // StartEdit returns the port for edit connections; the status side is started too
                // before connecting.
                int port = unit.StartEdit(0);
                unit.StartStatus(0);
                var manager = new DataEditManager();
                var opened = new List<int>();
                var closed = new List<int>();
                // BeginConnectEx returns true once the connection is under way. The open callback
                // then gets the PC connection result, the CPU and DSP versions and the unit ID;
                // the close callback gets the close code.
                Assert.True(manager.BeginConnectEx(IPAddress.Loopback, port,
                    (pc, cpu, dsp, id) => opened.AddRange(new[] { pc, (int)cpu, (int)dsp, id }), closed.Add));
                Assert.True(Ui.Pump(() => opened.Count > 0));
                // 0 means the PC connection was accepted; the refused case further down gives -3.
                // The versions and ID 1 are the unit's own values.
                Assert.Equal(new[] { 0, 0x01020300, 0x02000100, 1 }, opened);
                // The body runs inside the using block, so the unit is still up while it runs and
                // is disposed once it returns.
                body(unit, manager, closed);
            }
        });
    }

    [Fact]
    public void SessionOpensKeepsAliveAndDisconnects()
    {
        WithSession((unit, manager, closed) =>
        {
            Assert.True(manager.Connected);
            Ui.Wait(1000);                                   // the profile asks for 200 ms
            Assert.InRange(unit.EditKeepAlives, 3, 8);      // without the profile: one in 15 s
            manager.Disconnect(true);                        // the leaving frame; the unit drops the link
            Assert.True(Ui.Pump(() => !manager.Connected, 3000));   // before the 5 s disconnect timer
            // After the disconnect, the manager no longer reports a PC connection either.
            Assert.False(manager.IsPCConnection);
        });
    }

    [Fact]
    public void CloseStartedByTheUnitIsReported()
    {
        WithSession((unit, manager, closed) =>
        {
            // Disposing the unit closes the link from its side. The close callback gets 0, and the
            // manager drops to disconnected.
            unit.Dispose();
            Assert.True(Ui.Pump(() => closed.Count > 0));
            Assert.Equal(new[] { 0 }, closed);
            Assert.False(manager.Connected);
        });
    }

    [Fact]
    public void RefusedPCConnectionGivesMinus3AndClosedPortMinus1()
    {
        Ui.Run(() =>
        {
            using (var unit = new Unit(IPAddress.Loopback) { PCConnectionAllowed = false })
            {
                int port = unit.StartEdit(0);
                var results = new List<int>();
                // The two connections run at once and either may answer first, so the results are
                // sorted. The unit that refuses PC connections gives -3, and the port nobody
                // listens on gives -1.
                new DataEditManager().BeginConnectEx(IPAddress.Loopback, port, (pc, cpu, dsp, id) => results.Add(pc), c => { });
                new DataEditManager().BeginConnectEx(IPAddress.Loopback, Ui.FreePort(), (pc, cpu, dsp, id) => results.Add(pc), c => { });
                Assert.True(Ui.Pump(() => results.Count == 2));
                Assert.Equal(new[] { -3, -1 }, results.OrderBy(r => r));
            }
        });
    }

    [Fact]
    public void QueriesReturnTheUnitsValues()
    {
        WithSession((unit, manager, closed) =>
        {
            // Each field set here is read back by one query. QueryRemoteInfo answers two callbacks
            // and QueryRemoteInfo2 answers five, so with the other three queries the dictionary
            // ends with 10 keys.
            unit.EditStatus = 2; unit.PresetNo = 7; unit.MuteAll = true; unit.Fan = true; unit.FrontLock = true;
            unit.FrontMute = new[] { true, false, true, false, false, true };
            unit.CCStatus = new[] { false, true, true, false };
            var got = new Dictionary<string, object>();
            manager.QueryPCConnection(v => got["pc"] = v);
            manager.QueryUnitID(v => got["id"] = v);
            manager.QueryVersionNo((c, d) => got["ver"] = c + "/" + d);
            manager.QueryRemoteInfo(v => got["edit"] = v, v => got["preset"] = v);
            manager.QueryRemoteInfo2(v => got["muteAll"] = v, v => got["front"] = v, v => got["cc"] = v, v => got["fan"] = v, v => got["lock"] = v);
            Assert.True(Ui.Pump(() => got.Count == 10));
            Assert.Equal(0, got["pc"]);
            Assert.Equal(1, got["id"]);
            // The versions come back as two ints and are compared as their decimal text joined by
            // a slash.
            Assert.Equal(0x01020300 + "/" + 0x02000100, got["ver"]);
            Assert.Equal(2, got["edit"]);
            Assert.Equal(7, got["preset"]);
            Assert.Equal(true, got["muteAll"]);
            Assert.Equal(unit.FrontMute, (bool[])got["front"]);
            Assert.Equal(unit.CCStatus, (bool[])got["cc"]);
            Assert.Equal(true, got["fan"]);
            Assert.Equal(true, got["lock"]);
        });
    }

    [Fact]
    public void UpdatesChangeTheUnit()
    {
        WithSession((unit, manager, closed) =>
        {
            // Each update gets its payload from the function passed in, whose argument these calls
            // ignore. ExecuteStore's first byte, 9, is what the unit records as the stored preset.
            manager.UpdatePresetNo(_ => new byte[] { 5 });
            manager.UpdateCompareTarget(_ => new byte[] { 3 });
            manager.UpdateMuteAll(_ => new byte[] { 1 });
            manager.UpdateFrontMute(_ => new byte[] { 0, 1, 0, 0, 1, 0 });
            manager.UpdateFrontLock(_ => new byte[] { 1 });
            manager.ExecuteStore(_ => new byte[] { 9, 0, 0, 0, 1, 0, 0, 0, 2 });
            manager.UpdateUnitID(_ => new byte[] { 4 });
            // The keep-alive count is taken just before switching the PC connection, and the
            // assert at the end requires it to have grown.
            int keepAlives = unit.EditKeepAlives;
            manager.UpdatePCConnection(_ => new byte[] { 1 });
            var read = new List<object>();
            manager.QueryPresetNo(v => read.Add(v));
            manager.QueryMuteAll(v => read.Add(v));
            manager.QueryFrontMute(v => read.Add(string.Join(",", v)));
            manager.QueryFrontLock(v => read.Add(v));
            manager.QueryUnitID(v => read.Add(v));
            // The reads come back in the order they were asked, which the ordered comparison below
            // relies on. Front mute is joined as text so the whole list compares in one step.
            Assert.True(Ui.Pump(() => read.Count == 5));
            Assert.Equal(new object[] { 5, true, "False,True,False,False,True,False", true, 4 }, read);
            Assert.Equal(3, unit.CompareTarget);
            Assert.Equal(9, unit.StoredPreset);
            Assert.True(unit.EditKeepAlives > keepAlives);
        });
    }

    [Fact]
    public void ParametersGoInFramesOfAtMost50AndEveryAddressComesBack()
    {
        WithSession((unit, manager, closed) =>
        {
            // A parameter address is three bytes: a leading 1, then the address's high and low
            // byte, so 300 becomes 1, 1, 44.
            Func<int, byte[]> address = a => new byte[] { 1, (byte)(a >> 8), (byte)a };
            var updated = new List<int>();
            for (int a = 0; a < 120; a++)
                manager.UpdateParam(0, a, n => address(n).Concat(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, (byte)(n + 1), 0 }).ToArray(), updated.Add);
            var answers = new List<byte[]>();
            var keys = new HashSet<int>();
            for (int a = 0; a < 120; a++)
                manager.QueryParam(0, a, address, (key, data) => { keys.Add(key); answers.Add(data); });
            Assert.True(Ui.Pump(() => answers.Count == 120));
            // The 120 updates and then the 120 queries each go out in frames of 50, 50 and 20. The
            // update callback fires once per frame, not once per parameter.
            Assert.Equal(new[] { 50, 50, 20, 50, 50, 20 }, unit.ParamFrameCounts);
            Assert.Equal(3, updated.Count);                  // one acknowledgement a frame
            // Every answer carries key 0, the first argument all these calls pass.
            Assert.Equal(new[] { 0 }, keys);
            Assert.All(answers, data => Assert.Equal(13, data.Length));
            // Each answer is the 3-byte address plus 10 data bytes. Their bytes at offset 11 are
            // exactly 1 to 120, so every address came back with the value written to it.
            Assert.Equal(Enumerable.Range(1, 120), answers.Select(d => (int)d[11]).OrderBy(v => v));
        });
    }

    [Fact]
    public void UnitIDChangeAndDataInitialisationOnTheirOwnConnection()
    {
        Ui.Run(() =>
        {
            using (var unit = new Unit(IPAddress.Loopback))
            {
                int port = unit.StartEdit(0);
                unit.PresetNo = 8;
                var changed = new List<int>();
                var initialized = new List<bool>();
                // This overload opens its own connection to the given address and port. The
                // callback gets status 0 and the new ID 3, or -1 and -1 when nothing listens.
                new DataEditManager().UpdateUnitID(IPAddress.Loopback, port, _ => new byte[] { 3 }, (status, id) => changed.AddRange(new[] { status, id }));
                Assert.True(Ui.Pump(() => changed.Count == 2));
                Assert.Equal(new[] { 0, 3 }, changed);
                new DataEditManager().UpdateUnitID(IPAddress.Loopback, Ui.FreePort(), _ => new byte[] { 3 }, (status, id) => changed.AddRange(new[] { status, id }));
                Assert.True(Ui.Pump(() => changed.Count == 4));
                Assert.Equal(new[] { -1, -1 }, changed.Skip(2));
                // InitializeData likewise connects by itself. It reports true on success and false
                // on a port with no listener.
                new DataEditManager().InitializeData(IPAddress.Loopback, port, initialized.Add);
                Assert.True(Ui.Pump(() => initialized.Count == 1));
                new DataEditManager().InitializeData(IPAddress.Loopback, Ui.FreePort(), initialized.Add);
                Assert.True(Ui.Pump(() => initialized.Count == 2));
                Assert.Equal(new[] { true, false }, initialized);
                Assert.Equal(1, unit.PresetNo);               // the factory reset put the defaults back
            }
        });
    }

    [Fact]
    public void FactoryResetAndRestartAreAcknowledged()
    {
        WithSession((unit, manager, closed) =>
        {
            unit.PresetNo = 12;
            int acks = 0;
            // Each call gets its own acknowledgement. The reset puts PresetNo back from 12 to 1,
            // and the unit counts the restart.
            manager.FactoryReset(() => acks++);
            manager.ExecuteRestart(() => acks++);
            Assert.True(Ui.Pump(() => acks == 2));
            Assert.Equal(1, unit.PresetNo);
            Assert.Equal(1, unit.Restarts);
        });
    }
}

// Stored-data sync and firmware update, with FTP on the unit stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MELDARIA.DPSP3CommManager;
using UnitStandIn;
using Xunit;

public class TransferTests
{
    [Fact]
    public void StoredDataGoesUpAndComesBackWithItsTimeStamp()
    {
        Ui.Run(() =>
        {
            Ui.UseTestProfile();
            using (var unit = new Unit(IPAddress.Loopback))
            {
                int port = unit.StartEdit(0);
                unit.StartFtp();
                var manager = new DataEditManager();
                bool open = false;
                manager.BeginConnectEx(IPAddress.Loopback, port, (pc, cpu, dsp, id) => open = pc == 0, c => { });
                Assert.True(Ui.Pump(() => open));

                var sent = new List<int>();
                var areas = new[] { 3, 18 };
                foreach (int area in areas)
                {
                    manager.UploadStoredData(area, (a, _) => Enumerable.Range(0, 100 + a).Select(i => (byte)(i * a)).ToArray(),
                        (a, _) => 0x0102030405060700ul + (ulong)a, (a, result) => sent.AddRange(new[] { a, result }), area == 18);
                    Assert.True(Ui.Pump(() => sent.Count == 2 * (Array.IndexOf(areas, area) + 1)));
                }
                Assert.Equal(new[] { 3, 0, 18, 0 }, sent);
                Assert.True(File.Exists(Path.Combine(unit.FtpRoot, "preset03.dat")));
                Assert.True(File.Exists(Path.Combine(unit.FtpRoot, "static01.dat")));

                var stamps = new List<ulong>();
                manager.QueryTimeStamp(18, (a, stamp, value, zero) => stamps.Add(stamp));
                Assert.True(Ui.Pump(() => stamps.Count == 1));
                Assert.Equal(0x0102030405060712ul, stamps[0]);

                foreach (int area in areas)
                {
                    byte[] data = null;
                    int result = 1;
                    manager.DownloadStoredData(area, (a, d, r) => { data = d; result = r; }, false);
                    Assert.True(Ui.Pump(() => result != 1));
                    Assert.Equal(0, result);
                    Assert.Equal(Enumerable.Range(0, 100 + area).Select(i => (byte)(i * area)), data);
                }

                int missing = 1;
                byte[] missingData = new byte[1];
                manager.DownloadStoredData(5, (a, d, r) => { missing = r; missingData = d; }, true);
                Assert.True(Ui.Pump(() => missing != 1));
                Assert.Equal(-1, missing);
                Assert.Null(missingData);

                bool committed = false;
                manager.CommitStoredData(() => committed = true);
                Assert.True(Ui.Pump(() => committed));
            }
        });
    }

    static FirmUpdateManager Update(int port, List<string> events)
    {
        var manager = new FirmUpdateManager();
        manager.NotifyConnectedEvent += (s, e) => events.Add("connected");
        manager.NotifyProgressEvent += (s, e) => events.Add("progress " + e.DataTransferState.WaitMode + " " + e.DataTransferState.ProgressState);
        manager.NotifyCompletedEvent += (s, e) => events.Add("completed");
        manager.NotifyAbortedEvent += (s, e) => events.Add("aborted");
        manager.BeginConnect(IPAddress.Loopback, port);
        return manager;
    }

    [Fact]
    public void FirmwareUpdateRunsThroughCheckWriteRebootAndReconnect()
    {
        Ui.Run(() =>
        {
            using (var unit = new Unit(IPAddress.Loopback))
            {
                int port = unit.StartFirmware(0);
                unit.StartFtp();
                var events = new List<string>();
                FirmUpdateManager manager = Update(port, events);
                Assert.True(Ui.Pump(() => events.Contains("completed") || events.Contains("aborted"), 60000));
                Assert.Equal(FirmUpdateManager.ERRORCODE.SUCCESS, manager.ErrorCode);
                Assert.Equal("connected", events[0]);
                Assert.Equal("completed", events.Last(e => e != "aborted"));
                int[] upload = events.Where(e => e.StartsWith("progress QueryUpdateMode")).Select(e => int.Parse(e.Split(' ')[2])).ToArray();
                Assert.Equal(8, upload.Length);                 // one a 4 KiB chunk of the 32 KiB image
                Assert.Equal(upload.OrderBy(p => p), upload);
                Assert.Equal(100, upload.Last());
                Assert.Contains("progress Reconnect 100", events);
                Assert.Equal(32768, File.ReadAllBytes(Path.Combine(unit.FtpRoot, "data", "firmware.bin")).Length);
            }
        });
    }

    [Fact]
    public void FirmwareCheckFailureAndNoUnitAbort()
    {
        Ui.Run(() =>
        {
            using (var unit = new Unit(IPAddress.Loopback) { FirmwareCheckFails = true })
            {
                int port = unit.StartFirmware(0);
                unit.StartFtp();
                var events = new List<string>();
                FirmUpdateManager manager = Update(port, events);
                Assert.True(Ui.Pump(() => events.Contains("aborted"), 30000));
                Assert.Equal(FirmUpdateManager.ERRORCODE.CHECKERROR, manager.ErrorCode);
                Assert.Equal(1, manager.CheckingCount);         // one busy answer before the failure

                var none = new List<string>();
                FirmUpdateManager unreachable = Update(Ui.FreePort(), none);
                Assert.True(Ui.Pump(() => none.Contains("aborted")));
                Assert.Equal(FirmUpdateManager.ERRORCODE.CONNECTERROR, unreachable.ErrorCode);
                Assert.DoesNotContain("connected", none);
            }
        });
    }
}

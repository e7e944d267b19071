// Sorting of found units, and the display models.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using MELDARIA.DPSP3Comm.Properties;
using MELDARIA.IPConfigHelper;
using MELDARIA.NetworkConfig;
using MELDARIA.SP3.Data;
using Xunit;

public class ModelTests
{
    /// <summary>A found unit as a search reply describes it, seen through the NIC 10.0.0.1/24.</summary>
    static TCPIPSettingInfo Info(string host, string mask, string gw, string model, int unitID = 1)
    {
        byte[] reply = new byte[134];
        IPAddress.Parse(host).GetAddressBytes().CopyTo(reply, 15);
        IPAddress.Parse(mask).GetAddressBytes().CopyTo(reply, 19);
        IPAddress.Parse(gw).GetAddressBytes().CopyTo(reply, 23);
        Encoding.UTF8.GetBytes(model).CopyTo(reply, 38);
        var cfg = new TOAIPCFG(IPAddress.Parse("10.0.0.1"), IPAddress.Parse("255.255.255.0"), reply);
        return new TCPIPSettingInfo(cfg) { UnitID = unitID };
    }

    [Fact]
    public void FoundUnitsAreSortedIntoAvailableOtherAreaAndConflict()
    {
        var a = Info("10.0.0.5", "255.255.255.0", "0.0.0.0", "DP-SP3");
        var otherArea = Info("10.1.0.5", "255.255.255.0", "10.1.0.1", "DP-SP3");
        var foreign = Info("10.2.0.5", "255.255.255.0", "10.2.0.1", "OTHER");
        var c = Info("10.0.0.7", "255.255.255.0", "0.0.0.0", "DP-SP3");
        var d = Info("10.0.0.7", "255.255.255.0", "0.0.0.0", "DP-SP3");
        var wide = Info("10.0.0.5", "255.255.255.0", "0.0.0.0", "DP-SP3");
        wide.IsWideArea = true;
        var all = new TCPIPSettingCollection { a, otherArea, foreign, c, d, wide };
        var valid = new TCPIPSettingCollection();
        var other = new TCPIPSettingCollection();
        var conflict = new TCPIPSettingCollection();

        Assert.False(all.CheckNetworkArea(valid, other));
        Assert.Equal(new[] { a, c, d, wide }, valid);
        Assert.Equal(new[] { otherArea }, other);

        all.RemoveConflict(valid, other);           // the wide-area entry shares a's address
        Assert.DoesNotContain(wide, all);
        Assert.DoesNotContain(wide, valid);

        var resets = new List<NotifyCollectionChangedAction>();
        conflict.CollectionChanged += (s, e) => resets.Add(e.Action);
        Assert.False(TCPIPSettingCollection.CheckConflict(valid, conflict));
        Assert.Equal(new[] { a }, valid);
        Assert.Equal(new[] { c, d }, conflict);
        Assert.Contains(NotifyCollectionChangedAction.Reset, resets);

        var single = new TCPIPSettingCollection { a };
        Assert.True(TCPIPSettingCollection.CheckConflict(single, conflict));
        Assert.Equal(new[] { a }, single);
    }

    [Fact]
    public void UnitsSharingAnIDOrWithoutOneAreUnavailable()
    {
        var one = Info("10.0.0.5", "255.255.255.0", "0.0.0.0", "DP-SP3", 1);
        var sameID = Info("10.0.0.6", "255.255.255.0", "0.0.0.0", "DP-SP3", 1);
        var sameIDOtherSystem = Info("10.0.0.8", "255.255.255.0", "0.0.0.0", "OTHER", 1);
        var two = Info("10.0.0.7", "255.255.255.0", "0.0.0.0", "DP-SP3", 2);
        var none = Info("10.0.0.9", "255.255.255.0", "0.0.0.0", "DP-SP3", 0);
        var all = new TCPIPSettingCollection { one, sameID, sameIDOtherSystem, two, none };
        var valid = new TCPIPSettingCollection();
        var invalid = new TCPIPSettingCollection();

        Assert.False(all.CheckDeviceID(valid, invalid));
        Assert.Equal(new[] { sameIDOtherSystem, two }, valid);
        Assert.Equal(new[] { one, sameID, none }, invalid);
        Assert.True(new TCPIPSettingCollection { two }.CheckDeviceID(new TCPIPSettingCollection(), invalid));
    }

    [Fact]
    public void DisplayStringsAndPlaceholders()
    {
        var link = new ConnectingCommInfo(UnitIDType.ID2, null);
        var changed = new List<string>();
        link.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        Assert.Equal(Resources.IP_MES_UNESTABLISHED, link.StatusString);
        Assert.Equal(Resources.IP_UNESTABLISHED, link.TargetIPAddressString);
        Assert.Equal("-----", link.RemoteIDString);
        Assert.Equal("-----", link.VersionString);
        link.RemoteID = 3;
        link.Version = 0x0102030C;
        link.TargetIPAddress = IPAddress.Parse("10.0.0.5");
        link.Status = ConnectingCommStatus.OK;
        Assert.Equal("ID3", link.RemoteIDString);
        Assert.Equal("1.2.3", link.VersionString);
        Assert.Equal("10.0.0.5", link.TargetIPAddressString);
        Assert.Equal(Resources.OK, link.StatusString);
        Assert.Equal(Resources.MES_CHECKINGCONNECT, new ConnectingCommInfo(UnitIDType.ID1, IPAddress.Loopback).StatusString);
        Assert.Equal(new[] { "RemoteID", "RemoteIDString", "Version", "VersionString", "TargetIPAddress", "TargetIPAddressString", "Status", "StatusString" }, changed);

        var firm = new FirmVersionInfo(UnitIDType.ID1, 0x01020300, unchecked((int)0xFF0000FF), 0x0A0B0C0D);
        Assert.Equal(new[] { "1.2.3", "255.0.0", "10.11.12" }, new[] { firm.FirmVerString, firm.DSPVerString, firm.BootVerString });

        var info = new TCPIPSettingInfo(0x0A000005, 0x01020300, 0x02000100, 0);
        Assert.Equal("10.0.0.5", info.HostAddressString);
        Assert.Equal("--:--:--:--:--:--", info.MACAddressString);
        Assert.Equal("-----", info.SubnetMaskString);
        Assert.Equal("-----", info.DefaultGWString);
        Assert.Equal("-----", info.NICAddressString);
        Assert.Equal(Resources.ID_UNESTABLISHED, info.UnitIDString);
        Assert.Equal("1.2.3", info.CPUFirmVersionNoString);
        Assert.Equal("2.0.1", info.DSPFirmVersionNoString);
        info.MACAddress = 0x0011223344AAul;
        info.UnitID = 4;
        info.SubnetMask = IPAddress.Parse("255.255.0.0");
        info.DefaultGW = IPAddress.Parse("10.0.0.1");
        Assert.Equal("00:11:22:33:44:AA", info.MACAddressString);
        Assert.Equal("4", info.UnitIDString);
        Assert.Equal("10.0.0.1", info.DefaultGWString);
        info.DefaultGW = IPAddress.Parse("10.0.0.0");      // no host part under the mask
        Assert.Equal("0.0.0.0", info.DefaultGWString);

        var links = new ConnectingCommCollection();
        NotifyCollectionChangedAction? action = null;
        links.CollectionChanged += (s, e) => action = e.Action;
        links.NotifyChange();
        Assert.Equal(NotifyCollectionChangedAction.Reset, action);
    }
}

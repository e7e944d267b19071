// The utilities the sessions rest on.
using System;
using System.Net;
using System.Text;
using MELDARIA.DPSP3CommManager;
using MELDARIA.WPFHelper;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void Crc16InOnePieceEqualsCrc16InPieces()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0xD64E, Crc16.CalcCrc16(data));
        ushort running = Crc16.AddCrc16(0xFFFF, new byte[] { 0x31, 0x32, 0x33, 0x34 });
        running = Crc16.AddCrc16(running, new byte[] { 0x35, 0x36, 0x37, 0x38, 0x39 });
        Assert.Equal(Crc16.CalcCrc16(data), Crc16.AddCrc16(running, null));
    }

    [Fact]
    public void FIFOQueueKeepsOrderAcrossTheWrapAround()
    {
        var fq = new FIFOQueue(8);
        fq.Write(new byte[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, fq.Read(4));
        fq.Write(new byte[] { 7, 8, 9, 10, 11, 12, 13 });   // wraps; one byte does not fit
        Assert.Equal(8, fq.GetCount());
        Assert.Equal(5, fq.ReadByte());
        Assert.Equal(new byte[] { 6, 7, 8, 9, 10, 11, 12 }, fq.Read(100));
        Assert.Equal(0, fq.GetCount());
        Assert.Equal(0, fq.ReadByte());                    // nothing queued: nothing taken
        Assert.Equal(0, fq.GetCount());
    }

    [Fact]
    public void IPHelperConvertsAndChecksEntries()
    {
        Assert.Equal(0x0A000005L, IPHelper.GetValueOfIPAddress(IPHelper.ConvIPAddress("10.0.0.5")));
        Assert.Equal(0xC0A8010AL, IPHelper.GetValueOfIPAddress(IPHelper.ConvIPAddress("192.168.1.10")));
        int value;
        Assert.True(IPHelper.IsValidEntry("255", out value));
        Assert.Equal(255, value);
        Assert.False(IPHelper.IsValidEntry("256", out value));
        Assert.False(IPHelper.IsValidEntry("x", out value));
        Assert.False(IPHelper.IsValidEntry("5", 10, 20, out value));
    }

    [Fact]
    public void TimerHelperTicksOnThePumpedDispatcherUntilStopped()
    {
        Ui.Run(() =>
        {
            var th = new TimerHelper();
            int ticks = 0;
            th.Start("none", 10);                       // unknown key: nothing happens
            Assert.False(th.IsEnabled("none"));
            th.RegisterTimer("key", (s, e) => { if (++ticks == 3) th.Stop("key"); });
            th.Start("key", 20);
            Assert.True(th.IsEnabled("key"));
            Assert.True(Ui.Pump(() => ticks == 3, 5000));
            Assert.False(th.IsEnabled("key"));
            th.Start("key", 20);
            th.RegisterTimer("key", (s, e) => { });       // a running timer is replaced: it ticks no more
            Ui.Wait(200);
            Assert.Equal(3, ticks);
            th.Start("key", 20);
            th.Close();
            Assert.False(th.IsEnabled("key"));
        });
    }

    static FIFOQueue Queue(params byte[] bytes)
    {
        var fq = new FIFOQueue(2048);
        fq.Write(bytes);
        return fq;
    }

    [Fact]
    public void EditParserJoinsAMessageSplitAcrossTwoReads()
    {
        var parser = new ParseDataEditMessage();
        var fq = Queue((byte)'D', 0x02, 0x00, 0x09, 1, 0x00, 0x01);
        Assert.False(parser.Parsing(fq));
        fq.Write(new byte[] { 0x02, 0x03, 0x00, 0x00, 0x00, 0x07 });
        Assert.True(parser.Parsing(fq));
        Assert.Equal(DataEditCommand.DseQryVersionNo, parser.Command);
        Assert.Equal(1, parser.DataNum);
        Assert.Equal(new byte[] { 0, 1, 2, 3, 0, 0, 0, 7 }, parser.Data[0]);

        var ack = new ParseDataEditMessage();
        Assert.True(ack.Parsing(Queue((byte)'D', 0x14, 0, 0)));
        Assert.Equal(DataEditCommand.DseUpdPresetNo, ack.Command);

        // one parser, two messages with bodies in a row
        var two = Queue((byte)'D', 0x04, 0, 2, 1, 5, (byte)'D', 0x04, 0, 2, 1, 6);
        Assert.True(parser.Parsing(two));
        Assert.True(parser.Parsing(two));
        Assert.Equal(new byte[] { 6 }, parser.Data[0]);

        var ex = Assert.Throws<Exception>(() => new ParseDataEditMessage().Parsing(Queue((byte)'U', 0x04, 0, 0)));
        Assert.Equal("Format Error", ex.Message);
    }

    [Fact]
    public void StatusParserJoinsASplitMessageAndRejectsBadOnes()
    {
        var parser = new ParseDataStatusMessage();
        var fq = Queue((byte)'D', 0x10, 0x00, 0x07);
        Assert.False(parser.Parsing(fq));
        fq.Write(new byte[] { 2, 1, 2, 3, 4, 5, 6 });
        Assert.True(parser.Parsing(fq));
        Assert.Equal(DataStatusCommand.DstChgGain, parser.Command);
        Assert.Equal(new byte[] { 4, 5, 6 }, parser.Data[1]);
        // the same parser goes on with the next message
        fq.Write(new byte[] { (byte)'D', 0x01, 0x00, 0x02, 1, 6 });
        Assert.True(parser.Parsing(fq));
        Assert.Equal(DataStatusCommand.DstChgPresetNo, parser.Command);
        Assert.Equal(new byte[] { 6 }, parser.Data[0]);

        // more items than the body holds
        var tooMany = Assert.Throws<System.IO.InvalidDataException>(() => new ParseDataStatusMessage().Parsing(Queue((byte)'D', 0x10, 0x00, 0x04, 2, 1, 2, 3)));
        Assert.Equal("Format Error", tooMany.Message);
        // a command the table does not hold
        Assert.Throws<System.IO.InvalidDataException>(() => new ParseDataStatusMessage().Parsing(Queue((byte)'D', 0x30, 0x00, 0x02, 1, 0)));
        // another direction drops what is queued
        var other = Queue((byte)'U', 0x00, 0x00, 0x00, 9, 9);
        Assert.False(new ParseDataStatusMessage().Parsing(other));
        Assert.Equal(0, other.GetCount());
    }
}

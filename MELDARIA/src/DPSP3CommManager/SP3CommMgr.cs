/*
 * Command codes for the speaker processor's protocol: edit commands that query or update settings,
 * status commands that report changes, and firmware-update commands. Every named value lies in
 * 0x00–0xFF, so each code can be cast to a single byte.
 */
using System.IO.Ports;
using System.Linq;
using System.Windows.Threading;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>
    /// Queries and updates sit in rows sixteen apart. In the 0x20 and 0x40 rows an update shares
    /// its query's low nibble, e.g. DseQryGain 0x20 and DseUpdGain 0x30, but the first rows don't
    /// keep that pairing (DseQryFrontLock 0x09, DseUpdFrontLock 0x17).
    /// </summary>
    public enum DataEditCommand : int // from 0x00 to 0xFF
    {
        DseQryPCConnection = 0x00,
        DseQryUnitID = 0x01,
        DseQryVersionNo = 0x02,
        DseQryEditStatus = 0x03,
        DseQryPresetNo = 0x04,
        DseQryMuteAll = 0x05,
        DseQryFrontMute = 0x06,
        DseQryCCStatus = 0x07,
        DseQryFANStatus = 0x08,
        DseQryFrontLock = 0x09,

       
        DseUpdPCConnection = 0x10,
        DseUpdUnitID = 0x11,
        DseUpdStaticData = 0x12,
        DseUpdStore = 0x13,
        DseUpdPresetNo = 0x14,
        DseUpdMuteAll = 0x15,
        DseUpdFrontMute = 0x16,
        DseUpdFrontLock = 0x17,
        DseUpdCompare = 0x18,

        
        DseQryGain = 0x20,
        DseQryFilter = 0x21,
        DseQryMatrix = 0x22,
        DseQryXoverDelay = 0x23,
        DseQryDelay = 0x24,
        DseQryComp = 0x25,
        DseQryAttn = 0x26,
        DseQryMute = 0x27,
        
        
        DseUpdGain = 0x30,
        DseUpdFilter = 0x31,
        DseUpdMatrix = 0x32,
        DseUpdXoverDelay = 0x33,
        DseUpdDelay = 0x34,
        DseUpdComp = 0x35,
        DseUpdAttn = 0x36,
        DseUpdMute = 0x37,
        
        
        DseQryUnitName = 0x40,
        DseQryCtrlPort = 0x41,
        DseQryPriRef = 0x42,
        DseQryChannelName = 0x43,
        DseQryPresetInfo = 0x44,
        DseQryCCSetting = 0x45,
        DseQrySwitchSH = 0x46,
        DseQrySecuritySet = 0x47,

    
        DseUpdUnitName = 0x50,
        DseUpdCtrlPort = 0x51,
        DseUpdPriRef = 0x52,
        DseUpdChannelName = 0x53,
        DseUpdPresetInfo = 0x54,
        DseUpdCCSetting = 0x55,

        /// <summary>
        /// Codes from 0x80 up sit outside the paired rows and have no query or update counterpart.
        /// </summary>
        DseQryTimeStamp = 0x80,
        DseQryReadyData = 0x81,
        
        DseNtfReceiveData = 0x82,
        DseNtfSendData = 0x83,
        DseExecuteWriteData = 0x84,

        DseFactoryReset = 0xFE,
        DseExecuteRestart = 0xFF
    };

    public enum DataStatusCommand  // from 0x00 to 0xFF
    {
        DstUpdPCConnection = 0x00,
        DstChgPresetNo = 0x01,
        DstReqPresetStore = 0x02,
        DstChgLevelStatus = 0x03,
        DstChgFanStatus = 0x04,
        DstChgFrontMute = 0x05,
        DstChgCCStatus = 0x06,
        DstChgFrontLock = 0x07,
        
        /// <summary>
        /// The 0x10 row lists gain through mute in the same order as the edit rows, so DstChgMute
        /// 0x17 matches DseQryMute 0x27 by low nibble.
        /// </summary>
        DstChgGain = 0x10,
        DstChgFilter = 0x11,
        DstChgMatrix = 0x12,
        DstChgXoverDelay = 0x13,
        DstChgDelay = 0x14,
        DstChgComp = 0x15,
        DstChgAttn = 0x16,
        DstChgMute = 0x17,
    }

    /// <summary>
    /// No underlying type is given, so it is int, and the codes step by 0x10.
    /// </summary>
    public enum FirmUpdateCommand
    { 
        QueryAlive = 0x00,
        QueryUpdateMode = 0x10,
        NotifySendData = 0x20,
        QueryCheckStatus = 0x30,
        QueryWriteStatus = 0x40,
    }
}

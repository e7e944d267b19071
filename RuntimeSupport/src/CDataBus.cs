/*
 * Wraps native callback interfaces and owner objects in managed classes, and encodes small device
 * values as byte arrays. Each wrapper keeps the raw pointer it was constructed with and forwards
 * each call to the matching NativeModule function. When that pointer is null, a call does nothing
 * or returns a default: null, 0 or an empty array. The single-value source classes build their
 * arrays through SourceData.Create, which pins a buffer of the requested size, lets a private
 * byte* writer fill it, and trims the array to the count the writer returns. None of these classes
 * frees the pointers it holds.
 */
using System.Runtime.InteropServices;


// CDataSyncSource
internal class CDataSyncSource
{
    /// <summary>
    /// Stored as given with no check at construction, so a null here turns every method below into
    /// a no-op or a default return.
    /// </summary>
    private unsafe IDataSyncSource* m_dataSyncSource;
    
    public unsafe CDataSyncSource(IDataSyncSource* dataSyncSource)
    {
        this.m_dataSyncSource = dataSyncSource;
    }
    
    public unsafe void ResultTimeStamp(int areaNo, ulong timeStamp, uint value, int reserved)
    {
        // Copied to a local once so that the null check and the native call both use the same
        // pointer value.
        IDataSyncSource* dataSyncSource = this.m_dataSyncSource;
        if (dataSyncSource != null)
        {
            NativeModule.IDataSyncSource_ResultTimeStamp(dataSyncSource, areaNo, timeStamp, value, reserved);
        }
    }
    
    public unsafe void ReadyForStoredData(int areaNo, byte[] data, int result)
    {
        IDataSyncSource* dataSyncSource = this.m_dataSyncSource;
        if (dataSyncSource != null)
        {
            NativeModule.IDataSyncSource_ReadyForStoredData(dataSyncSource, areaNo, data, result);
        }
    }
    
    /// <summary>
    /// With no source this returns null, not an empty array, so callers must handle null as well as
    /// the native result.
    /// </summary>
    public unsafe byte[] RequireStoredData(int areaNo, int index)
    {
        IDataSyncSource* dataSyncSource = this.m_dataSyncSource;
        if (dataSyncSource == null)
        {
            return null;
        }
        return NativeModule.IDataSyncSource_RequireStoredData(dataSyncSource, areaNo, index);
    }
    
    /// <summary>
    /// A missing source yields timestamp 0, which a caller cannot tell apart from a real zero
    /// timestamp returned by the native side.
    /// </summary>
    public unsafe ulong RequireTimeStamp(int areaNo, int index)
    {
        IDataSyncSource* dataSyncSource = this.m_dataSyncSource;
        if (dataSyncSource == null)
        {
            return 0;
        }
        return NativeModule.IDataSyncSource_RequireTimeStamp(dataSyncSource, areaNo, index);
    }
    
    public unsafe void NotifySendStoredData(int areaNo, int result)
    {
        IDataSyncSource* dataSyncSource = this.m_dataSyncSource;
        if (dataSyncSource != null)
        {
            NativeModule.IDataSyncSource_NotifySendStoredData(dataSyncSource, areaNo, result);
        }
    }
    
    public unsafe void WroteStoredData()
    {
        IDataSyncSource* dataSyncSource = this.m_dataSyncSource;
        if (dataSyncSource != null)
        {
            NativeModule.IDataSyncSource_WroteStoredData(dataSyncSource);
        }
    }
}

// CDataControlListener
internal class CDataControlListener
{
    /// <summary>
    /// Listener pointer with the same null-guarded forwarding: both Result methods do nothing while
    /// it is null.
    /// </summary>
    private unsafe IDataControlListener* m_listener;
    
    public unsafe CDataControlListener(IDataControlListener* listener)
    {
        this.m_listener = listener;
    }
    
    public unsafe void ResultEditStatus(int editStatus)
    {
        IDataControlListener* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener_ResultEditStatus(listener, editStatus);
        }
    }
    
    public unsafe void ResultPresetNo(int presetNo)
    {
        IDataControlListener* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener_ResultPresetNo(listener, presetNo);
        }
    }    
}

// CDataControlListener2
internal class CDataControlListener2
{
    private unsafe IDataControlListener2* m_listener;
    
    public unsafe CDataControlListener2(IDataControlListener2* listener)
    {
        this.m_listener = listener;
    }
    
    public unsafe void ResultMuteAll(bool mutedAll)
    {
        IDataControlListener2* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener2_ResultMuteAll(listener, mutedAll);
        }
    }
    
    /// <summary>
    /// The array goes to the native call as is; its length is not checked here.
    /// </summary>
    public unsafe void ResultFrontMute(bool[] frontMute)
    {
        IDataControlListener2* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener2_ResultFrontMute(listener, frontMute);
        }
    }
    
    public unsafe void ResultCCStatus(bool[] ccStatus)
    {
        IDataControlListener2* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener2_ResultCCStatus(listener, ccStatus);
        }
    }
    
    public unsafe void ResultFANStatus(bool fan)
    {
        IDataControlListener2* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener2_ResultFANStatus(listener, fan);
        }
    }
    
    public unsafe void ResultFrontLock(bool locked)
    {
        IDataControlListener2* listener = this.m_listener;
        if (listener != null)
        {
            NativeModule.IDataControlListener2_ResultFrontLock(listener, locked);
        }
    }
}

// CDataEditSource
internal class CDataEditSource
{
    /// <summary>
    /// While this pointer is null, both Create methods return an empty array and both Result
    /// methods do nothing.
    /// </summary>
    private unsafe IDataEditSource* m_dataEditSource;
    
    public unsafe CDataEditSource(IDataEditSource* dataEditSource)
    {
        this.m_dataEditSource = dataEditSource;
    }
    
    /// <summary>
    /// Unlike RequireStoredData, a missing source gives an empty array here rather than null.
    /// </summary>
    public unsafe byte[] CreateQueryData(int address)
    {
        IDataEditSource* dataEditSource = this.m_dataEditSource;
        if (dataEditSource == null)
        {
            return new byte[0];
        }
        return NativeModule.IDataEditSource_CreateQueryData(dataEditSource, address);
    }
    
    public unsafe void ResultQueryData(int key, byte[] data)
    {
        IDataEditSource* dataEditSource = this.m_dataEditSource;
        if (dataEditSource != null)
        {
            NativeModule.IDataEditSource_ResultQueryData(dataEditSource, key, data);
        }
    }
    
    public unsafe byte[] CreateUpdateData(int address)
    {
        IDataEditSource* dataEditSource = this.m_dataEditSource;
        if (dataEditSource == null)
        {
            return new byte[0];
        }
        return NativeModule.IDataEditSource_CreateUpdateData(dataEditSource, address);
    }
    
    public unsafe void ResultSendData(int key)
    {
        IDataEditSource* dataEditSource = this.m_dataEditSource;
        if (dataEditSource != null)
        {
            NativeModule.IDataEditSource_ResultSendData(dataEditSource, key);
        }
    }
}

// CDataStoreSource
internal class CDataStoreSource
{
    /// <summary>
    /// Captured once at construction; CreateData encodes them afresh on every call, so each call
    /// returns a new 9-byte array.
    /// </summary>
    private int m_presetNo;
    private uint m_highDateTime;
    private uint m_lowDateTime;
    
    public CDataStoreSource(int presetNo, uint highDateTime, uint lowDateTime)
    {
        this.m_presetNo = presetNo;
        this.m_highDateTime = highDateTime;
        this.m_lowDateTime = lowDateTime;
    }
    
    /// <summary>
    /// The preset number byte, then the high and the low time word, big-endian like the rest of
    /// the wire: 9 bytes.
    /// </summary>
    public byte[] CreateData(int index)
    {
        // Example: presetNo 5, high 0x01D2A3B4 and low 0x00000010 give 05 01 D2 A3 B4 00 00 00 10.
        // A presetNo above 255 keeps only its low byte, so 260 is written as 4.
        return new byte[]
        {
            (byte)this.m_presetNo,
            (byte)(this.m_highDateTime >> 24), (byte)(this.m_highDateTime >> 16), (byte)(this.m_highDateTime >> 8), (byte)this.m_highDateTime,
            (byte)(this.m_lowDateTime >> 24), (byte)(this.m_lowDateTime >> 16), (byte)(this.m_lowDateTime >> 8), (byte)this.m_lowDateTime,
        };
    }
}

// CPresetNoSource
internal class CPresetNoSource
{
    private int m_presetNo;
    
    public CPresetNoSource(int presetNo)
    {
        this.m_presetNo = presetNo;
    }
            
    /// <summary>
    /// Requests a one-byte buffer from SourceData.Create and lets the private writer below fill it.
    /// The result has length 1, or length 0 if the writer declines.
    /// </summary>
    public unsafe byte[] CreateData(int index)
    {
        return SourceData.Create(this.CreateData, 1);
    }

    
    /// <summary>
    /// Writes the preset number as one signed byte, keeping only its low 8 bits. For example, 200
    /// is stored as -56, whose bit pattern 0xC8 is the same as unsigned 200.
    /// </summary>
    private unsafe int CreateData(byte* data, int maxLength)
    {  
        // Returning 0 makes SourceData.Create shrink the array to empty. With the size of 1
        // requested above, this branch is not taken.
        if (maxLength < 1)
        {
            return 0;
        }
        
        *(sbyte*)data = (sbyte)this.m_presetNo;
        return 1;
    }
}

// CPCConnectionSource
internal class CPCConnectionSource
{        
    private int m_pcConnection;
    
    public CPCConnectionSource(int pcConnection)
    {
        this.m_pcConnection = pcConnection;
    }
    
    public unsafe byte[] CreateData(int index)
    {
        return SourceData.Create(this.CreateData, 1);
    }
    
    /// <summary>
    /// Uses the same one-byte encoding as CPresetNoSource: the low 8 bits of the value, returning
    /// 1, or 0 when maxLength is below 1.
    /// </summary>
    private unsafe int CreateData(byte* data, int maxLength)
    {
        if (maxLength < 1)
        {
            return 0;
        }
        
        *(sbyte*)data = (sbyte)this.m_pcConnection;
        return 1;
    }    
}

// CUnitIDSource
internal class CUnitIDSource
{
    private int m_unitID;
    
    public CUnitIDSource(int unitID)
    {
        this.m_unitID = unitID;
    }
    
    public unsafe byte[] CreateData(int index)
    {
        return SourceData.Create(this.CreateData, 1);
    }
    
    /// <summary>
    /// Writes the unit ID as a single truncated byte, returning 1, or 0 when maxLength is below 1.
    /// </summary>
    private unsafe int CreateData(byte* data, int maxLength)
    {
        if (maxLength < 1)
        {
            return 0;
        }
        
        *(sbyte*)data = (sbyte)this.m_unitID;
        return 1;
    }
}

// CMuteAllSource
internal class CMuteAllSource
{
    private bool m_mutedAll;
    
    public CMuteAllSource([MarshalAs(UnmanagedType.U1)]bool mutedAll)
    {
        this.m_mutedAll = mutedAll;
    }
    
    public unsafe byte[] CreateData(int index)
    {
        return SourceData.Create(this.CreateMuteAllData, 1);
    }
    
    /// <summary>
    /// Encodes the flag as 1 for muted and 0 otherwise, in one byte.
    /// </summary>
    private unsafe int CreateMuteAllData(byte* data, int maxLength)
    {
        if (maxLength < 1)
        {
            return 0;
        }
        
        *(sbyte*)data = (sbyte)(this.m_mutedAll ? 1 : 0);
        return 1;
    }
}

// CFrontMuteSource
internal class CFrontMuteSource
{    
    private bool[] m_frontMute;
    
    /// <summary>
    /// The pointer is dereferenced without a null check, so it must address at least six readable
    /// bytes.
    /// </summary>
    public unsafe CFrontMuteSource(FRONT_MUTE* frontMute)
    {
        int num;
        // Six is the fixed size used throughout this class: the constructor and the writer both
        // loop exactly six times.
        this.m_frontMute = new bool[6];
        num = 0;
        do
        {
            // Any nonzero byte counts as muted, so 0x02 and 0x01 both become true. The values are
            // copied into the array, so later changes at the pointer do not affect this object.
            this.m_frontMute[num] = *((byte*)frontMute + num) != 0;
            num = num + 1;
        }
        while (num < 6);
    }
    
    public unsafe byte[] CreateData(int index)
    {
        return SourceData.Create(this.CreateFrontMuteData, 6);
    }
    
    private unsafe int CreateFrontMuteData(byte* data, int maxLength)
    {        
        // All six bytes or nothing: a buffer shorter than six produces an empty result rather than
        // a partial one.
        if (maxLength < 6)
        {
            return 0;
        }
        
        int num;
        byte* ptr = data;
        num = 0;
        do
        {
            *(sbyte*)ptr = (sbyte)(m_frontMute[num] ? 1 : 0);
            ptr = ptr + 1;
            num = num + 1;
        }
        while (num < 6);
        
        // The pointer distance is the number of bytes written, which is 6 on this path.
        return (int)(ptr - data);
    }
}

// CFrontLockSource
internal class CFrontLockSource
{
    private bool m_frontLock;
    
    public CFrontLockSource([MarshalAs(UnmanagedType.U1)]bool locked)
    {
        this.m_frontLock = locked;
    }
    
    public unsafe byte[] CreateData(int index)
    {
        return SourceData.Create(this.CreateFrontLockData, 1);
    }

    /// <summary>
    /// Writes 1 for locked and 0 for unlocked, in one byte.
    /// </summary>
    private unsafe int CreateFrontLockData(byte* data, int maxLength)
    {
        if (maxLength < 1)
        {
            return 0;
        }
        
        *(sbyte *)data = (sbyte)(m_frontLock ? 1 : 0);
        return 1;
    }
}

// CDataEditManagerNotifier
internal class CDataEditManagerNotifier
{
    /// <summary>
    /// Native owner that receives the open, close, unit-ID and initialization events. Each Notify
    /// method forwards only while this pointer is non-null.
    /// </summary>
    private unsafe CDataEditManager* m_owner;
    
    public unsafe CDataEditManagerNotifier(CDataEditManager* owner)
    {
        this.m_owner = owner;
    }
    
    public unsafe void NotifyOpened(int status, uint cpuFirmVersion, uint dspFirmVersion, int unitID)
    {
        CDataEditManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataEditManager_OnOpened(owner, status, cpuFirmVersion, dspFirmVersion, unitID);
        }
    }
    
    public unsafe void NotifyClosed(int status)
    {
        CDataEditManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataEditManager_OnClosed(owner);
        }
    }
    
    public unsafe void NotifyUnitIDChanged(int status, int unitID)
    {
        CDataEditManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataEditManager_OnUnitIDChanged(owner, status, unitID);
        }
    }
    
    public unsafe void NotifyDataInitialized([MarshalAs(UnmanagedType.U1)]bool result)
    {
        CDataEditManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataEditManager_OnDataInitialized(owner, result);
        }
    }
}


// CDataStatusManagerNotifier
internal class CDataStatusManagerNotifier
{    
    /// <summary>
    /// Native owner that receives status events. Each method, including LoadPreset and
    /// StoreToPreset, forwards only while this pointer is non-null.
    /// </summary>
    private unsafe CDataStatusManager* m_owner;
    
    public unsafe CDataStatusManagerNotifier(CDataStatusManager* owner)
    {
        this.m_owner = owner;
    }

    public unsafe void NotifyOpened(int status)
    {
        CDataStatusManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataStatusManager_OnOpened(owner, status);
        }
    }
    
    public unsafe void NotifyClosed(int status)
    {
        CDataStatusManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataStatusManager_OnClosed(owner);
        }
    }
    
    public unsafe void NotifyFrontLock([MarshalAs(UnmanagedType.U1)]bool locked)
    {
        CDataStatusManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataStatusManager_OnFrontLock(owner, locked);
        }
    }
    
    public unsafe void LoadPreset(int presetNo)
    {
        CDataStatusManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataStatusManager_OnLoadPreset(owner, presetNo);
        }
    }
    
    public unsafe void StoreToPreset(int presetNo)
    {
        CDataStatusManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataStatusManager_OnStoreToPreset(owner, presetNo);
        }
    }
    
    public unsafe void ParamChanged(int command, int chArea, int channel, int offset)
    {
        CDataStatusManager* owner = this.m_owner;
        if (owner != null)
        {
            NativeModule.CDataStatusManager_OnParamChanged(owner, command, chArea, channel, offset);
        }
    }
}


// The managed form of the sources' CreateData, as the managers call it: an array filled through
// the written byte* form.
internal unsafe delegate int DataWriter(byte* data, int maxLength);

/// <summary>
/// Turns the pointer-based writers into managed arrays; the writer's return value decides the final
/// array length.
/// </summary>
internal static class SourceData
{
    internal static unsafe byte[] Create(DataWriter write, int maxLength)
    {
        // A maxLength of 0 yields an empty array. The writers here check maxLength before touching
        // the buffer, so they return 0 without writing.
        byte[] buffer = new byte[maxLength];
        int length;
        // The array is pinned only while the writer runs, so the byte* must not be kept after the
        // call returns.
        fixed (byte* data = buffer)
        {
            length = write(data, maxLength);
        }
        // Trims the array to the reported count. For example, maxLength 6 with a return of 6
        // leaves the array unchanged, and a return of 0 leaves it empty. A return larger than
        // maxLength would grow the array with zero bytes.
        System.Array.Resize(ref buffer, length);
        return buffer;
    }
}

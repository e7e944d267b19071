// The native host's types as Module1 and CDataBus.cs read them: 32-bit layouts in which every
// pointer is a 4-byte cell. The host interfaces are objects the host hands over, holding the
// host's function pointers in the order of their methods; each function takes the interface
// object first, like a C++ method its object.
using System;
using System.Runtime.InteropServices;

/// <summary>Offset 0: the observer of the last call; offset 4: the TCPIPSetting root.</summary>
internal struct CTCPIPSetting
{
    public int observer;
    public int setting;
}

/// <summary>Offset 0: the host's observer; 4, 8 and 12: the three DataEditManager roots.</summary>
internal struct CDataEditManager
{
    public int observer;
    public int paramManager;
    public int controlManager;
    public int syncManager;
}

/// <summary>Offset 4: the DataStatusManager root; offset 12: the host's observer.</summary>
internal struct CDataStatusManager
{
    public int reserved;
    public int manager;
    public int reserved2;
    public int observer;
}

/// <summary>Offset 0: the TCPIPSettingInfo root (adaptee); offset 4: the error code.</summary>
internal struct CBrowseElement
{
    public int adaptee;
    public int error;
}

/// <summary>MFC's 32-bit CPtrList: vtable, head, tail, count (12), free list, blocks, block size.</summary>
internal struct CPtrList
{
    public int vtable;
    public int pNodeHead;
    public int pNodeTail;
    public int nCount;
    public int pNodeFree;
    public int pBlocks;
    public int nBlockSize;

    /// <summary>A list node: next, previous, data (offset 8).</summary>
    internal struct CNode
    {
        public int pNext;
        public int pPrev;
        public int data;
    }
}

/// <summary>The typed list of CBrowseElement pointers (a CPtrList).</summary>
internal struct CBrowseElementPtrList
{
    public CPtrList list;
}

/// <summary>A typed pointer list (a CPtrList).</summary>
internal struct CTypedPtrList
{
    public CPtrList list;
}

/// <summary>The typed list plus, at offset 28, whether it owns (destroys) its elements.</summary>
internal struct CBrowseElementList
{
    public CBrowseElementPtrList list;
    public byte ownsElements;
}

/// <summary>A list position: the node itself.</summary>
internal struct __POSITION
{
}

internal struct CStringList
{
    public CPtrList list;
}

internal struct AFX_MODULE_STATE
{
}

/// <summary>One byte a front output, nonzero for muted.</summary>
internal unsafe struct FRONT_MUTE
{
    public fixed byte output[6];
}

/// <summary>GCHandle cell of a TCPIPSettingInfo.</summary>
internal struct SettingInfoRoot
{
    public int handle;
}

/// <summary>GCHandle cell of a DataEditManager.</summary>
internal struct EditManagerRoot
{
    public int handle;
}

/// <summary>GCHandle cell of a DataStatusManager.</summary>
internal struct StatusManagerRoot
{
    public int handle;
}

/// <summary>GCHandle cell of a TCPIPSetting.</summary>
internal struct SettingRoot
{
    public int handle;
}

namespace ATL
{
    /// <summary>A CString: its text pointer.</summary>
    internal struct CStringT
    {
        public int m_pszData;
    }

    /// <summary>A CString seen read-only: its text pointer.</summary>
    internal struct CSimpleStringT
    {
        public int m_pszData;
    }
}

// -- the host's interfaces

internal struct IObserverTCPIPSetting
{
    public IntPtr OnResultSearch;           // void (self, int resultCode, int errorCode)
    public IntPtr OnResultRemove;           // void (self, int resultCode, int errorCode)
}

internal struct IObserverEditData
{
    public IntPtr OnOpened;                 // void (self, int status, uint cpuFirmVersion, uint dspFirmVersion, int unitID)
    public IntPtr OnClosed;                 // void (self)
    public IntPtr OnUnitIDChanged;          // void (self, int status, int unitID)
    public IntPtr OnDataInitialized;        // void (self, bool result)
}

internal struct IObserverStatusData
{
    public IntPtr OnOpened;                 // void (self, int status)
    public IntPtr OnClosed;                 // void (self)
    public IntPtr OnFrontLock;              // void (self, bool locked)
    public IntPtr OnLoadPreset;             // void (self, int presetNo)
    public IntPtr OnStoreToPreset;          // void (self, int presetNo)
    public IntPtr OnParamChanged;           // void (self, int command, int chArea, int channel, int offset)
}

internal struct IDataControlListener
{
    public IntPtr ResultEditStatus;         // void (self, int editStatus)
    public IntPtr ResultPresetNo;           // void (self, int presetNo)
}

internal struct IDataControlListener2
{
    public IntPtr ResultMuteAll;            // void (self, bool mutedAll)
    public IntPtr ResultFrontMute;          // void (self, byte* flags, int count)
    public IntPtr ResultCCStatus;           // void (self, byte* flags, int count)
    public IntPtr ResultFANStatus;          // void (self, bool fan)
    public IntPtr ResultFrontLock;          // void (self, bool locked)
}

internal struct IDataSyncSource
{
    public IntPtr ResultTimeStamp;          // void (self, int areaNo, ulong timeStamp, uint value, int reserved)
    public IntPtr ReadyForStoredData;       // void (self, int areaNo, byte* data, int length, int result)
    public IntPtr RequireStoredData;        // int (self, int areaNo, int index, byte* data, int maxLength): bytes written
    public IntPtr RequireTimeStamp;         // ulong (self, int areaNo, int index)
    public IntPtr NotifySendStoredData;     // void (self, int areaNo, int result)
    public IntPtr WroteStoredData;          // void (self)
}

internal struct IDataEditSource
{
    public IntPtr CreateQueryData;          // int (self, int address, byte* data, int maxLength): bytes written
    public IntPtr ResultQueryData;          // void (self, int key, byte* data, int length)
    public IntPtr CreateUpdateData;         // int (self, int address, byte* data, int maxLength): bytes written
    public IntPtr ResultSendData;           // void (self, int key)
}

/*
 * Bridges native structures, laid out as raw 32-bit fields, to managed network objects. Each
 * managed object (TCPIPSetting, TCPIPSettingInfo, DataEditManager, DataStatusManager) is reached
 * through a 4-byte native block that holds a GCHandle value. Create*Ref allocates the block with
 * @new, fills in the handle and writes the block address into a caller slot; the *Get methods read
 * the target back; Delete*Ref frees the handle, deletes the block and zeroes the slot. Native
 * wrapper structs keep these block pointers at fixed offsets, and their methods read the offset,
 * fetch the managed object and forward the call, often wrapping native listener pointers in
 * managed objects whose methods become callbacks. Every pointer and handle value is stored as an
 * int, so the layout assumes 32-bit pointers.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Runtime;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics;
using MELDARIA.NetworkConfig;
using MELDARIA.SP3Network;
using MELDARIA.DPSP3CommManager;

internal partial class Module1 {
	/// <summary>
	/// The imported list routines use thiscall with the list pointer as the instance argument; the
	/// browse element list helpers below cast their typed lists to CPtrList* to reach them.
	/// </summary>
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe CPtrList* PtrListConstruct(CPtrList* list,
		int
		blockSize);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* PtrListRemoveHead(CPtrList* list);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe __POSITION* PtrListAddTail(CPtrList* list,
		void* newElement);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void PtrListDestruct(CPtrList* list);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void FreeMemory(void* memory);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* memory);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT*
		str);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void StringDestruct(ATL.CStringT*
		str);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void AfxThrowInvalidArgException();
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringAssign(ATL.CStringT*
		str,
		char* text);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringT* StringConstruct(ATL.CStringT*
		str,
		char* text);
	/// <summary>
	/// Returns raw native memory of the given byte count; the Create*Ref methods request 4 bytes,
	/// exactly one int-sized handle slot.
	/// </summary>
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(uint
		size);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memcpy(void* destination,
		void* source,
		uint
		count);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe char* StringGetText(ATL.CSimpleStringT*
		str);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe __POSITION* StringListAddTail(CStringList* list,
		char* text);
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe AFX_MODULE_STATE* AfxGetModuleState();
	[DllImport(NativeHostLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* LocalFree(void* memory);
	/// <summary>
	/// A browse element is two ints: offset 0 holds the adaptee pointer, a SettingInfoRoot block
	/// whose handle targets a TCPIPSettingInfo, and offset 4 holds an error code that starts at 0.
	/// The adaptee pointer is truncated to int when stored.
	/// </summary>
	internal static unsafe CBrowseElement* BrowseElementConstruct(CBrowseElement* s,
		void*
		adptee)
	{
		*(int*) s = (int) adptee;
		*(int*)((IntPtr) s + 4) = 0;
		return s;
	}
	/// <summary>
	/// The element owns its adaptee block: a non-zero slot is released through
	/// DeleteSettingInfoRef, which frees the handle and deletes the block, and the slot is zeroed
	/// so a second call does nothing.
	/// </summary>
	internal static unsafe void BrowseElementDestruct(CBrowseElement* s)
	{
		if (*(int*) s != 0)
		{
			DeleteSettingInfoRef((void**) s);
			*(int*) s = 0;
		}
	}
	/// <summary>
	/// Returns the raw adaptee block pointer, which callers pass to SettingInfoRootGet or
	/// GetSettingInfo to reach the TCPIPSettingInfo.
	/// </summary>
	internal static unsafe void* BrowseElementGetAdaptee(CBrowseElement* s)
	{
		return (void*) *(int*) s;
	}
	/// <summary>
	/// Each IP getter follows the adaptee's handle to the TCPIPSettingInfo and converts one of its
	/// IPAddress properties to a uint through IPHelper.GetValueOfIPAddress; nothing is cached, so
	/// every call reflects the current object.
	/// </summary>
	internal static unsafe uint BrowseElementGetIPAddress(CBrowseElement* s)
	{
		return (uint)MELDARIA.WPFHelper.IPHelper.GetValueOfIPAddress(Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).HostAddress);
	}
	internal static unsafe uint BrowseElementGetDefaultGateway(CBrowseElement* s)
	{
		return (uint)MELDARIA.WPFHelper.IPHelper.GetValueOfIPAddress(Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).DefaultGW);
	}
	internal static unsafe uint BrowseElementGetNICAddress(CBrowseElement* s)
	{
		return (uint)MELDARIA.WPFHelper.IPHelper.GetValueOfIPAddress(Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).NICAddress);
	}
	internal static unsafe uint BrowseElementGetNICSubnetMask(CBrowseElement* s)
	{
		return (uint)MELDARIA.WPFHelper.IPHelper.GetValueOfIPAddress(Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).NICIPv4Mask);
	}
	internal static unsafe void BrowseElementSetIPSetting(CBrowseElement* s,
		uint
		nIPAddress,
		uint
		nSubnetMask,
		uint
		nDefaultGateway)
	{
		TCPIPSettingInfo info = Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s);
		// Each uint arrives with the first octet in its high byte, as the getters return it, so it
		// is byte-swapped and masked to 32 bits for the IPAddress(long) constructor, which reads
		// the first octet from the low byte. On a little-endian host, 0xC0A8010A becomes
		// 0x0A01A8C0, which is 192.168.1.10.
		info.HostAddress = new IPAddress(unchecked(IPAddress.HostToNetworkOrder(unchecked((int) nIPAddress)) & uint.MaxValue));
		info.SubnetMask = new IPAddress(unchecked(IPAddress.HostToNetworkOrder(unchecked((int) nSubnetMask)) & uint.MaxValue));
		info.DefaultGW = new IPAddress(unchecked(IPAddress.HostToNetworkOrder(unchecked((int) nDefaultGateway)) & uint.MaxValue));
	}
	/// <summary>
	/// The firmware versions, the MAC address and the wide-area flag pass straight through to the
	/// matching TCPIPSettingInfo properties; only the CPU version has a getter here.
	/// </summary>
	internal static unsafe uint BrowseElementGetCPUFirmVersion(CBrowseElement* s)
	{
		return Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).CPUFirmVersionNo;
	}
	internal static unsafe void BrowseElementSetCPUFirmVersion(CBrowseElement* s,
		uint
		nVersion)
	{
		Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).CPUFirmVersionNo = nVersion;
	}
	internal static unsafe void BrowseElementSetDSPFirmVersion(CBrowseElement* s,
		uint
		nVersion)
	{
		Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).DSPFirmVersionNo = nVersion;
	}
	internal static unsafe ulong BrowseElementGetMACAddress(CBrowseElement* s)
	{
		return Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).MACAddress;
	}
	internal static unsafe void BrowseElementSetMACAddress(CBrowseElement* s,
		ulong nMACAddress)
	{
		Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).MACAddress = nMACAddress;
	}
	/// <summary>
	/// UnitID is an int on the managed side, and the unchecked casts keep the bit pattern in both
	/// directions, so device ID 0xFFFFFFFF is stored as -1 and read back as 0xFFFFFFFF.
	/// </summary>
	internal static unsafe uint BrowseElementGetDeviceID(CBrowseElement* s)
	{
		return unchecked((uint) Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).UnitID);
	}
	internal static unsafe void BrowseElementSetDeviceID(CBrowseElement* s,
		uint
		nDeviceID)
	{
		Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).UnitID = unchecked((int) nDeviceID);
	}
	/// <summary>
	/// Compares all 64 bits with the stored MACAddress, so any bits above the low 48 must match as
	/// well.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BrowseElementIsMACAddress(CBrowseElement* s,
		ulong nMACAddress)
	{
		return Module1.BrowseElementGetMACAddress(s) == nMACAddress;
	}
	/// <summary>
	/// Reports a MAC address only when the stored value differs from 0xFFFFFFFFFFFF, the value with
	/// all 48 MAC bits set; zero counts as present.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BrowseElementHasMACAddress(CBrowseElement* s)
	{
		return Module1.BrowseElementGetMACAddress(s) != 0xFFFFFFFFFFFFul;
	}
	internal static unsafe void BrowseElementSetWideArea(CBrowseElement* s,
		[MarshalAs(UnmanagedType.U1)]
		bool bWideArea)
	{
		Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).IsWideArea = bWideArea;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BrowseElementIsWideArea(CBrowseElement* s)
	{
		return Module1.SettingInfoRootGet((SettingInfoRoot*) *(int*) s).IsWideArea;
	}
	/// <summary>
	/// The error code at offset 4 is independent of the adaptee; BrowseElementConstruct zeroes it
	/// and only BrowseElementSetError changes it.
	/// </summary>
	internal static unsafe int BrowseElementGetError(CBrowseElement* s)
	{
		return *(int*)((IntPtr) s + 4);
	}
	internal static unsafe void BrowseElementSetError(CBrowseElement* s,
		int
		error)
	{
		*(int*)((IntPtr) s + 4) = error;
	}
	/// <summary>
	/// Both overloads only forward to PtrListDestruct with the list cast to its CPtrList base; no
	/// element is destructed or deleted here.
	/// </summary>
	internal static unsafe void TypedPtrListDestruct(CBrowseElementPtrList*
		s)
	{
		PtrListDestruct((CPtrList*) s);
	}
	internal static unsafe void TypedPtrListDestruct(CTypedPtrList*
		s)
	{
		PtrListDestruct((CPtrList*) s);
	}
	/// <summary>
	/// Empties a browse element list by removing heads until the count at offset 12 reaches 0. The
	/// byte at offset 28 decides ownership: when it is 1, each removed non-null element is
	/// destructed, which releases its adaptee, and then deleted; otherwise the pointers are only
	/// dropped from the list. An empty list is left as it is.
	/// </summary>
	internal static unsafe void BrowseElementListRemoveAll(CBrowseElementList* s)
	{
		// The count is read through a pointer so that each loop test sees the value
		// PtrListRemoveHead has just updated.
		int* count = (int*)((IntPtr) s + 12);
		if (*(byte*)((IntPtr) s + 28) == 1)
		{
			CBrowseElement* element = null;
			while (*count != 0)
			{
				element = (CBrowseElement*) Module1.PtrListRemoveHead((CPtrList*) s);
				if (element != null)
				{
					Module1.BrowseElementDestruct(element);
					Module1.delete(element);
				}
			}
		}
		else
		{
			while (*count != 0)
			{
				Module1.PtrListRemoveHead((CPtrList*) s);
			}
		}
	}
	/// <summary>
	/// Replaces the contents of s with those of source. s is emptied first under its own ownership
	/// rule, then source's pointers move head to tail, keeping their order and leaving source
	/// empty; moved elements are neither copied nor destructed. Example: source [A,B] and s [C] end
	/// as s [A,B] and source [], with C destructed and deleted only if the ownership byte of s is
	/// 1.
	/// </summary>
	internal static unsafe void BrowseElementListMoveFrom(CBrowseElementList* s,
		CBrowseElementList*
		source)
	{
		Module1.BrowseElementListRemoveAll(s);
		CBrowseElement* element = null;
		int* count = (int*)((IntPtr) source + 12);
		while (*count != 0)
		{
			element = (CBrowseElement*) Module1.PtrListRemoveHead((CPtrList*) source);
			Module1.PtrListAddTail((CPtrList*) s, element);
		}
	}
	/// <summary>
	/// Appends the element pointer itself, with no copy, and returns the new node position.
	/// </summary>
	internal static unsafe __POSITION* BrowseElementListAddTail(CBrowseElementPtrList* s,
		CBrowseElement*
		newElement)
	{
		return Module1.PtrListAddTail((CPtrList*) s, newElement);
	}
	/// <summary>
	/// Releases a SettingInfoRoot block referenced from *pref: the GCHandle is freed first, then
	/// the 4-byte block is deleted and the slot is zeroed. A zero slot is left alone, so repeating
	/// the call does nothing.
	/// </summary>
	internal static unsafe void DeleteSettingInfoRef(void** pref)
	{
		SettingInfoRoot* root;
		uint address = (uint)(*(int*) pref);
		if (address != 0u)
		{
			root = (SettingInfoRoot*) address;
			Module1.SettingInfoRootFree(root);
			Module1.delete(root);
			*(int*) pref = 0;
		}
	}
	/// <summary>
	/// Same as SettingInfoRootGet but takes an untyped pointer, such as the one returned by
	/// BrowseElementGetAdaptee.
	/// </summary>
	internal static unsafe TCPIPSettingInfo GetSettingInfo(void*
		pref)
	{
		return Module1.SettingInfoRootGet((SettingInfoRoot*) pref);
	}
	/// <summary>
	/// Freeing the handle drops this block's reference to the TCPIPSettingInfo; the int slot is
	/// zeroed afterwards.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void SettingInfoRootFree(SettingInfoRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Free();
		*(int*) s = 0;
	}
	/// <summary>
	/// Rebuilds a GCHandle from the int at offset 0 and casts its target; the block must have been
	/// filled by SettingInfoRootConstruct and SettingInfoRootSet and not yet freed.
	/// </summary>
	[SecuritySafeCritical]
	internal static unsafe TCPIPSettingInfo SettingInfoRootGet(SettingInfoRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		return (TCPIPSettingInfo) handle.Target;
	}
	/// <summary>
	/// Steps forward through a native pointer list: *rPosition is the current node, it is advanced
	/// to that node's pNext, and the address of the node's data slot at offset 8 is returned. A
	/// null position is passed to AfxThrowInvalidArgException before any node is read; after the
	/// last node, *rPosition becomes null.
	/// </summary>
	internal static unsafe void** PtrListGetNext(CPtrList* s,
		__POSITION**
		rPosition)
	{
		CPtrList.CNode* pNode = (CPtrList.CNode*) *(int*) rPosition;
		if (pNode == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		*(int*) rPosition = (int) pNode->pNext;
		return (void**)((IntPtr) pNode + 8);
	}
	/// <summary>
	/// CDataEditManager holds three EditManagerRoot pointers at offsets 4, 8 and 12. Disconnect and
	/// IsConnected use only the one at offset 12, and a zero slot makes Disconnect do nothing.
	/// </summary>
	internal static unsafe void DataEditManagerDisconnect(CDataEditManager* s)
	{
		uint manager = (uint)(*(int*)((IntPtr) s + 12));
		if (manager != 0u)
		{
			Module1.EditManagerRootGet((EditManagerRoot*) manager).Disconnect(true);
		}
	}
	/// <summary>
	/// The calls on the offset 8 manager share one pattern: when the slot is zero nothing happens
	/// and no callback runs; otherwise the native listener, or the value, is wrapped in a fresh
	/// managed object whose methods are passed to the manager as delegates.
	/// </summary>
	internal static unsafe void DataEditManagerQueryRemoteInfo(CDataEditManager* s,
		IDataControlListener*
		listener)
	{
		if (*(int*)((IntPtr) s + 8) != 0)
		{
			// Both result delegates come from one wrapper, so both report through the same native
			// listener.
			CDataControlListener dataControlListener = new CDataControlListener(listener);
			Action<int> resultEditStatus = dataControlListener.ResultEditStatus;
			Action<int> resultPresetNo = dataControlListener.ResultPresetNo;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 8)).QueryRemoteInfo(resultEditStatus, resultPresetNo);
		}
	}
	internal static unsafe void DataEditManagerQueryEditStatus(CDataEditManager* s,
		IDataControlListener*
		listener)
	{
		if (*(int*)((IntPtr) s + 8) != 0)
		{
			CDataControlListener dataControlListener = new CDataControlListener(listener);
			Action<int> useraction = dataControlListener.ResultEditStatus;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 8)).QueryEditStatus(useraction);
		}
	}
	internal static unsafe void DataEditManagerQueryPresetNo(CDataEditManager* s,
		IDataControlListener*
		listener)
	{
		if (*(int*)((IntPtr) s + 8) != 0)
		{
			CDataControlListener dataControlListener = new CDataControlListener(listener);
			Action<int> useraction = dataControlListener.ResultPresetNo;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 8)).QueryPresetNo(useraction);
		}
	}
	/// <summary>
	/// Works like DataEditManagerQueryRemoteInfo but uses the second listener interface with five
	/// callbacks; GetDataEditManager reads the same handle that EditManagerRootGet does.
	/// </summary>
	internal static unsafe void DataEditManagerQueryRemoteInfo2(CDataEditManager* s,
		IDataControlListener2*
		listener)
	{
		if (*(int*)((IntPtr) s + 8) != 0)
		{
			CDataControlListener2 dataControlListener = new CDataControlListener2(listener);
			Action<bool> resultMuteAll = dataControlListener.ResultMuteAll;
			Action<bool[]> resultFrontMute = dataControlListener.ResultFrontMute;
			Action<bool[]> resultCCStatus = dataControlListener.ResultCCStatus;
			Action<bool> resultFANStatus = dataControlListener.ResultFANStatus;
			Action<bool> resultFrontLock = dataControlListener.ResultFrontLock;
			Module1.GetDataEditManager((void*) *(int*)((IntPtr) s + 8)).QueryRemoteInfo2(resultMuteAll, resultFrontMute, resultCCStatus, resultFANStatus, resultFrontLock);
		}
	}
	/// <summary>
	/// The preset number is captured in a CPresetNoSource, and the manager receives its CreateData
	/// method, which produces a byte array from an int argument.
	/// </summary>
	internal static unsafe void DataEditManagerUpdatePresetNo(CDataEditManager* s,
		int
		presetNo)
	{
		int manager = *(int*)((IntPtr) s + 8);
		if (manager != 0)
		{
			CPresetNoSource presetNoSource = new CPresetNoSource(presetNo);
			Func<int, byte[]> createData = presetNoSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).UpdatePresetNo(createData);
		}
	}
	/// <summary>
	/// Reuses CPresetNoSource for the compare target, so its data is built the same way as a preset
	/// number.
	/// </summary>
	internal static unsafe void DataEditManagerUpdateCompareTarget(CDataEditManager* s,
		int
		compareTarget)
	{
		int manager = *(int*)((IntPtr) s + 8);
		if (manager != 0)
		{
			CPresetNoSource presetNoSource = new CPresetNoSource(compareTarget);
			Func<int, byte[]> createData = presetNoSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).UpdateCompareTarget(createData);
		}
	}
	/// <summary>
	/// Both time halves go to CDataStoreSource unchanged, together with the preset number.
	/// </summary>
	internal static unsafe void DataEditManagerExecuteStore(CDataEditManager* s,
		int
		presetNo,
		uint
		highDateTime,
		uint
		lowDateTime)
	{
		int manager = *(int*)((IntPtr) s + 8);
		if (manager != 0)
		{
			CDataStoreSource dataStoreSource = new CDataStoreSource(presetNo, highDateTime, lowDateTime);
			Func<int, byte[]> createData = dataStoreSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).ExecuteStore(createData);
		}
	}
	internal static unsafe void DataEditManagerUpdateMuteAll(CDataEditManager* s,
		[MarshalAs(UnmanagedType.U1)]
		bool mutedAll)
	{
		int manager = *(int*)((IntPtr) s + 8);
		if (manager != 0)
		{
			CMuteAllSource muteAllSource = new CMuteAllSource(mutedAll);
			Func<int, byte[]> createData = muteAllSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).UpdateMuteAll(createData);
		}
	}
	/// <summary>
	/// The FRONT_MUTE pointer is passed to CFrontMuteSource as it is, with no copy made here.
	/// </summary>
	internal static unsafe void DataEditManagerUpdateFrontMute(CDataEditManager* s,
		FRONT_MUTE*
		frontMute)
	{
		int manager = *(int*)((IntPtr) s + 8);
		if (manager != 0)
		{
			CFrontMuteSource frontMuteSource = new CFrontMuteSource(frontMute);
			Func<int, byte[]> createData = frontMuteSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).UpdateFrontMute(createData);
		}
	}
	internal static unsafe void DataEditManagerUpdateFrontLock(CDataEditManager* s,
		[MarshalAs(UnmanagedType.U1)]
		bool locked)
	{
		int manager = *(int*)((IntPtr) s + 8);
		if (manager != 0)
		{
			CFrontLockSource frontLockSource = new CFrontLockSource(locked);
			Func<int, byte[]> createData = frontLockSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).UpdateFrontLock(createData);
		}
	}
	/// <summary>
	/// Stored-data synchronization uses the manager at offset 12; each call wraps the native
	/// IDataSyncSource in a new CDataSyncSource and passes the matching methods as callbacks.
	/// </summary>
	internal static unsafe void DataEditManagerQueryTimeStamp(CDataEditManager* s,
		IDataSyncSource*
		dataSyncSource,
		int
		areaNo)
	{
		if (*(int*)((IntPtr) s + 12) != 0)
		{
			CDataSyncSource syncSource = new CDataSyncSource(dataSyncSource);
			Action<int, ulong, uint, int> resultTimeStamp = syncSource.ResultTimeStamp;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 12)).QueryTimeStamp(areaNo, resultTimeStamp);
		}
	}
	internal static unsafe void DataEditManagerDownloadStoredData(CDataEditManager* s,
		IDataSyncSource*
		dataSyncSource,
		int
		areaNo,
		[MarshalAs(UnmanagedType.U1)]
		bool isFinal)
	{
		if (*(int*)((IntPtr) s + 12) != 0)
		{
			CDataSyncSource syncSource = new CDataSyncSource(dataSyncSource);
			Action<int, byte[], int> readyForStoredData = syncSource.ReadyForStoredData;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 12)).DownloadStoredData(areaNo, readyForStoredData, isFinal);
		}
	}
	/// <summary>
	/// Upload supplies three callbacks: two keyed by a pair of ints that return the stored bytes
	/// and a 64-bit time stamp, and an Action&lt;int, int&gt; for send notification. isFinal is
	/// forwarded unchanged.
	/// </summary>
	internal static unsafe void DataEditManagerUploadStoredData(CDataEditManager* s,
		IDataSyncSource*
		dataSyncSource,
		int
		areaNo,
		[MarshalAs(UnmanagedType.U1)]
		bool isFinal)
	{
		if (*(int*)((IntPtr) s + 12) != 0)
		{
			CDataSyncSource syncSource = new CDataSyncSource(dataSyncSource);
			Func<int, int, byte[]> requireStoredData = syncSource.RequireStoredData;
			Func<int, int, ulong> requireTimeStamp = syncSource.RequireTimeStamp;
			Action<int, int> notifySendStoredData = syncSource.NotifySendStoredData;
			Module1.GetDataEditManager((void*) *(int*)((IntPtr) s + 12)).UploadStoredData(areaNo, requireStoredData, requireTimeStamp, notifySendStoredData, isFinal);
		}
	}
	internal static unsafe void DataEditManagerCommitStoredData(CDataEditManager* s,
		IDataSyncSource*
		dataSyncSource)
	{
		if (*(int*)((IntPtr) s + 12) != 0)
		{
			CDataSyncSource syncSource = new CDataSyncSource(dataSyncSource);
			Action wroteStoredData = syncSource.WroteStoredData;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 12)).CommitStoredData(wroteStoredData);
		}
	}
	/// <summary>
	/// Parameter access uses the manager at offset 4; pmOrder and address are forwarded unchanged,
	/// and CDataEditSource methods build the outgoing data and receive the results.
	/// </summary>
	internal static unsafe void DataEditManagerQueryParam(CDataEditManager* s,
		IDataEditSource*
		dataEditSource,
		int
		pmOrder,
		int
		address)
	{
		if (*(int*)((IntPtr) s + 4) != 0)
		{
			CDataEditSource editSource = new CDataEditSource(dataEditSource);
			Func<int, byte[]> createQueryData = editSource.CreateQueryData;
			Action<int, byte[]> resultQueryData = editSource.ResultQueryData;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 4)).QueryParam(pmOrder, address, createQueryData, resultQueryData);
		}
	}
	internal static unsafe void DataEditManagerUpdateParam(CDataEditManager* s,
		IDataEditSource*
		dataEditSource,
		int
		pmOrder,
		int
		address)
	{
		if (*(int*)((IntPtr) s + 4) != 0)
		{
			CDataEditSource editSource = new CDataEditSource(dataEditSource);
			Func<int, byte[]> createUpdateData = editSource.CreateUpdateData;
			Action<int> resultSendData = editSource.ResultSendData;
			Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 4)).UpdateParam(pmOrder, address, createUpdateData, resultSendData);
		}
	}
	/// <summary>
	/// Returns false when the offset 12 slot is zero; otherwise the manager's Connected property
	/// decides, read through its DataCommManager type.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool DataEditManagerIsConnected(CDataEditManager* s)
	{
		uint manager = (uint)(*(int*)((IntPtr) s + 12));
		if (manager == 0u)
		{
			return false;
		}
		DataCommManager dataCommManager = Module1.EditManagerRootGet((EditManagerRoot*) manager);
		return dataCommManager.Connected;
	}
	/// <summary>
	/// Allocates a 4-byte root block, stores a fresh GCHandle in it, points the handle at a new
	/// DataEditManager and writes the block address into *pref as an int. If the constructor
	/// throws, constructed stays false and the finally block deletes the allocation.
	/// </summary>
	internal static unsafe void CreateDataEditManagerRef(void** pref)
	{
		EditManagerRoot* result;
		EditManagerRoot* ptr = (EditManagerRoot*) Module1.@new(4);
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				result = Module1.EditManagerRootConstruct(ptr);
			}
			else
			{
				result = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete(ptr);
			}
		}
		// The manager is attached only after construction, because the handle must exist before
		// its target can be set.
		Module1.EditManagerRootSet(result, new DataEditManager());
		*(int*) pref = (int) result;
	}
	/// <summary>
	/// Undoes CreateDataEditManagerRef: the handle is freed, the block is deleted and the slot is
	/// zeroed; a zero slot is ignored.
	/// </summary>
	internal static unsafe void DeleteDataEditManagerRef(void** pref)
	{
		EditManagerRoot* root;
		uint address = (uint)(*(int*) pref);
		if (address != 0u)
		{
			root = (EditManagerRoot*) address;
			Module1.EditManagerRootFree(root);
			Module1.delete(root);
			*(int*) pref = 0;
		}
	}
	internal static unsafe DataEditManager GetDataEditManager(void*
		pref)
	{
		return Module1.EditManagerRootGet((EditManagerRoot*) pref);
	}
	/// <summary>
	/// GCHandle.Alloc(null) creates a normal handle with no target, and its IntPtr value is kept as
	/// an int in the block's only field.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe EditManagerRoot* EditManagerRootConstruct(EditManagerRoot* s)
	{
		IntPtr handle = (IntPtr) GCHandle.Alloc(null);
		*(int*) s = (int) handle;
		return s;
	}
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void EditManagerRootFree(EditManagerRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Free();
		*(int*) s = 0;
	}
	/// <summary>
	/// Setting Target reuses the same handle, so the int already stored in the block stays valid.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe EditManagerRoot* EditManagerRootSet(EditManagerRoot* s,
		DataEditManager
		t)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Target = t;
		return s;
	}
	[SecuritySafeCritical]
	internal static unsafe DataEditManager EditManagerRootGet(EditManagerRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		return (DataEditManager) handle.Target;
	}
	/// <summary>
	/// CDataStatusManager keeps its StatusManagerRoot pointer at offset 4 and a native observer
	/// pointer at offset 12; this method only stores the pointer.
	/// </summary>
	internal static unsafe void DataStatusManagerSetObserver(CDataStatusManager* s,
		IObserverStatusData*
		observer)
	{
		*(int*)((IntPtr) s + 12) = (int) observer;
	}
	/// <summary>
	/// The observer slot is zeroed before Disconnect(true) is called, so it is already clear while
	/// the disconnect runs; with a zero manager slot neither step happens.
	/// </summary>
	internal static unsafe void DataStatusManagerDisconnect(CDataStatusManager* s)
	{
		uint manager = (uint)(*(int*)((IntPtr) s + 4));
		if (manager != 0u)
		{
			*(int*)((IntPtr) s + 12) = 0;
			Module1.StatusManagerRootGet((StatusManagerRoot*) manager).Disconnect(true);
		}
	}
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool DataStatusManagerIsConnected(CDataStatusManager* s)
	{
		uint manager = (uint)(*(int*)((IntPtr) s + 4));
		if (manager == 0u)
		{
			return false;
		}
		DataCommManager dataCommManager = Module1.StatusManagerRootGet((StatusManagerRoot*) manager);
		return dataCommManager.Connected;
	}
	/// <summary>
	/// Follows the same allocation and handle sequence as CreateDataEditManagerRef, with a
	/// DataStatusManager as the target.
	/// </summary>
	internal static unsafe void CreateDataStatusManagerRef(void** pref)
	{
		StatusManagerRoot* result;
		StatusManagerRoot* ptr = (StatusManagerRoot*) Module1.@new(4);
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				result = Module1.StatusManagerRootConstruct(ptr);
			}
			else
			{
				result = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete(ptr);
			}
		}
		Module1.StatusManagerRootSet(result, new DataStatusManager());
		*(int*) pref = (int) result;
	}
	/// <summary>
	/// The handle is freed, the block is deleted and the slot is zeroed; a zero slot is ignored.
	/// </summary>
	internal static unsafe void DeleteDataStatusManagerRef(void** pref)
	{
		StatusManagerRoot* root;
		uint address = (uint)(*(int*) pref);
		if (address != 0u)
		{
			root = (StatusManagerRoot*) address;
			Module1.StatusManagerRootFree(root);
			Module1.delete(root);
			*(int*) pref = 0;
		}
	}
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe StatusManagerRoot* StatusManagerRootConstruct(StatusManagerRoot* s)
	{
		IntPtr handle = (IntPtr) GCHandle.Alloc(null);
		*(int*) s = (int) handle;
		return s;
	}
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void StatusManagerRootFree(StatusManagerRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Free();
		*(int*) s = 0;
	}
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe StatusManagerRoot* StatusManagerRootSet(StatusManagerRoot* s,
		DataStatusManager
		t)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Target = t;
		return s;
	}
	[SecuritySafeCritical]
	internal static unsafe DataStatusManager StatusManagerRootGet(StatusManagerRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		return (DataStatusManager) handle.Target;
	}
	/// <summary>
	/// CTCPIPSetting is two ints: offset 0 is the current observer pointer, set to 0 here, and
	/// offset 4 is a SettingRoot block that CreateTCPIPSettingRef fills with a new TCPIPSetting.
	/// </summary>
	internal static unsafe CTCPIPSetting* TCPIPSettingConstruct(CTCPIPSetting* s)
	{
		*(int*) s = 0;
		Module1.CreateTCPIPSettingRef((void**)((IntPtr) s + 4));
		return s;
	}
	/// <summary>
	/// m_dlgResultSearch is cleared before the ref is deleted, so the TCPIPSetting no longer holds
	/// the notifier built around this native object; only the search delegate is cleared here.
	/// </summary>
	internal static unsafe void TCPIPSettingDestruct(CTCPIPSetting* s)
	{
		uint address;
		CTCPIPSetting* ptr = (CTCPIPSetting*)((IntPtr) s + 4);
		address = (uint)(*(int*) ptr);
		if (address != 0u)
		{
			Module1.SettingRootGet((SettingRoot*) address).m_dlgResultSearch = null;
			Module1.DeleteTCPIPSettingRef((void**) ptr);
		}
	}
	/// <summary>
	/// Each call overwrites the observer pointer at offset 0. The notifier delegate is created only
	/// when the setting has none, so later calls reuse the one already bound to this CTCPIPSetting
	/// pointer.
	/// </summary>
	internal static unsafe void TCPIPSettingBeginSearch(CTCPIPSetting* s,
		int
		nNICIndex,
		[MarshalAs(UnmanagedType.U1)]
		bool bAsync,
		IObserverTCPIPSetting*
		observer)
	{
		*(int*) s = (int) observer;
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		if (setting.m_dlgResultSearch == null)
		{
			CTCPIPSettingNotifier notifier = new CTCPIPSettingNotifier(s);
			setting.m_dlgResultSearch = notifier.DoResultSearch;
		}
		setting.BeginSearch(nNICIndex, bAsync);
	}
	/// <summary>
	/// All four element getters share one shape: the target list is emptied under its ownership
	/// rule, then one new browse element for each TCPIPSettingInfo from the chosen enumeration is
	/// appended, in enumeration order. An empty enumeration leaves the list empty.
	/// </summary>
	internal static unsafe void TCPIPSettingGetAllElements(CTCPIPSetting* s,
		CBrowseElementList*
		lstAll)
	{
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		Module1.BrowseElementListRemoveAll(lstAll);
		// The using block disposes the enumerator even if adding an element throws.
		using (IEnumerator<TCPIPSettingInfo> enumerator = setting.AllInfoEnumeration().GetEnumerator())
		{
			TCPIPSettingInfo current;
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				Module1.BrowseElementListAddTail((CBrowseElementPtrList*) lstAll, Module1.NewBrowseElement(current));
			}
		}
	}
	internal static unsafe void TCPIPSettingGetAvailableElements(CTCPIPSetting* s,
		CBrowseElementList*
		lstAvailable)
	{
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		Module1.BrowseElementListRemoveAll(lstAvailable);
		using (IEnumerator<TCPIPSettingInfo> enumerator = setting.ValidInfoEnumeration().GetEnumerator())
		{
			TCPIPSettingInfo current;
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				Module1.BrowseElementListAddTail((CBrowseElementPtrList*) lstAvailable, Module1.NewBrowseElement(current));
			}
		}
	}
	internal static unsafe void TCPIPSettingGetOtherAreaElements(CTCPIPSetting* s,
		CBrowseElementList*
		lstOtherArea)
	{
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		Module1.BrowseElementListRemoveAll(lstOtherArea);
		using (IEnumerator<TCPIPSettingInfo> enumerator = setting.OtherAreaInfoEnumeration().GetEnumerator())
		{
			TCPIPSettingInfo current;
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				Module1.BrowseElementListAddTail((CBrowseElementPtrList*) lstOtherArea, Module1.NewBrowseElement(current));
			}
		}
	}
	internal static unsafe void TCPIPSettingGetIPConflictElements(CTCPIPSetting* s,
		CBrowseElementList*
		lstIPConflict)
	{
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		Module1.BrowseElementListRemoveAll(lstIPConflict);
		using (IEnumerator<TCPIPSettingInfo> enumerator = setting.IPConflictInfoEnumeration().GetEnumerator())
		{
			TCPIPSettingInfo current;
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				Module1.BrowseElementListAddTail((CBrowseElementPtrList*) lstIPConflict, Module1.NewBrowseElement(current));
			}
		}
	}
	/// <summary>
	/// The observer and the remove-result delegate are handled as in TCPIPSettingBeginSearch, but
	/// through m_dlgResultRemove. The element's adaptee supplies the TCPIPSettingInfo passed to
	/// Remove, and the element itself is not freed here.
	/// </summary>
	internal static unsafe void TCPIPSettingRemove(CTCPIPSetting* s,
		CBrowseElement*
		pElement,
		IObserverTCPIPSetting*
		observer)
	{
		*(int*) s = (int) observer;
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		if (setting.m_dlgResultRemove == null)
		{
			CTCPIPSettingNotifier notifier = new CTCPIPSettingNotifier(s);
			setting.m_dlgResultRemove = notifier.DoResultRemove;
		}
		TCPIPSettingInfo info = Module1.SettingInfoRootGet((SettingInfoRoot*) Module1.BrowseElementGetAdaptee(pElement));
		setting.Remove(info);
	}
	/// <summary>
	/// The previous HostAddress is captured before BrowseElementSetIPSetting writes the new values
	/// into the same TCPIPSettingInfo, so Modify receives the updated object together with the
	/// address it had before.
	/// </summary>
	internal static unsafe void TCPIPSettingModify(CTCPIPSetting* s,
		CBrowseElement*
		pElement,
		uint
		nIPAddress,
		uint
		nSubnetMask,
		uint
		nDefaultGateway)
	{
		TCPIPSetting setting = Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4));
		TCPIPSettingInfo info = Module1.GetSettingInfo(Module1.BrowseElementGetAdaptee(pElement));
		IPAddress previousAddress = info.HostAddress;
		Module1.BrowseElementSetIPSetting(pElement, nIPAddress, nSubnetMask, nDefaultGateway);
		setting.Modify(info, previousAddress);
	}
	/// <summary>
	/// Stores the observer and commits; no notifier delegate is installed here.
	/// </summary>
	internal static unsafe void TCPIPSettingCommit(CTCPIPSetting* s,
		IObserverTCPIPSetting*
		observer)
	{
		*(int*) s = (int) observer;
		Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4)).Commit();
	}
	/// <summary>
	/// Splits the 64-bit MAC value into high and low 32-bit halves: for 0x0000112233445566,
	/// StartTest gets 0x00001122 and 0x33445566.
	/// </summary>
	internal static unsafe void TCPIPSettingStartTest(CTCPIPSetting* s,
		ulong
		mACAddress)
	{
		Module1.SettingRootGet((SettingRoot*) *(int*)((IntPtr) s + 4)).StartTest(unchecked((uint)(mACAddress >> 32)), unchecked((uint) mACAddress));
	}
	/// <summary>
	/// Uses the same allocation sequence as the other Create*Ref methods, with a new TCPIPSetting
	/// as the handle target.
	/// </summary>
	internal static unsafe void CreateTCPIPSettingRef(void** pref)
	{
		SettingRoot* result;
		SettingRoot* ptr = (SettingRoot*) Module1.@new(4);
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				result = Module1.SettingRootConstruct(ptr);
			}
			else
			{
				result = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete(ptr);
			}
		}
		Module1.SettingRootSet(result, new TCPIPSetting());
		*(int*) pref = (int) result;
	}
	internal static unsafe void DeleteTCPIPSettingRef(void** pref)
	{
		SettingRoot* root;
		uint address = (uint)(*(int*) pref);
		if (address != 0u)
		{
			root = (SettingRoot*) address;
			Module1.SettingRootFree(root);
			Module1.delete(root);
			*(int*) pref = 0;
		}
	}
	/// <summary>
	/// Wraps an existing TCPIPSettingInfo instead of creating one: the block's handle targets
	/// content itself, so changes made through the block are seen by every holder of that object.
	/// </summary>
	internal static unsafe void CreateSettingInfoRef(TCPIPSettingInfo
		content,
		void**
		pref)
	{
		SettingInfoRoot* result;
		SettingInfoRoot* ptr = (SettingInfoRoot*) Module1.@new(4);
		bool constructed = false;
		try
		{
			if (ptr != null)
			{
				result = Module1.SettingInfoRootConstruct(ptr);
			}
			else
			{
				result = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete(ptr);
			}
		}
		Module1.SettingInfoRootSet(result, content);
		*(int*) pref = (int) result;
	}
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe SettingRoot* SettingRootConstruct(SettingRoot* s)
	{
		IntPtr handle = (IntPtr) GCHandle.Alloc(null);
		*(int*) s = (int) handle;
		return s;
	}
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void SettingRootFree(SettingRoot* s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Free();
		*(int*) s = 0;
	}
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe SettingRoot* SettingRootSet(SettingRoot* s,
		TCPIPSetting
		t)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Target = t;
		return s;
	}
	/// <summary>
	/// The cast throws InvalidCastException if the target is not a TCPIPSetting, and it yields null
	/// if the handle was never given a target.
	/// </summary>
	[SecuritySafeCritical]
	internal static unsafe TCPIPSetting SettingRootGet(SettingRoot*
		s)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		return (TCPIPSetting) handle.Target;
	}
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe SettingInfoRoot* SettingInfoRootConstruct(SettingInfoRoot* s)
	{
		IntPtr handle = (IntPtr) GCHandle.Alloc(null);
		*(int*) s = (int) handle;
		return s;
	}
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe SettingInfoRoot* SettingInfoRootSet(SettingInfoRoot* s,
		TCPIPSettingInfo
		t)
	{
		IntPtr address = new IntPtr(*(int*) s);
		GCHandle handle = (GCHandle) address;
		handle.Target = t;
		return s;
	}
}

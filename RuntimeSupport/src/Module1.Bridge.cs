// Module1's functions that the rest of it and the host call and that Module1.cs does not hold:
// the element wrapper NewBrowseElement, and the construction and connection of CDataEditManager
// and CDataStatusManager.
using System;
using System.Net;
using MELDARIA.DPSP3CommManager;
using MELDARIA.NetworkConfig;

internal partial class Module1
{
	/// <summary>The native host's runtime (stand-in: stubs/NativeHost, libNativeHost.so).</summary>
	internal const string NativeHostLibrary = "NativeHost";

	/// <summary>
	/// Wraps an info in a new CBrowseElement, whose adaptee is a new root cell holding the info.
	/// </summary>
	internal static unsafe CBrowseElement* NewBrowseElement(TCPIPSettingInfo info)
	{
		int adaptee = 0;
		Module1.CreateSettingInfoRef(info, (void**) &adaptee);
		CBrowseElement* element = (CBrowseElement*) Module1.@new((uint) sizeof(CBrowseElement));
		return Module1.BrowseElementConstruct(element, (void*) adaptee);
	}

	/// <summary>
	/// An address as the host passes it, the first octet in the high byte (as the element getters
	/// return it).
	/// </summary>
	private static IPAddress ToIPAddress(uint nIPAddress)
	{
		return new IPAddress(unchecked(IPAddress.HostToNetworkOrder(unchecked((int) nIPAddress)) & uint.MaxValue));
	}

	/// <summary>
	/// Makes one manager in the root at offset 12; the roots at 4 and 8 point at the same manager,
	/// so that the one session that Connect opens serves all calls and Disconnect closes it.
	/// </summary>
	internal static unsafe CDataEditManager* DataEditManagerConstruct(CDataEditManager* s)
	{
		*(int*) s = 0;
		Module1.CreateDataEditManagerRef((void**)((IntPtr) s + 12));
		DataEditManager manager = Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 12));
		*(int*)((IntPtr) s + 4) = (int) Module1.EditManagerRootSet(Module1.EditManagerRootConstruct((EditManagerRoot*) Module1.@new(4)), manager);
		*(int*)((IntPtr) s + 8) = (int) Module1.EditManagerRootSet(Module1.EditManagerRootConstruct((EditManagerRoot*) Module1.@new(4)), manager);
		return s;
	}

	internal static unsafe void DataEditManagerDestruct(CDataEditManager* s)
	{
		Module1.DeleteDataEditManagerRef((void**)((IntPtr) s + 4));
		Module1.DeleteDataEditManagerRef((void**)((IntPtr) s + 8));
		Module1.DeleteDataEditManagerRef((void**)((IntPtr) s + 12));
		*(int*) s = 0;
	}

	/// <summary>
	/// Keeps the observer at offset 0 and opens the manager, which reports its opening and closing
	/// to the observer.
	/// </summary>
	internal static unsafe bool DataEditManagerConnect(CDataEditManager* s,
		uint
		nIPAddress,
		int
		port,
		IObserverEditData*
		observer)
	{
		*(int*) s = (int) observer;
		CDataEditManagerNotifier notifier = new CDataEditManagerNotifier(s);
		Action<int, uint, uint, int> notifyOpened = notifier.NotifyOpened;
		Action<int> notifyClosed = notifier.NotifyClosed;
		return Module1.EditManagerRootGet((EditManagerRoot*) *(int*)((IntPtr) s + 12)).BeginConnectEx(ToIPAddress(nIPAddress), port, notifyOpened, notifyClosed);
	}

	/// <summary>Changes the unit ID on a connection of its own; the observer gets the result.</summary>
	internal static unsafe bool DataEditManagerUpdateUnitID(CDataEditManager* s,
		uint
		nIPAddress,
		int
		port,
		int
		unitID)
	{
		CUnitIDSource unitIDSource = new CUnitIDSource(unitID);
		Func<int, byte[]> createData = unitIDSource.CreateData;
		Action<int, int> notifyUnitIDChanged = new CDataEditManagerNotifier(s).NotifyUnitIDChanged;
		return new DataEditManager().UpdateUnitID(ToIPAddress(nIPAddress), port, createData, notifyUnitIDChanged);
	}

	/// <summary>Initialises the unit's data on a connection of its own; the observer gets the result.</summary>
	internal static unsafe bool DataEditManagerInitializeData(CDataEditManager* s,
		uint
		nIPAddress,
		int
		port)
	{
		Action<bool> notifyDataInitialized = new CDataEditManagerNotifier(s).NotifyDataInitialized;
		return new DataEditManager().InitializeData(ToIPAddress(nIPAddress), port, notifyDataInitialized);
	}

	internal static unsafe void DataEditManagerUpdatePCConnection(CDataEditManager* s,
		int
		pcConnection)
	{
		int manager = *(int*)((IntPtr) s + 12);
		if (manager != 0)
		{
			CPCConnectionSource pcConnectionSource = new CPCConnectionSource(pcConnection);
			Func<int, byte[]> createData = pcConnectionSource.CreateData;
			Module1.EditManagerRootGet((EditManagerRoot*) manager).UpdatePCConnection(createData);
		}
	}

	internal static unsafe CDataStatusManager* DataStatusManagerConstruct(CDataStatusManager* s)
	{
		*(int*) s = 0;
		*(int*)((IntPtr) s + 8) = 0;
		*(int*)((IntPtr) s + 12) = 0;
		Module1.CreateDataStatusManagerRef((void**)((IntPtr) s + 4));
		return s;
	}

	internal static unsafe void DataStatusManagerDestruct(CDataStatusManager* s)
	{
		Module1.DeleteDataStatusManagerRef((void**)((IntPtr) s + 4));
		*(int*)((IntPtr) s + 12) = 0;
	}

	/// <summary>
	/// Opens the status session; its notifications reach the observer that
	/// DataStatusManagerSetObserver keeps at offset 12.
	/// </summary>
	internal static unsafe bool DataStatusManagerConnect(CDataStatusManager* s,
		uint
		nIPAddress,
		int
		port)
	{
		DataStatusManager manager = Module1.StatusManagerRootGet((StatusManagerRoot*) *(int*)((IntPtr) s + 4));
		CDataStatusManagerNotifier notifier = new CDataStatusManagerNotifier(s);
		manager.AttachNotifyFrontLock(notifier.NotifyFrontLock);
		manager.AttachChangePresetNo(notifier.LoadPreset);
		manager.AttachStoreToPreset(notifier.StoreToPreset);
		manager.AttachChangeParam(notifier.ParamChanged);
		return manager.BeginConnectEx(ToIPAddress(nIPAddress), port, notifier.NotifyOpened, notifier.NotifyClosed);
	}
}

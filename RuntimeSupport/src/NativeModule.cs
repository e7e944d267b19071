// NativeModule: the native half of the bridge classes. Each function reads the observer or
// listener its class holds and calls the host's function for it; a null observer, listener or
// function makes the call a no-op.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Every function here takes a raw pointer to a host object and reads its fields as the structs in
/// NativeTypes lay them out; none of them checks the pointer itself, only whether the stored
/// observer or function is nonzero.
/// </summary>
internal static class NativeModule
{
    /// <summary>
    /// These delegate types mirror the host's functions: cdecl, with the interface object as the
    /// first argument. Function&lt;T&gt; turns a stored pointer into one of them, so each parameter
    /// list must match the host function exactly or the arguments arrive wrong. NotifyBool marshals
    /// its flag as a single byte, 1 for true.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void Notify0(void* self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void Notify1(void* self, int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void Notify2(void* self, int value1, int value2);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void Notify4(void* self, int value1, int value2, int value3, int value4);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void NotifyBool(void* self, [MarshalAs(UnmanagedType.U1)] bool value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void NotifyOpened(void* self, int status, uint cpuFirmVersion, uint dspFirmVersion, int unitID);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void NotifyBytes(void* self, int value, byte* data, int length);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void NotifyFlags(void* self, byte* flags, int count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void NotifyTimeStamp(void* self, int areaNo, ulong timeStamp, uint value, int reserved);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate void NotifyStoredData(void* self, int areaNo, byte* data, int length, int result);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate int FillData(void* self, int value, byte* data, int maxLength);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate int FillStoredData(void* self, int areaNo, int index, byte* data, int maxLength);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal unsafe delegate ulong RequireULong(void* self, int areaNo, int index);

    /// <summary>The largest stored-data area the host may hand over.</summary>
    private const int g_nMaxStoredData = 1 << 20;
    /// <summary>The largest parameter item the host may hand over.</summary>
    private const int g_nMaxParamData = 256;

    /// <summary>The host's function as a delegate, or null when the host gave none.</summary>
    private static T Function<T>(IntPtr function) where T : class
    {
        // A zero pointer gives null, so callers can write ?.Invoke and skip the call. Any other
        // value is wrapped in a new delegate of type T on every call, and nothing caches it.
        return function == IntPtr.Zero ? null : (T)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(T));
    }

    /// <summary>The object a 4-byte cell points at.</summary>
    private static unsafe void* Cell(void* owner, int offset)
    {
        // Reads the 32-bit integer at the given byte offset from the owner and uses it as an
        // address, so this works only for objects whose addresses fit in 32 bits. For example,
        // Cell(status, 12) reads bytes 12 to 15 of a CDataStatusManager. That is past three 4-byte
        // fields, which makes it the observer field.
        return (void*)*(int*)((IntPtr)owner + offset);
    }

    // -- CTCPIPSetting: the observer at offset 0

    internal static unsafe void CTCPIPSetting_OnResultSearch(CTCPIPSetting* owner, int resultCode, int errorCode)
    {
        // Offset 0 is CTCPIPSetting.observer, the first field. A zero there means no observer, and
        // the result is dropped; an observer whose OnResultSearch is zero is skipped the same way.
        var observer = (IObserverTCPIPSetting*)Cell(owner, 0);
        if (observer != null) Function<Notify2>(observer->OnResultSearch)?.Invoke(observer, resultCode, errorCode);
    }

    internal static unsafe void CTCPIPSetting_OnResultRemove(CTCPIPSetting* owner, int resultCode, int errorCode)
    {
        var observer = (IObserverTCPIPSetting*)Cell(owner, 0);
        if (observer != null) Function<Notify2>(observer->OnResultRemove)?.Invoke(observer, resultCode, errorCode);
    }

    // -- CDataEditManager: the observer at offset 0, where DataEditManagerConnect stores it

    internal static unsafe void CDataEditManager_OnOpened(CDataEditManager* owner, int status, uint cpuFirmVersion, uint dspFirmVersion, int unitID)
    {
        // Offset 0 is CDataEditManager.observer; the three fields after it are not touched here.
        var observer = (IObserverEditData*)Cell(owner, 0);
        if (observer != null) Function<NotifyOpened>(observer->OnOpened)?.Invoke(observer, status, cpuFirmVersion, dspFirmVersion, unitID);
    }

    internal static unsafe void CDataEditManager_OnClosed(CDataEditManager* owner)
    {
        var observer = (IObserverEditData*)Cell(owner, 0);
        if (observer != null) Function<Notify0>(observer->OnClosed)?.Invoke(observer);
    }

    internal static unsafe void CDataEditManager_OnUnitIDChanged(CDataEditManager* owner, int status, int unitID)
    {
        var observer = (IObserverEditData*)Cell(owner, 0);
        if (observer != null) Function<Notify2>(observer->OnUnitIDChanged)?.Invoke(observer, status, unitID);
    }

    /// <summary>
    /// The bool reaches the host as one byte, through NotifyBool.
    /// </summary>
    internal static unsafe void CDataEditManager_OnDataInitialized(CDataEditManager* owner, bool result)
    {
        var observer = (IObserverEditData*)Cell(owner, 0);
        if (observer != null) Function<NotifyBool>(observer->OnDataInitialized)?.Invoke(observer, result);
    }

    // -- CDataStatusManager: the observer at offset 12, where DataStatusManagerSetObserver writes it

    internal static unsafe void CDataStatusManager_OnOpened(CDataStatusManager* owner, int status)
    {
        // Offset 12 is the fourth 4-byte field of CDataStatusManager, its observer; offset 0 would
        // read the reserved field instead.
        var observer = (IObserverStatusData*)Cell(owner, 12);
        if (observer != null) Function<Notify1>(observer->OnOpened)?.Invoke(observer, status);
    }

    internal static unsafe void CDataStatusManager_OnClosed(CDataStatusManager* owner)
    {
        var observer = (IObserverStatusData*)Cell(owner, 12);
        if (observer != null) Function<Notify0>(observer->OnClosed)?.Invoke(observer);
    }

    internal static unsafe void CDataStatusManager_OnFrontLock(CDataStatusManager* owner, bool locked)
    {
        var observer = (IObserverStatusData*)Cell(owner, 12);
        if (observer != null) Function<NotifyBool>(observer->OnFrontLock)?.Invoke(observer, locked);
    }

    internal static unsafe void CDataStatusManager_OnLoadPreset(CDataStatusManager* owner, int presetNo)
    {
        var observer = (IObserverStatusData*)Cell(owner, 12);
        if (observer != null) Function<Notify1>(observer->OnLoadPreset)?.Invoke(observer, presetNo);
    }

    internal static unsafe void CDataStatusManager_OnStoreToPreset(CDataStatusManager* owner, int presetNo)
    {
        var observer = (IObserverStatusData*)Cell(owner, 12);
        if (observer != null) Function<Notify1>(observer->OnStoreToPreset)?.Invoke(observer, presetNo);
    }

    internal static unsafe void CDataStatusManager_OnParamChanged(CDataStatusManager* owner, int command, int chArea, int channel, int offset)
    {
        var observer = (IObserverStatusData*)Cell(owner, 12);
        // The four ints go through unchanged in the order command, chArea, channel, offset, which
        // must be the host function's parameter order.
        if (observer != null) Function<Notify4>(observer->OnParamChanged)?.Invoke(observer, command, chArea, channel, offset);
    }

    // -- the listeners

    private static unsafe void Flags(void* listener, IntPtr function, bool[] flags)
    {
        // Each flag becomes one byte, 1 or 0, so the host reads count bytes; for example, {false,
        // true, false} becomes bytes 0,1,0 with count 3. A null array throws ArgumentNullException
        // here, before any call.
        byte[] bytes = Array.ConvertAll(flags, flag => (byte)(flag ? 1 : 0));
        // The byte array is pinned only for the duration of the call, so the host must copy what
        // it needs before returning. For an empty array, fixed yields a null pointer with count 0.
        // If the function is zero, the array is still built but nothing is called.
        fixed (byte* data = bytes) Function<NotifyFlags>(function)?.Invoke(listener, data, bytes.Length);
    }

    internal static unsafe void IDataControlListener_ResultEditStatus(IDataControlListener* listener, int editStatus)
    {
        // Unlike the observer functions above, the listener pointer is dereferenced directly, so
        // callers of each listener and source function must pass a non-null one; only a zero
        // function field is tolerated.
        Function<Notify1>(listener->ResultEditStatus)?.Invoke(listener, editStatus);
    }

    internal static unsafe void IDataControlListener_ResultPresetNo(IDataControlListener* listener, int presetNo)
    {
        Function<Notify1>(listener->ResultPresetNo)?.Invoke(listener, presetNo);
    }

    internal static unsafe void IDataControlListener2_ResultMuteAll(IDataControlListener2* listener, bool mutedAll)
    {
        Function<NotifyBool>(listener->ResultMuteAll)?.Invoke(listener, mutedAll);
    }

    internal static unsafe void IDataControlListener2_ResultFrontMute(IDataControlListener2* listener, bool[] frontMute)
    {
        // Passes the raw function field rather than a delegate, so Flags does the null check and
        // the bool-to-byte conversion it shares with ResultCCStatus.
        Flags(listener, listener->ResultFrontMute, frontMute);
    }

    internal static unsafe void IDataControlListener2_ResultCCStatus(IDataControlListener2* listener, bool[] ccStatus)
    {
        Flags(listener, listener->ResultCCStatus, ccStatus);
    }

    internal static unsafe void IDataControlListener2_ResultFANStatus(IDataControlListener2* listener, bool fan)
    {
        Function<NotifyBool>(listener->ResultFANStatus)?.Invoke(listener, fan);
    }

    internal static unsafe void IDataControlListener2_ResultFrontLock(IDataControlListener2* listener, bool locked)
    {
        Function<NotifyBool>(listener->ResultFrontLock)?.Invoke(listener, locked);
    }

    internal static unsafe void IDataSyncSource_ResultTimeStamp(IDataSyncSource* source, int areaNo, ulong timeStamp, uint value, int reserved)
    {
        Function<NotifyTimeStamp>(source->ResultTimeStamp)?.Invoke(source, areaNo, timeStamp, value, reserved);
    }

    internal static unsafe void IDataSyncSource_ReadyForStoredData(IDataSyncSource* source, int areaNo, byte[] data, int result)
    {
        // A null array and an empty one both reach the host as a null pointer with length 0. The
        // length is always taken from the managed array.
        fixed (byte* bytes = data) Function<NotifyStoredData>(source->ReadyForStoredData)?.Invoke(source, areaNo, bytes, data == null ? 0 : data.Length, result);
    }

    internal static unsafe byte[] IDataSyncSource_RequireStoredData(IDataSyncSource* source, int areaNo, int index)
    {
        // A missing RequireStoredData gives null, which callers can tell apart from an empty area;
        // an empty area comes back as a zero-length array.
        FillStoredData fill = Function<FillStoredData>(source->RequireStoredData);
        if (fill == null) return null;
        // The host writes into a fresh 1 MiB buffer (1 << 20 = 1,048,576 bytes) and returns how
        // many bytes it wrote.
        byte[] buffer = new byte[g_nMaxStoredData];
        int length;
        fixed (byte* data = buffer) length = fill(source, areaNo, index, data, buffer.Length);
        // A negative count is taken as failure and gives null rather than an empty array.
        if (length < 0) return null;
        // Trims the buffer to the count the host reported, capped at the buffer size: a return of
        // 64 gives a 64-byte array, and a return of 2,000,000 keeps all 1,048,576 bytes.
        Array.Resize(ref buffer, Math.Min(length, buffer.Length));
        return buffer;
    }

    internal static unsafe ulong IDataSyncSource_RequireTimeStamp(IDataSyncSource* source, int areaNo, int index)
    {
        RequireULong require = Function<RequireULong>(source->RequireTimeStamp);
        // With no function the time stamp is 0, the same value a host function returning 0 would
        // give.
        return require == null ? 0 : require(source, areaNo, index);
    }

    internal static unsafe void IDataSyncSource_NotifySendStoredData(IDataSyncSource* source, int areaNo, int result)
    {
        Function<Notify2>(source->NotifySendStoredData)?.Invoke(source, areaNo, result);
    }

    internal static unsafe void IDataSyncSource_WroteStoredData(IDataSyncSource* source)
    {
        Function<Notify0>(source->WroteStoredData)?.Invoke(source);
    }

    private static unsafe byte[] Fill(void* source, IntPtr function, int value)
    {
        FillData fill = Function<FillData>(function);
        // Parameter data gets a 256-byte buffer. Unlike RequireStoredData, a missing function
        // gives an empty array, never null.
        byte[] buffer = new byte[g_nMaxParamData];
        int length = 0;
        if (fill != null)
        {
            fixed (byte* data = buffer) length = fill(source, value, data, buffer.Length);
        }
        // The count is clamped at both ends: a return of -1 gives an empty array, 300 gives 256
        // bytes, and 12 gives exactly the 12 bytes written.
        Array.Resize(ref buffer, Math.Max(0, Math.Min(length, buffer.Length)));
        return buffer;
    }

    internal static unsafe byte[] IDataEditSource_CreateQueryData(IDataEditSource* source, int address)
    {
        // The address travels as FillData's value argument; CreateUpdateData below takes the same
        // path with the same limits.
        return Fill(source, source->CreateQueryData, address);
    }

    internal static unsafe void IDataEditSource_ResultQueryData(IDataEditSource* source, int key, byte[] data)
    {
        // As in ReadyForStoredData, null and empty data both arrive as a null pointer with length
        // 0.
        fixed (byte* bytes = data) Function<NotifyBytes>(source->ResultQueryData)?.Invoke(source, key, bytes, data == null ? 0 : data.Length);
    }

    internal static unsafe byte[] IDataEditSource_CreateUpdateData(IDataEditSource* source, int address)
    {
        return Fill(source, source->CreateUpdateData, address);
    }

    internal static unsafe void IDataEditSource_ResultSendData(IDataEditSource* source, int key)
    {
        Function<Notify1>(source->ResultSendData)?.Invoke(source, key);
    }
}

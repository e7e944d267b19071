/*
 * Status and direction codes for setting up, connecting to and syncing data with a unit. Most of
 * these enums number their members implicitly from zero, so reordering or inserting a member
 * changes every value after it.
 */
using System;
using System.Net.NetworkInformation;
using MELDARIA.SP3.Data;

namespace MELDARIA.NetworkConfig
{
    /// <summary>
    /// The implicit values run from 0 to 11, so Disconnected is 11.
    /// </summary>
    public enum CONNECTSTATUS : int
    {
        Checking = 0,
        OK,
        Different,
        None,
        UnitError,
        VersionError,
        ConfigError,
        Updating,
        Restarting,
        Reconfig,
        Done,
        Disconnected,
    }
    public enum DIRECTION : int
    {
        NONE = 0
        ,PCtoSP
        ,SPtoPC
        ,MIXED
    }

    public enum DataSyncStatus : int
    {
        Prepared = 0
        , Completed
        , Aborted
    }

    public enum DataSyncType
    {
        Connect = 0
        ,BulkTx
        ,BulkRx
        ,SyncGlobalUnitData
    }

    public enum SyncStatus : int
    {
        Idle = 0
        ,CheckedSlot
        ,NeedToSync
        ,NoNeedToSync
        ,FinalizingSync
        ,CompleteBulkRX
        ,CompleteSync
    }

    public enum StatusType : int
    {
        Unit = 0,
        Memory,
    }

    /// <summary>
    /// Explicit numbers keep each value fixed even if the members are reordered.
    /// </summary>
    public enum ConnectingCommStatus : int
    {
        Searching = 0,
        OK = 1,
        NotFound = 2,
        DiffID = 3,
        UndefIP = 4,
        OlderVersion = 5,
        NewerVersion = 6
    }

}

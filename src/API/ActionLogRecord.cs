/*
 * Carries one entry of the action log: when an operation ran, on which local machine and user,
 * against which device serial, and any extra data; the fields mirror the arguments of
 * IDatabase.AddLogRecord.
 */
using System;

namespace TempReport.API
{
    public class ActionLogRecord
    {
        public DateTime Timestamp { get; set; }
        public string LocalComputerName { get; set; }
        public string LocalUserName { get; set; }
        public string LocalUserDomain { get; set; }
        public string LocalMAC { get; set; }
        public string LocalIPAddress { get; set; }
        public string OperationID { get; set; }
        public string TargetDeviceSerial { get; set; }
        public string ExtraData { get; set; }
    }
}

/*
 * Declares the storage contract for nodes and their data, each keyed by a uint serial number. Node
 * values are typed key/value pairs per serial. Logs are named per node and hold numbered pages of
 * raw bytes plus string parameters, and export progress is counted per destination and page.
 * Gateways, node events and an action log sit beside these, with delete calls at node, log, page
 * and whole-store scope.
 */
using System;
using System.Collections.Generic;

namespace TempReport.API
{
    public interface IDatabase
    {
        /// <summary>
        /// Returns the amount of measurements recorded as exported for one page to one destination;
        /// the tests read 0 for a page that was never set.
        /// </summary>
        int getLogPageExportedValue(string destinationSystem, uint serialNumber, string logid, uint pageNumber);
        bool IsNodeInList(uint serial);
        void setLogPageExportedValue(string destinationSystem, uint serialNumber, string logid, uint pageNumber, int amountOfMeasurements);
        void AddLogRecord(DateTime timestamp, string localComputerName, string localUserName, string localUserDomain, string localMAC, string localiPAddress, string operationID, string targetDeviceSerial, string extraData);
        IEnumerable<ActionLogRecord> GetLogRecords();
        IEnumerable<GatewayInfo> getGateways();
        void updateGatewayInfo(string mac, string name, string ipaddress);
        void deleteGateway(string mac);
        void DeleteAll();
        IEnumerable<NodeEvent> getNodeEvents();
        void addNodeEvent(uint serialNumber, string eventName, DateTime eventTime, string eventData);
        bool getNodeBoolValue(uint serialNumber, string key);
        DateTime? getNodeDateValue(uint serialNumber, string key);
        string getNodeValue(uint serialNumber, string key);
        List<string> getNodeValueNames(uint serialNumber);
        long getNodeLongValue(uint serialNumber, string key);
        void setNodeValues(Dictionary<uint, Dictionary<string, object>> values);
        void setNodeValue(uint serialNumber, string key, DateTime value);
        void setNodeValue(uint serialNumber, string key, DateTime? value);
        void setNodeValue(uint serialNumber, string key, string value);
        void setNodeValue(uint serialNumber, string key, long value);
        void setNodeValue(uint serialNumber, string key, bool value);
        byte[] getPage(uint serialNumber, string logid, uint pageNumber);
        /// <summary>
        /// The four lists are parallel, with index i of each forming one page, so they are expected
        /// to have equal lengths.
        /// </summary>
        void setPages(List<uint> serialNumber, List<string> logid, List<uint> pageNumber, List<byte[]> pageData);
        string getLogsParameter(uint serialNumber, string logid, string parameter, string defaultValue = null);
        void setLogsParameter(uint serialNumber, string logid, string parameter, string value);
        /// <summary>
        /// Lists the page numbers of one log; _getLogsFromPages lists log ids that have pages,
        /// while _getLogs in the tests also includes logs that only have parameters.
        /// </summary>
        IEnumerable<uint> _getLogsPages(uint serialNumber, string logId);
        bool isLogExist(uint serialNumber, string logID);
        IEnumerable<string> _getLogs(uint serialNumber);
        IEnumerable<string> _getLogsFromPages(uint serialNumber);
        void removeNode(uint serial);
        void addNode(uint serial);
        List<uint> GetAllNodes();
        void deleteAllLogs();
        void deleteAllLogs(uint serialNumber);
        void deleteLogs(uint serialNumber, string logId);
        void deleteLogPage(uint serialNumber, string logId, uint pageNumber);
    }
}

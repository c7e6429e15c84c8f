/*
 * Walks one SQLiteDatabase through a round trip. It registers two nodes, names one of them, stores
 * two pages of one log, records a gateway and an action-log entry, and then prints each of these
 * back. Every read goes through the same IDatabase interface that the writes used.
 */
using System;
using System.Collections.Generic;
using TempReport.API;
using TempReportDBWindows;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            IDatabase db = new SQLiteDatabase();

            db.addNode(1001);
            db.addNode(1002);
            db.setNodeValue(1001, "name", "Fridge 1");
            // setPages takes four parallel lists in which entry i of each describes one page, so
            // here node 1001 gets pages 0 and 1 of the same log id, holding two bytes and one
            // byte.
            db.setPages(
                new List<uint> { 1001, 1001 },
                new List<string> { "20261210080000", "20261210080000" },
                new List<uint> { 0, 1 },
                new List<byte[]> { new byte[] { 0x10, 0x20 }, new byte[] { 0x30 } });
            db.updateGatewayInfo("00:11:22:33:44:55", "Gateway 1", "127.0.0.1");
            db.AddLogRecord(DateTime.Now, Environment.MachineName, Environment.UserName, Environment.UserDomainName, "00:11:22:33:44:55", "127.0.0.1", "DownloadLog", "1001", "");

            Console.WriteLine("Nodes: " + string.Join(", ", db.GetAllNodes()));
            Console.WriteLine("Node 1001 name: " + db.getNodeValue(1001, "name"));
            // Logs are listed per node and then pages per log, so each page is fetched by the same
            // triple of serial, log id and page number that setPages stored it under.
            foreach (var logid in db._getLogs(1001))
                foreach (var page in db._getLogsPages(1001, logid))
                    Console.WriteLine("Log " + logid + " page " + page + ": " + BitConverter.ToString(db.getPage(1001, logid, page)));
            foreach (var gateway in db.getGateways())
                Console.WriteLine("Gateway " + gateway.MAC + ": " + gateway.Name + " at " + gateway.IPAddress);
            foreach (var record in db.GetLogRecords())
                Console.WriteLine("Action " + record.OperationID + " on " + record.TargetDeviceSerial + " at " + record.Timestamp);
        }
    }
}

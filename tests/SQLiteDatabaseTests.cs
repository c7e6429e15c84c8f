/*
 * xUnit tests that drive SQLiteDatabase only through IDatabase. They check that data written by
 * one instance is read back by a new one, that missing values fall back to defaults, and that bad
 * input is rejected without partial writes. They also check the ordering of gateways, events and
 * action-log records. Two tests start threads through AssertNoneThrowsWhenRunAtOnce to check that
 * concurrent reads and writes raise no exception and return consistent values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TempReport.API;
using TempReportDBWindows;
using Xunit;

namespace TempReportDBWindows.Tests
{
    // One class: the store's connection and caches are static and its file is RFComm.db in the working folder,
    // so the tests run one after another; each uses serial numbers of its own.
    public class SQLiteDatabaseTests
    {
        [Fact]
        public void OpenCreatesAnEncryptedFileThatALaterInstanceReads()
        {
            IDatabase db = new SQLiteDatabase();
            db.setLogsParameter(101, "log1", "unit", "C");

            // Reads the first 16 bytes of the file, where an unencrypted SQLite file holds its
            // standard header text, so a mismatch shows the contents are encrypted;
            // FileShare.ReadWrite lets the file open while the store still holds it.
            var header = new byte[16];
            using (var file = new FileStream("RFComm.db", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                file.ReadExactly(header);
            Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
            // Reading the parameter back through a fresh instance proves the password-protected
            // file still reopens, not only that it is unreadable as plain SQLite.
            Assert.Equal("C", new SQLiteDatabase().getLogsParameter(101, "log1", "unit"));
        }

        [Fact]
        public void NodeListIsKeptAndReloadedByANewInstance()
        {
            IDatabase db = new SQLiteDatabase();
            db.addNode(201);
            db.addNode(202);
            db.removeNode(202);
            Assert.True(db.IsNodeInList(201));
            Assert.False(db.IsNodeInList(202));

            // Replacing the instance checks that the node list persists in the file rather than
            // living only in the first object.
            db = new SQLiteDatabase();
            Assert.Contains(201u, db.GetAllNodes());
            Assert.DoesNotContain(202u, db.GetAllNodes());
        }

        [Fact]
        public void NodeValuesAreReadBackAndMissingOnesGiveDefaults()
        {
            IDatabase db = new SQLiteDatabase();
            var time = new DateTime(2026, 12, 10, 8, 30, 15);
            db.setNodeValue(301, "name", "fridge");
            db.setNodeValue(301, "count", 1234567890123L);
            db.setNodeValue(301, "on", true);
            db.setNodeValue(301, "since", time);
            // A null DateTime? is stored too, and it must read back as null rather than as a
            // default date.
            db.setNodeValue(301, "until", (DateTime?)null);

            Assert.Equal("fridge", db.getNodeValue(301, "name"));
            Assert.Equal(1234567890123L, db.getNodeLongValue(301, "count"));
            Assert.True(db.getNodeBoolValue(301, "on"));
            Assert.Equal(time, db.getNodeDateValue(301, "since"));
            Assert.Null(db.getNodeDateValue(301, "until"));

            // Serial 302 was never written, so each getter returns its default: an empty string,
            // 0, false and null.
            Assert.Equal("", db.getNodeValue(302, "missing"));
            Assert.Equal(0, db.getNodeLongValue(302, "missing"));
            Assert.False(db.getNodeBoolValue(302, "missing"));
            Assert.Null(db.getNodeDateValue(302, "missing"));

            // setNodeValue writes the database on a background thread
            var names = new[] { "count", "name", "on", "since", "until" };
            var watch = Stopwatch.StartNew();
            // Because the write happens in the background, this polls every 50 ms for up to ten
            // seconds until all five names are listed, then compares them sorted.
            while (db.getNodeValueNames(301).Count < names.Length && watch.Elapsed.TotalSeconds < 10)
                Thread.Sleep(50);
            Assert.Equal(names, db.getNodeValueNames(301).OrderBy(name => name));

            // threads setting and reading values of many nodes at once
            AssertNoneThrowsWhenRunAtOnce(Enumerable.Range(1, 8).Select(thread => (Action)(() =>
            {
                // Each of the 8 threads takes its own block of 300 serials starting at 310000
                // times its index, e.g. thread 2 covers 620000 to 620299, so no two threads touch
                // the same node; serial + 500 lies past every block and is never written.
                for (uint serial = 310000 * (uint)thread; serial < 310000 * (uint)thread + 300; serial++)
                {
                    db.setNodeValue(serial, "name", "n" + serial);
                    Assert.Equal("n" + serial, db.getNodeValue(serial, "name"));
                    Assert.Equal("", db.getNodeValue(serial + 500, "name"));
                }
            })).ToArray());
        }

        [Fact]
        public void SetNodeValuesStoresManyAndRejectsAnUnknownType()
        {
            IDatabase db = new SQLiteDatabase();
            // Null and empty input must not throw.
            db.setNodeValues(null);
            db.setNodeValues(new Dictionary<uint, Dictionary<string, object>>());
            db.setNodeValues(new Dictionary<uint, Dictionary<string, object>>
            {
                { 401, new Dictionary<string, object> { { "name", "freezer" }, { "count", 7L }, { "on", false } } },
                { 402, new Dictionary<string, object> { { "since", new DateTime(2026, 1, 2, 3, 4, 5) } } },
            });
            Assert.Equal("freezer", db.getNodeValue(401, "name"));
            Assert.Equal(7, db.getNodeLongValue(401, "count"));
            Assert.False(db.getNodeBoolValue(401, "on"));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), db.getNodeDateValue(402, "since"));
            Assert.Equal(new[] { "count", "name", "on" }, db.getNodeValueNames(401).OrderBy(name => name));

            // The value 7 here is an int, not a long, so it falls outside the accepted types and
            // the call throws; node 403 must then have no names stored.
            var error = Assert.Throws<Exception>(() => db.setNodeValues(new Dictionary<uint, Dictionary<string, object>>
            {
                { 403, new Dictionary<string, object> { { "count", 7 } } },
            }));
            Assert.Equal("Error #020102062015: Unknown type.", error.Message);
            Assert.Empty(db.getNodeValueNames(403));
        }

        [Fact]
        public void PagesAreStoredListedAndDeleted()
        {
            IDatabase db = new SQLiteDatabase();
            // Pages are given out of order, with page 2 before page 1; listing them back checks
            // that page numbers come sorted and that log ids come sorted too.
            db.setPages(
                new List<uint> { 501, 501, 501 },
                new List<string> { "logA", "logA", "logB" },
                new List<uint> { 2, 1, 1 },
                new List<byte[]> { new byte[] { 2 }, new byte[] { 1 }, new byte[] { 3 } });

            Assert.Equal(new byte[] { 2 }, db.getPage(501, "logA", 2));
            Assert.Equal(new uint[] { 1, 2 }, db._getLogsPages(501, "logA"));
            Assert.Equal(new[] { "logA", "logB" }, db._getLogsFromPages(501));

            db.deleteLogPage(501, "logA", 1);
            Assert.Null(db.getPage(501, "logA", 1));
            Assert.Equal(new uint[] { 2 }, db._getLogsPages(501, "logA"));

            // Three lists of one entry and one list of two entries make the call fail, with
            // nothing written for node 502.
            var error = Assert.Throws<Exception>(() => db.setPages(
                new List<uint> { 502 }, new List<string> { "logA" }, new List<uint> { 1, 2 }, new List<byte[]> { new byte[1] }));
            Assert.Equal("Wrong parameters", error.Message);
            Assert.Empty(db._getLogsPages(502, "logA"));

            // threads reading a page while pages of many nodes are stored
            var stored = new ManualResetEventSlim();
            Action read = () =>
            {
                while (!stored.IsSet)
                    Assert.Equal(new byte[] { 2 }, db.getPage(501, "logA", 2));
            };
            var serials = Enumerable.Range(510000, 3000).Select(serial => (uint)serial).ToList();
            AssertNoneThrowsWhenRunAtOnce(() =>
            {
                // One batch of 3000 single-byte pages, page 1 of logA for each serial from 510000
                // on.
                db.setPages(serials, serials.Select(serial => "logA").ToList(), serials.Select(serial => 1u).ToList(), serials.Select(serial => new byte[1]).ToList());
                stored.Set();
            }, read, read, read);
        }

        [Fact]
        public void LogParametersAndTheLogList()
        {
            IDatabase db = new SQLiteDatabase();
            // log1 gets only a parameter and log2 only a page, so isLogExist and _getLogs must
            // count a log known by either means.
            db.setLogsParameter(601, "log1", "unit", "F");
            db.setPages(new List<uint> { 601 }, new List<string> { "log2" }, new List<uint> { 1 }, new List<byte[]> { new byte[1] });

            Assert.Equal("F", db.getLogsParameter(601, "log1", "unit", "none"));
            Assert.Equal("none", db.getLogsParameter(601, "log1", "missing", "none"));
            Assert.False(db.isLogExist(601, "log3"));
            Assert.True(db.isLogExist(601, "log1"));
            Assert.True(db.isLogExist(601, "log2"));
            Assert.Equal(new[] { "log1", "log2" }, db._getLogs(601));
        }

        [Fact]
        public void DeletingLogsAndEverything()
        {
            IDatabase db = new SQLiteDatabase();
            var one = new List<byte[]> { new byte[] { 1 } };
            db.setPages(new List<uint> { 701 }, new List<string> { "logA" }, new List<uint> { 1 }, one);
            db.setPages(new List<uint> { 701 }, new List<string> { "logB" }, new List<uint> { 1 }, one);
            db.setPages(new List<uint> { 702 }, new List<string> { "logA" }, new List<uint> { 1 }, one);

            // Deletion is checked at each scope in turn: one log, then every log of one node while
            // node 702 stays intact, then every log of every node, and finally DeleteAll, which
            // also clears node values.
            db.deleteLogs(701, "logA");
            Assert.Null(db.getPage(701, "logA", 1));
            Assert.False(db.isLogExist(701, "logA"));
            Assert.True(db.isLogExist(701, "logB"));

            db.deleteAllLogs(701);
            Assert.Null(db.getPage(701, "logB", 1));
            Assert.Empty(db._getLogs(701));
            Assert.NotNull(db.getPage(702, "logA", 1));

            db.deleteAllLogs();
            Assert.Null(db.getPage(702, "logA", 1));
            Assert.Empty(db._getLogs(702));

            db.setPages(new List<uint> { 703 }, new List<string> { "logA" }, new List<uint> { 1 }, one);
            db.setNodeValues(new Dictionary<uint, Dictionary<string, object>> { { 703, new Dictionary<string, object> { { "name", "x" } } } });
            db.DeleteAll();
            Assert.Null(db.getPage(703, "logA", 1));
            Assert.Empty(db._getLogs(703));
            Assert.Equal("", db.getNodeValue(703, "name"));
        }

        [Fact]
        public void ExportProgressIsStoredPerPage()
        {
            IDatabase db = new SQLiteDatabase();
            // The second write replaces the first for the same destination, node, log and page,
            // and a page that was never written reads 0.
            db.setLogPageExportedValue("cloud", 801, "log1", 1, 40);
            db.setLogPageExportedValue("cloud", 801, "log1", 1, 64);
            Assert.Equal(64, db.getLogPageExportedValue("cloud", 801, "log1", 1));
            Assert.Equal(0, db.getLogPageExportedValue("cloud", 801, "log1", 2));
        }

        [Fact]
        public void GatewaysAreReplacedByMacListedInOrderAndDeleted()
        {
            IDatabase db = new SQLiteDatabase();
            // test-gw-2 is written twice, so the second call replaces its name and address rather
            // than adding a row; the listing then expects test-gw-1 first even though it was added
            // after.
            db.updateGatewayInfo("test-gw-2", "second", "127.0.0.2");
            db.updateGatewayInfo("test-gw-1", "first", "127.0.0.1");
            db.updateGatewayInfo("test-gw-2", "renamed", "127.0.0.3");

            // Filters on the test prefix because the shared RFComm.db may already hold other
            // gateways.
            var gateways = db.getGateways().Where(gateway => gateway.MAC.StartsWith("test-gw-")).ToList();
            Assert.Equal(new[] { "test-gw-1", "test-gw-2" }, gateways.Select(gateway => gateway.MAC));
            Assert.Equal("renamed", gateways[1].Name);
            Assert.Equal("127.0.0.3", gateways[1].IPAddress);

            db.deleteGateway("test-gw-1");
            Assert.DoesNotContain(db.getGateways(), gateway => gateway.MAC == "test-gw-1");
        }

        [Fact]
        public void NodeEventsComeNewestFirst()
        {
            IDatabase db = new SQLiteDatabase();
            db.addNodeEvent(901, "alarm", new DateTime(2026, 3, 1, 10, 0, 0), "high");
            db.addNodeEvent(902, "alarm", new DateTime(2026, 3, 2, 10, 0, 0), "low");

            // Filtered to this test's serials since the file keeps events from earlier runs; the
            // later event must come first.
            var events = db.getNodeEvents().Where(nodeEvent => nodeEvent.SerialNumber == 901 || nodeEvent.SerialNumber == 902).ToList();
            Assert.Equal(new uint[] { 902, 901 }, events.Select(nodeEvent => nodeEvent.SerialNumber));
            Assert.Equal("low", events[0].Data);
            Assert.Equal(new DateTime(2026, 3, 2, 10, 0, 0), events[0].Time);
        }

        [Fact]
        public void ActionLogComesNewestFirst()
        {
            IDatabase db = new SQLiteDatabase();
            db.AddLogRecord(new DateTime(2026, 4, 1), "pc", "user", "domain", "mac", "127.0.0.1", "test-older", "1001", "a");
            db.AddLogRecord(new DateTime(2026, 4, 2), "pc", "user", "domain", "mac", "127.0.0.1", "test-newer", "1001", "b");

            // Filtered by the test- prefix; records must come with the newest timestamp first and
            // their extra data unchanged.
            var records = db.GetLogRecords().Where(record => record.OperationID.StartsWith("test-")).ToList();
            Assert.Equal("test-newer", records.First().OperationID);
            Assert.Equal("test-older", records.Last().OperationID);
            Assert.Equal(new DateTime(2026, 4, 2), records[0].Timestamp);
            Assert.Equal("b", records[0].ExtraData);
        }

        /// <summary>
        /// Runs each action on its own thread, waits for all of them, and fails if any threw.
        /// Exceptions are collected under a lock because several threads may add at the same time,
        /// and assertion failures inside an action count as thrown exceptions.
        /// </summary>
        private static void AssertNoneThrowsWhenRunAtOnce(params Action[] actions)
        {
            var errors = new List<Exception>();
            var threads = actions.Select(action => new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception error)
                {
                    lock (errors)
                        errors.Add(error);
                }
            })).ToList();
            // All threads are started before any is joined, so the actions really overlap.
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            Assert.Empty(errors);
        }
    }
}

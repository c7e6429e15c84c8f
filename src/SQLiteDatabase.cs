/*
 * Persists node key/value settings, log pages, log parameters, node events, gateway records,
 * export counters and an action log in a local SQLite file, all through one static shared
 * connection. Every query goes through SelectSQL, ExecuteSQL or one of the two batch writers,
 * setNodeValues and setPages. Each of these first lets ManageConnection recycle the connection
 * after 30 minutes. It then waits while a recycle is running and counts itself in
 * SqlProcessesInProgress until it finishes. _getConnection opens the connection lazily and creates
 * any missing tables whenever it opens one. Node values and pages are also kept in static
 * dictionaries that writes update and reads check first, and every constructed instance rebuilds
 * the active-node list from the Cache table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using TempReport.API;
using System.Data.SQLite;
using System.Threading;

namespace TempReportDBWindows
{
    public class SQLiteDatabase : IDatabase
    {
        /// <summary>
        /// Per-node cache of Cache-table values, keyed by serial and then by name, guarded by
        /// CacheTableLock. getNodeValue caches a missing row as an empty string, so later reads of
        /// that key skip the database.
        /// </summary>
        static Dictionary<uint, Dictionary<string, string>> cacheLevel2 = new Dictionary<uint, Dictionary<string, string>>();
        /// <summary>
        /// Page blobs cached by serial, log id and page number. setPages fills it, getPage reads it
        /// first and the delete methods trim it. After deleteAllLogs(serial) a serial can map to
        /// null, which is why readers check every level for null.
        /// </summary>
        static Dictionary<uint, Dictionary<string, Dictionary<uint, byte[]>>> cacheLevel2Pages = new Dictionary<uint, Dictionary<string, Dictionary<uint, byte[]>>>();

        static object connectLocker = new object();
        /// <summary>
        /// Set when the type loads and reset only after a recycle attempt, so the first recycle can
        /// happen about 30 minutes after the class is first used.
        /// </summary>
        static DateTime lastConnectTime = DateTime.Now;
        /// <summary>
        /// Shared by every instance. _getConnection creates it on first use and ManageConnection
        /// replaces it.
        /// </summary>
        static SQLiteConnection _conn = null;
        /// <summary>
        /// Serials of active nodes, used as a set (the values are always true) and guarded by
        /// NodesLock.
        /// </summary>
        static Dictionary<uint, bool> cachNodeList = new Dictionary<uint, bool>();
        static object SqlProcessesInProgressLocker = new object();
        /// <summary>
        /// Number of database operations currently running. ManageConnection closes the connection
        /// only when this is zero.
        /// </summary>
        static int SqlProcessesInProgress = 0;
        /// <summary>
        /// While this is true, new SelectSQL, ExecuteSQL and setNodeValues calls poll every second
        /// before starting, so none of them starts on a connection that is being replaced.
        /// </summary>
        static bool SqlOperationsLocked = false;

        /// <summary>
        /// Rebuilds the node list from the 'active' rows that addNode and removeNode write. Only
        /// rows holding 1 are loaded, so removed nodes stay out. Because the list is static,
        /// constructing any instance resets it for all instances.
        /// </summary>
        public SQLiteDatabase()
        {
            lock (NodesLock)
            {
                cachNodeList.Clear();
                foreach (var record in SelectSQL("SELECT DISTINCT nodeserial FROM Cache WHERE name == 'active' AND value == 1", null,
                    new Type[] { typeof(uint) }))
                {
                    cachNodeList.Add((uint)record[0], true);
                }
            }
        }

        /// <summary>
        /// Serializes Cache-table work and cacheLevel2. Monitor locks are reentrant, so a thread
        /// holding this lock can still reach code that takes it again.
        /// </summary>
        static object CacheTableLock = new object();
        /// <summary>
        /// Serializes Pages-table work and cacheLevel2Pages in the same way.
        /// </summary>
        static object PagesTableLock = new object();
        /// <summary>
        /// Guards cachNodeList together with the 'active' rows written alongside it.
        /// </summary>
        static object NodesLock = new object();

        /// <summary>
        /// Returns the stored count, or 0 when there is no row or the column is NULL; the int?
        /// mapping in SelectSQL turns NULL into 0, so the cast cannot fail on it. Returning from
        /// inside the foreach disposes the enumerator, which runs SelectSQL's finally block and
        /// lowers the counter.
        /// </summary>
        public int getLogPageExportedValue(string destinationSystem, uint serialNumber, string logid, uint pageNumber)
        {
            foreach (var record in SelectSQL(
                "SELECT measurements FROM ExportValues WHERE export_system == @1 AND nodeserial == @2 AND logid == @3 AND page_number == @4",
                new object[] { destinationSystem, serialNumber, logid, pageNumber }, new Type[] { typeof(int?) }))
            {
                return (int)record[0];
            }
            return 0;
        }

        public bool IsNodeInList(uint serial)
        {
            lock (NodesLock)
            {
                return cachNodeList.ContainsKey(serial);
            }
        }

        /// <summary>
        /// The key covers system, serial, log id and page, so a second call for the same page
        /// overwrites the earlier count.
        /// </summary>
        public void setLogPageExportedValue(string destinationSystem, uint serialNumber, string logid, uint pageNumber, int amountOfMeasurements)
        {
            ExecuteSQL(
                "INSERT OR REPLACE INTO ExportValues (export_system, nodeserial, logid, page_number, measurements) VALUES (@1, @2, @3, @4, @5)",
                new object[] { destinationSystem, serialNumber, logid, pageNumber, amountOfMeasurements });
        }

        /// <summary>
        /// Recycles the shared connection at most once per 30 minutes, and only when no operation
        /// is running and a connection exists. It raises SqlOperationsLocked so that new callers
        /// wait, polls every 100 ms until running operations finish, then closes the connection and
        /// opens a new one.
        /// </summary>
        private static void ManageConnection()
        {
            if ((DateTime.Now - lastConnectTime).TotalMinutes < 30)
                return;

            lock (SqlProcessesInProgressLocker)
            {
                // When busy it skips the recycle and leaves lastConnectTime unchanged, so the next
                // call checks again.
                if (SqlProcessesInProgress != 0)
                    return;
            }

            lock (connectLocker)
            {
                if (_conn == null)
                    return;
            }
            // From this point new operations block in their wait loops. Operations that passed
            // their check before this line are already counted, and the loop below waits for them.
            lock (connectLocker)
                SqlOperationsLocked = true;
            while (true)
            {
                lock (SqlProcessesInProgressLocker)
                {
                    if (SqlProcessesInProgress == 0)
                        break;
                }
                Thread.Sleep(100);
            }
            try { _conn.Close(); } catch { }
            _conn = null;
            // A connection opened here does not run the CREATE TABLE statements; those run only in
            // _getConnection when _conn is null.
            try { _conn = createConnection(); } catch { _conn = null; }
            // Reset even when reopening failed. In that case _conn is null, and the next caller's
            // _getConnection opens the connection and creates the tables.
            lastConnectTime = DateTime.Now;
            lock (connectLocker)
                SqlOperationsLocked = false;
        }

        /// <summary>
        /// Opens a new connection to RFComm.db using a relative path, so the file is looked up in
        /// the process's current directory. Open throws on failure, and each caller catches it.
        /// </summary>
        private static SQLiteConnection createConnection()
        {
            SQLiteConnection conn = new SQLiteConnection();
            conn.ConnectionString = "Data Source=RFComm.db;Version=3;New=False;Compress=True;Password=<database-password>;";

            conn.Open();
            return conn;
        }

        public void AddLogRecord(DateTime timestamp, string localComputerName, string localUserName, string localUserDomain, string localMAC, string localiPAddress, string operationID, string targetDeviceSerial, string extraData)
        {
            ExecuteSQL(
                @"INSERT OR REPLACE INTO ActionLog (eventtime, local_pc, local_user, local_domain, local_mac, local_ip, operation_id, target_device, extra_data) VALUES (@1, @2, @3, @4, @5, @6, @7, @8, @9 )",
                new object[] { timestamp, localComputerName, localUserName, localUserDomain, localMAC, localiPAddress, operationID, targetDeviceSerial, extraData });
        }

        /// <summary>
        /// Yields entries newest first, lazily, as the caller enumerates. Every column is read as
        /// string except eventtime, which is read as DateTime.
        /// </summary>
        public IEnumerable<ActionLogRecord> GetLogRecords()
        {
            foreach (var record in SelectSQL(
                "SELECT eventtime, local_pc, local_user, local_domain, local_mac, local_ip, operation_id, target_device, extra_data FROM ActionLog ORDER BY eventtime DESC",
                null,
                new Type[] { typeof(DateTime), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) }))
            {
                yield return new ActionLogRecord() { Timestamp = (DateTime)record[0], LocalComputerName = (string)record[1], LocalUserName = (string)record[2], LocalUserDomain = (string)record[3], LocalMAC = (string)record[4], LocalIPAddress = (string)record[5], OperationID = (string)record[6], TargetDeviceSerial = (string)record[7], ExtraData = (string)record[8] };
            }

        }

        /// <summary>
        /// Returns the shared connection, opening it on first use or after a failed recycle. Each
        /// time it opens one, it creates every table that does not exist yet, so a new database
        /// file gets the full schema. Holding connectLocker makes open-and-create run once even
        /// when several threads arrive together. If opening fails it returns null instead of
        /// throwing.
        /// </summary>
        private static SQLiteConnection _getConnection()
        { 
            lock (connectLocker)
            {
                if (_conn == null)
                {
                    try
                    {
                        _conn = createConnection();
                    }
                    catch
                    {
                        _conn = null;
                        return null;
                    }

                    // Takes the same table locks that the readers and writers of Pages and Cache
                    // use.
                    lock (PagesTableLock)
                    {
                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Pages ( nodeserial integer, pagenum INTEGER, logid varchar(14), data BLOB, primary key (nodeserial, pagenum, logid))";
                        cmd.ExecuteNonQuery();
                    }

                    lock (CacheTableLock)
                    {
                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Cache ( nodeserial integer, name text, value text, primary key (nodeserial, name))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Logs ( nodeserial integer, logid varchar(14), name text, value text, primary key (nodeserial, logid, name))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        // NodeEvents is keyed on nodeserial alone, so addNodeEvent's INSERT OR
                        // REPLACE keeps only the most recent event per node.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS NodeEvents ( nodeserial integer, eventname text, eventtime datetime default current_timestamp, eventdata text, primary key (nodeserial))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS GatewaysEx ( mac text, name text, ipaddress text, primary key (mac))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS ExportValues ( export_system text, nodeserial integer, logid varchar(14), page_number integer, measurements integer, primary key (export_system, nodeserial, logid, page_number))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS ActionLog ( eventtime datetime default current_timestamp, local_pc text, local_user text, local_domain text, local_mac text, local_ip text, operation_id text, target_device text, extra_data text)";
                        cmd.ExecuteNonQuery();
                    }
                }

                return _conn;
            }
        }


        /// <summary>
        /// Yields gateways lazily in mac order. The as casts give null for NULL columns.
        /// </summary>
        public IEnumerable<GatewayInfo> getGateways()
        {
            foreach (var record in this.SelectSQL("SELECT mac, name, ipaddress FROM GatewaysEx ORDER BY mac", null,
                new Type[] { typeof(string), typeof(string), typeof(string) }))
            {
                yield return new GatewayInfo(record[0] as string, record[1] as string, record[2] as string);
            }
        }

        /// <summary>
        /// Runs a query and yields each row as an object array with one element per entry in
        /// resulTypes, in order. As an iterator it does nothing until enumeration starts, including
        /// the connection check and the counter increment. The finally block lowers the counter
        /// when enumeration ends or the enumerator is disposed, so a caller that stops early still
        /// releases it.
        /// </summary>
        private IEnumerable<object[]> SelectSQL(string sql, object[] parameters, Type[] resulTypes)
        {
            ManageConnection();

            while (SqlOperationsLocked)
                Thread.Sleep(1000);

            lock (SqlProcessesInProgressLocker)
                SqlProcessesInProgress++;
            try
            {

                using (SQLiteCommand command = new SQLiteCommand(sql))
                {

                    command.Connection = _getConnection();
                    if (parameters != null)
                    {
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            SQLiteParameter parameter = command.CreateParameter();
                            // Binding is positional: new object[] { a, b } binds a to @1 and b to
                            // @2, matching the numbering in the SQL strings.
                            parameter.ParameterName = "@" + (i + 1);
                            parameter.Value = parameters[i];
                            command.Parameters.Add(parameter);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The array length comes from resulTypes, not from the reader's column
                            // count.
                            var record = new object[resulTypes.Length];

                            for (int i = 0; i < record.Length; i++)
                            {
                                if (resulTypes[i] == typeof(string))
                                {
                                    var value = reader.GetValue(i);
                                    if (value is DBNull)
                                        record[i] = null;
                                    else
                                        record[i] = (string)value;
                                }
                                else if (resulTypes[i] == typeof(int?))
                                {
                                    // NULL becomes 0 rather than null, so an int? column always
                                    // yields a boxed int.
                                    var value = reader.GetValue(i);
                                    if (value is DBNull)
                                        record[i] = 0;
                                    else
                                        record[i] = Convert.ToInt32(value);
                                }
                                else if (resulTypes[i] == typeof(int))
                                    record[i] = reader.GetInt32(i);
                                else if (resulTypes[i] == typeof(uint))
                                    record[i] = (uint)(reader.GetInt64(i));
                                else if (resulTypes[i] == typeof(DateTime))
                                    record[i] = reader.GetDateTime(i);
                                else if (resulTypes[i] == typeof(object))
                                {
                                    // Returns the provider's own value type; getPage relies on
                                    // this to get a byte[] for BLOB data.
                                    var value = reader.GetValue(i);
                                    if (value is DBNull)
                                        record[i] = null;
                                    else
                                        record[i] = value;
                                }
                                else
                                    throw new NotImplementedException("#23787528375");
                            }
                            // The reader, the command and the raised counter all stay alive while
                            // the caller handles this row, so ManageConnection cannot recycle
                            // mid-enumeration.
                            yield return record;
                        }
                    }
                }
            }
            finally
            {
                lock (SqlProcessesInProgressLocker)
                    SqlProcessesInProgress--;
            }
        }

        /// <summary>
        /// Keyed on mac, so updating an existing gateway replaces its name and address.
        /// </summary>
        public void updateGatewayInfo(string mac, string name, string ipaddress)
        {
            ExecuteSQL(
                "INSERT OR REPLACE INTO GatewaysEx (mac, name, ipaddress) VALUES (@1, @2, @3)",
                new object[] { mac, name, ipaddress });
        }

        /// <summary>
        /// Follows the same wait, count and positional-binding steps as SelectSQL but runs at once
        /// and returns nothing. The finally block lowers the counter before any exception reaches
        /// the caller.
        /// </summary>
        private void ExecuteSQL(string sql, object[] parameters)
        {
            ManageConnection();
            
            while (SqlOperationsLocked)
                Thread.Sleep(1000);

            lock (SqlProcessesInProgressLocker)
                SqlProcessesInProgress++;

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(sql))
                {
                    command.Connection = _getConnection();
                    if (parameters != null)
                    {
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            SQLiteParameter parameter = command.CreateParameter();
                            parameter.ParameterName = "@" + (i + 1);
                            parameter.Value = parameters[i];
                            command.Parameters.Add(parameter);
                        }
                    }
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                lock (SqlProcessesInProgressLocker)
                    SqlProcessesInProgress--;
            }
        }

        /// <summary>
        /// A mac with no row deletes nothing and raises no error.
        /// </summary>
        public void deleteGateway(string mac)
        {
            ExecuteSQL("DELETE FROM GatewaysEx WHERE mac == @1", new object[] { mac });
        }

        /// <summary>
        /// Empties Pages, Cache and Logs and both in-memory caches. Gateways, node events, export
        /// values and the action log are kept. cachNodeList is left as it is, while the 'active'
        /// rows it is rebuilt from are deleted, so the next constructor loads no nodes.
        /// </summary>
        public void DeleteAll()
        {
            lock (PagesTableLock)
                ExecuteSQL("DELETE FROM Pages", new object[] { });
            lock (CacheTableLock)
                ExecuteSQL("DELETE FROM Cache", new object[] { });
            ExecuteSQL("DELETE FROM Logs", new object[] { });
            lock (CacheTableLock)
                cacheLevel2.Clear();
            lock (PagesTableLock)
                cacheLevel2Pages.Clear();
        }

        /// <summary>
        /// Yields events newest first. Because of the NodeEvents key there is at most one event per
        /// node.
        /// </summary>
        public IEnumerable<NodeEvent> getNodeEvents()
        {
            foreach (var record in this.SelectSQL(
                "SELECT nodeserial, eventname, eventtime, eventdata FROM NodeEvents ORDER BY eventtime DESC",
                null,
                new Type[] { typeof(uint), typeof(string), typeof(DateTime), typeof(string) }))
            {
                NodeEvent nodeEvent = new NodeEvent();
                nodeEvent.SerialNumber = (uint)record[0];
                nodeEvent.Name = record[1] as string;
                nodeEvent.Time = (DateTime)record[2];
                nodeEvent.Data = record[3] as string;

                yield return nodeEvent;
            }
        }

        public void addNodeEvent(uint serialNumber, string eventName, DateTime eventTime, string eventData)
        {
            ExecuteSQL(
                "INSERT OR REPLACE INTO NodeEvents (nodeserial, eventname, eventtime, eventdata) VALUES (@1, @2, @3, @4)",
                new object[] { serialNumber, eventName, eventTime, eventData });
        }

        /// <summary>
        /// Returns true only when the stored text equals "true" ignoring case, which matches the
        /// "True" written by setNodeValue(bool). Missing keys come back as "" and give false.
        /// </summary>
        public bool getNodeBoolValue(uint serialNumber, string key)
        {
            string value = getNodeValue(serialNumber, key);
            if (value == null)
                return false;
            else
                return String.Compare(value, "true", true) == 0;
        }

        /// <summary>
        /// Parses the 14-digit ddMMyyyyHHmmss form the setters write. Null or empty gives null, and
        /// any other text throws FormatException.
        /// </summary>
        public DateTime? getNodeDateValue(uint serialNumber, string key)
        {
            string value = getNodeValue(serialNumber, key);
            if (string.IsNullOrEmpty(value))
                return null;
            return DateTime.ParseExact(value, "ddMMyyyyHHmmss", null);
        }

        /// <summary>
        /// Read-through cache: it returns a cached value whenever the key is present, even if that
        /// value is null or "". On a miss it queries the table and caches the result, storing ""
        /// when there is no row, so repeated lookups of a missing key stay in memory until a setter
        /// writes it. Holding CacheTableLock throughout keeps this from interleaving with the
        /// setters' cache updates.
        /// </summary>
        public string getNodeValue(uint serialNumber, string key)
        {
            lock (CacheTableLock)
            {
                // caching:
                if (!cacheLevel2.ContainsKey(serialNumber))
                    cacheLevel2[serialNumber] = new Dictionary<string, string>();
                if (cacheLevel2[serialNumber].ContainsKey(key))
                    return cacheLevel2[serialNumber][key];

                string value = "";
                foreach (var record in
                    SelectSQL("SELECT value FROM Cache WHERE nodeserial == @1 AND name == @2", new object[] { serialNumber, key }, new Type[] { typeof(string) }))
                {
                    // The (nodeserial, name) key allows at most one row. A NULL column yields
                    // null, which is then cached as null.
                    value = (string)record[0];
                }

                // write in cache
                cacheLevel2[serialNumber][key] = value;

                return value;
            }
        }


        /// <summary>
        /// Always reads the table, not cacheLevel2, so a name written by setNodeValue appears only
        /// once its background write has run.
        /// </summary>
        public List<string> getNodeValueNames(uint serialNumber)
        {
            List<string> list = new List<string>();
            lock (CacheTableLock)
            {
                foreach (var record in
                    SelectSQL("SELECT name FROM Cache WHERE nodeserial == @1", new object[] { serialNumber }, new Type[] { typeof(string) }))
                {
                    list.Add(record[0] as string);
                }
            }
            return list;
        }

        /// <summary>
        /// Missing or empty values give 0. Any other non-numeric text makes long.Parse throw
        /// FormatException.
        /// </summary>
        public long getNodeLongValue(uint serialNumber, string key)
        {
            string value = getNodeValue(serialNumber, key);
            if (string.IsNullOrEmpty(value))
                return 0;
            return long.Parse(value);
        }

        /// <summary>
        /// Writes many node values in one transaction under CacheTableLock, turning each into the
        /// same string form the single-value setters use and updating cacheLevel2 before each
        /// insert. It does the wait and count steps itself rather than calling ExecuteSQL, so one
        /// command can be reused for every row. A null or empty dictionary returns before touching
        /// the database.
        /// </summary>
        public void setNodeValues(Dictionary<uint, Dictionary<string, object>> values)
        {
            if (values == null)
                return;
            if (values.Keys.Count == 0)
                return;

            ManageConnection();

            while (SqlOperationsLocked)
                Thread.Sleep(1000);

            lock (SqlProcessesInProgressLocker)
                SqlProcessesInProgress++;

            try
            {
                var sqliteConnection = _getConnection();

                lock (CacheTableLock)
                {
                    using (var cmd = new SQLiteCommand(sqliteConnection))
                    using (SQLiteTransaction t = sqliteConnection.BeginTransaction())
                    {
                        // The command is reused for every row; its parameters are cleared and
                        // added again for each value.
                        cmd.CommandText = "INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, @2, @3)";

                        foreach (var nodeserial in values.Keys)
                        {
                            var nodedata = values[nodeserial];
                            foreach (var name in nodedata.Keys)
                            {
                                cmd.Parameters.Clear();

                                string value = null;
                                var rawValue = nodedata[name];
                                if (rawValue == null)
                                    value = null;
                                else if (rawValue is string)
                                    value = rawValue as string;
                                else if (rawValue is bool)
                                    value = ((bool)rawValue) ? "True" : "False";
                                else if (rawValue is long)
                                    value = rawValue.ToString();
                                else if (rawValue is DateTime)
                                    value = ((DateTime)rawValue).ToString("ddMMyyyyHHmmss");
                                else if (rawValue is DateTime?)
                                    value = ((DateTime?)rawValue).Value.ToString("ddMMyyyyHHmmss");
                                else
                                    throw new Exception("Error #020102062015: Unknown type.");

                                // caching
                                if (!cacheLevel2.ContainsKey(nodeserial))
                                    cacheLevel2[nodeserial] = new Dictionary<string, string>();
                                cacheLevel2[nodeserial][name] = value;

                                // set value
                                SQLiteParameter parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@1";
                                parameter.Value = nodeserial;
                                cmd.Parameters.Add(parameter);
                                parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@2";
                                parameter.Value = name;
                                cmd.Parameters.Add(parameter);
                                parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@3";
                                parameter.Value = value;
                                cmd.Parameters.Add(parameter);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        t.Commit();
                    }
                }
            }
            finally
            {
                lock (SqlProcessesInProgressLocker)
                    SqlProcessesInProgress--;
            }
        }

        /// <summary>
        /// Stored as day, month, four-digit year, hour, minute and second with no separators, which
        /// getNodeDateValue parses back.
        /// </summary>
        public void setNodeValue(uint serialNumber, string key, DateTime value)
        {
            setNodeValue(serialNumber, key, value.ToString("ddMMyyyyHHmmss"));
        }
        /// <summary>
        /// Null is stored as "", which getNodeDateValue reads back as null.
        /// </summary>
        public void setNodeValue(uint serialNumber, string key, DateTime? value)
        {
            if (value == null)
                setNodeValue(serialNumber, key, "");
            else
                setNodeValue(serialNumber, key, ((DateTime)value).ToString("ddMMyyyyHHmmss"));
        }

        /// <summary>
        /// Updates cacheLevel2 at once, so reads in this process see the new value immediately. The
        /// row is then written on a new background thread that takes CacheTableLock, so the call
        /// returns before the write happens and any write error is raised on that thread, not here.
        /// Background threads do not keep the process alive, so a write still pending at exit may
        /// never run.
        /// </summary>
        public void setNodeValue(uint serialNumber, string key, string value)
        {
            // caching
            lock (CacheTableLock)
            {
                if (!cacheLevel2.ContainsKey(serialNumber))
                    cacheLevel2[serialNumber] = new Dictionary<string, string>();
                cacheLevel2[serialNumber][key] = value;
            }

            // set value
            new Thread(() => { lock (CacheTableLock) { ExecuteSQL("INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, @2, @3)", new object[] { serialNumber, key, value }); } }) { IsBackground = true }.Start();
        }

        public void setNodeValue(uint serialNumber, string key, long value)
        {
            setNodeValue(serialNumber, key, value.ToString());
        }

        public void setNodeValue(uint serialNumber, string key, bool value)
        {
            setNodeValue(serialNumber, key, (value) ? "True" : "False");
        }

        /// <summary>
        /// Returns the cached blob when one exists. Otherwise it reads Pages and returns null if
        /// there is no row. A database read does not fill the cache, so only pages written through
        /// setPages in this process are served from memory.
        /// </summary>
        public byte[] getPage(uint serialNumber, string logid, uint pageNumber)
        {
            byte[] value = null;

            // Every level is checked for null because deleteAllLogs(serial) stores null for a
            // serial.
            lock (PagesTableLock)
                if (cacheLevel2Pages != null)
                    if (cacheLevel2Pages.ContainsKey(serialNumber))
                        if (cacheLevel2Pages[serialNumber] != null)
                            if (cacheLevel2Pages[serialNumber].ContainsKey(logid))
                                if (cacheLevel2Pages[serialNumber][logid] != null)
                                    if (cacheLevel2Pages[serialNumber][logid].ContainsKey(pageNumber))
                                        return cacheLevel2Pages[serialNumber][logid][pageNumber];

            lock (PagesTableLock)
            {
                foreach (var record in
                    SelectSQL("SELECT data FROM Pages WHERE nodeserial == @1 AND pagenum == @2 AND logid == @3",
                    new object[] { serialNumber, pageNumber, logid }, new Type[] { typeof(object) }))
                {
                    value = (byte[])record[0];
                }
            }

            return value;
        }

        /// <summary>
        /// Stores pages given as four parallel lists, where index i in each list describes one
        /// page. If the lengths differ it throws before writing anything. All inserts run in one
        /// transaction under PagesTableLock, and each page is also put into cacheLevel2Pages and
        /// marks its log with a "Dummy" Logs row so that isLogExist and _getLogs find it.
        /// </summary>
        public void setPages(
            List<uint> serialNumber,
            List<string> logid,
            List<uint> pageNumber,
            List<byte[]> pageData)
        {
            if (serialNumber.Count != logid.Count)
                throw new Exception("Wrong parameters");
            if (logid.Count != pageNumber.Count)
                throw new Exception("Wrong parameters");
            if (pageNumber.Count != pageData.Count)
                throw new Exception("Wrong parameters");

            ManageConnection();

            // The raised counter keeps ManageConnection from closing the connection during the
            // batch, including inside the ExecuteSQL calls made by setLogsParameter, which see a
            // nonzero count.
            lock (SqlProcessesInProgressLocker)
                SqlProcessesInProgress++;

            try
            {
                var sqliteConnection = _getConnection();

                lock (PagesTableLock)
                {
                    using (var cmd = new SQLiteCommand(sqliteConnection))
                    using (SQLiteTransaction t = sqliteConnection.BeginTransaction())
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO Pages (nodeserial, pagenum, logid, data) VALUES (@1, @2, @3, @4)";

                        var sw = new Stopwatch();
                        sw.Start();
                        for (int i = 0; i < serialNumber.Count; i++)
                        {
                            cmd.Parameters.Clear();

                            {
                                SQLiteParameter parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@1";
                                parameter.Value = serialNumber[i];
                                cmd.Parameters.Add(parameter);
                            }
                            {
                                SQLiteParameter parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@2";
                                parameter.Value = pageNumber[i];
                                cmd.Parameters.Add(parameter);
                            }
                            {
                                SQLiteParameter parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@3";
                                parameter.Value = logid[i];
                                cmd.Parameters.Add(parameter);
                            }
                            {
                                SQLiteParameter parameter = cmd.CreateParameter();
                                parameter.ParameterName = "@4";
                                parameter.Value = pageData[i];
                                cmd.Parameters.Add(parameter);
                            }
                            cmd.ExecuteNonQuery();


                            // Missing or null cache levels are created on demand, including the
                            // null that deleteAllLogs(serial) leaves.
                            if (cacheLevel2Pages == null)
                                cacheLevel2Pages = new Dictionary<uint, Dictionary<string, Dictionary<uint, byte[]>>>();
                            if (!cacheLevel2Pages.ContainsKey(serialNumber[i]))
                                cacheLevel2Pages[serialNumber[i]] = new Dictionary<string, Dictionary<uint, byte[]>>();
                            if (cacheLevel2Pages[serialNumber[i]] == null)
                                cacheLevel2Pages[serialNumber[i]] = new Dictionary<string, Dictionary<uint, byte[]>>();
                            if (!cacheLevel2Pages[serialNumber[i]].ContainsKey(logid[i]))
                                cacheLevel2Pages[serialNumber[i]][logid[i]] = new Dictionary<uint, byte[]>();
                            cacheLevel2Pages[serialNumber[i]][logid[i]][pageNumber[i]] = pageData[i];

                            // write stored logs mark:
                            setLogsParameter(serialNumber[i], logid[i], "Dummy", "");
                        }
                        t.Commit();
                        sw.Stop();
                    }
                }
            }
            finally
            {
                lock (SqlProcessesInProgressLocker)
                    SqlProcessesInProgress--;
            }
        }


        /// <summary>
        /// Returns defaultValue when there is no row. If a row exists with a NULL value, it returns
        /// null instead.
        /// </summary>
        public string getLogsParameter(uint serialNumber, string logid, string parameter, string defaultValue = null)
        {
            string value = defaultValue;
            foreach (var record in
                SelectSQL("SELECT value FROM Logs WHERE nodeserial == @1 AND logid == @2 AND name == @3",
                new object[] { serialNumber, logid, parameter }, new Type[] { typeof(string) }))
            {
                value = (record[0] as string);
            }
            return value;
        }

        public void setLogsParameter(uint serialNumber, string logid, string parameter, string value)
        {
            ExecuteSQL(
                "INSERT OR REPLACE INTO Logs (nodeserial, logid, name, value) VALUES (@1, @2, @3, @4)",
                new object[] { serialNumber, logid, parameter, value });
        }

        /// <summary>
        /// Yields page numbers in ascending order. PagesTableLock is taken on the enumerating
        /// thread and held between yields until enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<uint> _getLogsPages(uint serialNumber, string logId)
        {
            lock (PagesTableLock)
            {
                foreach (var record in SelectSQL(
                    "SELECT pagenum FROM Pages WHERE nodeserial == @1 AND logid == @2 ORDER BY pagenum",
                    new object[] { serialNumber, logId }, new Type[] { typeof(uint) }))
                {
                    yield return (uint)record[0];
                }
            }
        }
        /// <summary>
        /// Returns true if any Logs row exists for the log, and the "Dummy" row from setPages
        /// counts. Returning inside the foreach disposes the query enumerator.
        /// </summary>
        public bool isLogExist(uint serialNumber, string logID)
        {
            foreach (var record in 
                SelectSQL(
                    "SELECT logid FROM Logs WHERE nodeserial == @1 AND logid == @2" ,
                    new object[]{serialNumber, logID},
                    new Type[] { typeof(string) }))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// DISTINCT is needed because one log usually has several parameter rows in Logs.
        /// </summary>
        public IEnumerable<string> _getLogs(uint serialNumber)
        {
            foreach (var record in SelectSQL(
                "SELECT DISTINCT logid FROM Logs WHERE nodeserial == @1 ORDER BY logid",
                new object[] { serialNumber }, new Type[] { typeof(string) }))
            {
                yield return record[0] as string;
            }
        }

        /// <summary>
        /// Reads from Pages instead of Logs, so a log that has parameters but no stored pages
        /// appears only in _getLogs.
        /// </summary>
        public IEnumerable<string> _getLogsFromPages(uint serialNumber)
        {
            lock (PagesTableLock)
            {
                foreach (var record in SelectSQL(
                    "SELECT DISTINCT logid FROM Pages WHERE nodeserial == @1 ORDER BY logid",
                    new object[] { serialNumber }, new Type[] { typeof(string) }))
                {
                    yield return record[0] as string;
                }
            }
        }


        /// <summary>
        /// Marks the node inactive by writing 'active' = 0 instead of deleting the row, and the
        /// constructor skips such rows. An unknown serial still gets a row written.
        /// </summary>
        public void removeNode(uint serial)
        {
            lock (NodesLock)
            {
                if (cachNodeList.ContainsKey(serial))
                    cachNodeList.Remove(serial);
                ExecuteSQL("INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, 'active', 0)",
                        new object[] { serial });
            }
        }

        /// <summary>
        /// Repeated calls for the same serial leave a single entry and a single row.
        /// </summary>
        public void addNode(uint serial)
        {
            lock (NodesLock)
            {
                cachNodeList[serial] = true;
                ExecuteSQL("INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, 'active', 1)",
                        new object[] { serial });
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while nodes are added or removed.
        /// </summary>
        public List<uint> GetAllNodes()
        {
            List<uint> list = new List<uint>();
            lock (NodesLock)
            {
                foreach (var serial in cachNodeList.Keys)
                {
                    list.Add(serial);
                }
            }
            return list;
        }

        /// <summary>
        /// Clears Logs and Pages for every node, including the "Dummy" marks. The Cache table and
        /// cacheLevel2 are left alone.
        /// </summary>
        public void deleteAllLogs()
        {
            ExecuteSQL("DELETE FROM Logs", new object[] { });
            lock (PagesTableLock)
            {
                ExecuteSQL("DELETE FROM Pages", new object[] { });
                cacheLevel2Pages.Clear();
            }
        }

        /// <summary>
        /// Stores null for the serial instead of removing the key; getPage and setPages treat that
        /// null as an empty entry.
        /// </summary>
        public void deleteAllLogs(uint serialNumber)
        {
            ExecuteSQL("DELETE FROM Logs WHERE nodeserial == @1", new object[] { serialNumber });
            lock (PagesTableLock)
            {
                ExecuteSQL("DELETE FROM Pages WHERE nodeserial == @1", new object[] { serialNumber });
                cacheLevel2Pages[serialNumber] = null;
            }
        }

        /// <summary>
        /// Removes one log's rows from both tables and drops its cached pages.
        /// </summary>
        public void deleteLogs(uint serialNumber, string logId)
        {
            ExecuteSQL("DELETE FROM Logs WHERE nodeserial == @1 AND logid == @2", new object[] { serialNumber, logId });
            lock (PagesTableLock)
            {
                ExecuteSQL("DELETE FROM Pages WHERE nodeserial == @1 AND logid == @2", new object[] { serialNumber, logId });
                if (cacheLevel2Pages != null && cacheLevel2Pages.ContainsKey(serialNumber) && cacheLevel2Pages[serialNumber] != null && cacheLevel2Pages[serialNumber].ContainsKey(logId))
                    cacheLevel2Pages[serialNumber].Remove(logId);
            }
        }

        /// <summary>
        /// Deletes a single page. The log's other pages and its Logs rows remain, so isLogExist
        /// still reports the log.
        /// </summary>
        public void deleteLogPage(uint serialNumber, string logId, uint pageNumber)
        {
            lock (PagesTableLock)
            {
                ExecuteSQL("DELETE FROM Pages WHERE nodeserial == @1 AND logid == @2 AND pagenum == @3", new object[] { serialNumber, logId, pageNumber });
                if (cacheLevel2Pages != null && cacheLevel2Pages.ContainsKey(serialNumber) && cacheLevel2Pages[serialNumber] != null && cacheLevel2Pages[serialNumber].ContainsKey(logId))
                    cacheLevel2Pages[serialNumber][logId].Remove(pageNumber);
            }
        }

    }

}

using System.Data.SQLite;

namespace BrivoZo
{
    /// <summary>
    /// A wrapper around the SQLite class that let's me use string inputs and outputs with
    /// no exceptions - and keeps track of errors
    /// </summary>
    public class SQLite
    {
        /// <summary>
        /// Every command uses this connection, so Open must run before any Execute call or Get
        /// call.
        /// </summary>
        private SQLiteConnection? connection;    // the current connection
        /// <summary>
        /// Only one reader is tracked; a later ExecuteReader replaces it without closing the
        /// earlier one.
        /// </summary>
        private SQLiteDataReader? dataReader;    // the current data reader
        private bool logging;                   // logging toggle
        private string logPath;                 // directory to write log files to
        private string error;                   // last error
        /// <summary>
        /// Only Get* readers set this, and each Execute* call clears it again.
        /// </summary>
        private bool outOfData;                 // set when Get* functions try to read out-of-bounds data.

        /// <summary>
        /// Test if an error exists
        /// </summary>
        public bool HasErrors { get { return error != ""; } }

        /// <summary>
        /// Test if data rows are present
        /// </summary>
        public bool HasRows { get { if (dataReader == null) return false;  return dataReader.HasRows; } }

        /// <summary>
        /// Return how many rows were affected
        /// </summary>
        public int RecordsAffected { get { if (dataReader == null) return 0;  return dataReader.RecordsAffected; } }

        /// <summary>
        /// Return the number of columns in the current result set.
        /// </summary>
        public int FieldCount { get { if (dataReader == null) return 0; return dataReader.FieldCount; } }

        /// <summary>
        /// Return the number of steps that a query took before returning.
        /// </summary>
        public int StepCount { get { if (dataReader == null) return 0; return dataReader.StepCount; } }

        /// <summary>
        /// Return the last error message generated
        /// </summary>
        public string Error { get { return error; } }

        /// <summary>
        /// Returns true if Get* functions try to read out-of-bounds data.
        /// </summary>
        public bool OutOfData { get { return outOfData; } }

        /// <summary>
        /// Error starts empty so HasErrors is false until a command fails.
        /// </summary>
        public SQLite()
        {
            error = "";
        }

        /// <summary>
        /// Opens a memory-based database so we don't keep trying to re-open or create a db file.
        /// </summary>
        public void Open()  // memory based open always starts newly
        {
            // open a memory based database
            connection = new SQLiteConnection("Data Source=:memory:;Version=3;");
            // Each call creates a new in-memory database, so tables from an earlier Open are not
            // carried over.
            connection.Open();
        }

        /// <summary>
        /// Open a connection to a sqlite .db file.
        /// missionCritical = false writes it with asychronous writes - faster, but less reliable
        ///                 = true  writes it with synchronous writes - slower and safer
        /// </summary>
        /// <param name="path">Path to a .db file.  Will create a new one if not already present</param>
        /// <param name="missionCritical">Set to true to use synchronous writes, default is asynchronous</param>
        public void Open(string path, bool missionCritical = false)
        {
            // Without missionCritical the connection uses Synchronous=OFF and WAL journaling,
            // which trades durability for speed.
            if (!missionCritical)
            {
                // The path is joined into the connection string as given, so a ';' in it would be
                // read as an extra setting.
                connection = new SQLiteConnection("Data Source=" + path + ";Version=3;Synchronous=OFF;Journal Mode=WAL;");
                connection.Open();
            }
            else
            {
                connection = new SQLiteConnection("Data Source=" + path + ";Version=3;");
                connection.Open();
            }
        }

        /// <summary>
        /// Return the version of SQLite we are working with
        /// </summary>
        public string GetVersion()
        {
            string sql = "SELECT Sqlite_VERSION()";
            return ExecuteScalar(sql);
        }

        /// <summary>
        /// Clear any error messages set
        /// </summary>
        public void ClearError()
        {
            error = "";
        }

        /// <summary>
        /// Log a command unless logging is disabled
        /// </summary>
        /// <param name="contents">Text to log to file</param>
        private void log(string contents)
        {
            // Logging stays off until StartLogging is called.
            if (logging)
            {
                try
                {
                    DateTime applicationTime = DateTime.Now;
                    string formattedTime = applicationTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // The log path is used as a file name to append to, one line per entry.
                    System.IO.File.AppendAllText(logPath, formattedTime + ": " + contents + "\n");
                }
                catch (Exception)
                {
                    // When a write fails, logging is switched off for good instead of failing
                    // every later command.
                    logging = false;
                    logPath = "";
                }
            }
        }

        /// <summary>
        /// Double single quotes so text can be used inside a SQL string literal
        /// </summary>
        /// <param name="text">Text to escape</param>
        /// <returns>Escaped text, or "" for null</returns>
        private static string escape(string? text)
        {
            // Null becomes "" and each ' becomes '', so O'Brien is written as O''Brien inside
            // '...'.
            return (text ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Quote a table name so it can be used as a SQL identifier
        /// </summary>
        /// <param name="name">Table name to quote</param>
        /// <returns>Quoted identifier</returns>
        private static string quoteName(string? name)
        {
            // Double quotes are doubled and the whole name is wrapped in them, so a"b becomes
            // "a""b".
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Start logging of commands loggin all actions to the path provided
        /// </summary>
        /// <param name="path">Directory to write log file to</param>
        public void StartLogging(string path)
        {
            logging = true;
            logPath = path;
        }

        /// <summary>
        /// Stop logging
        /// </summary>
        public void StopLogging()
        {
            logging = false;
            logPath = "";
        }

        /// <summary>
        /// Runs a command expecting one result
        /// </summary>
        /// <param name="sql">SQL command to execute</param>
        /// <returns>The first returned value, or "" if any error is generated</returns>
        public string ExecuteScalar(string sql)
        {
            return executeScalar(sql);
        }

        /// <summary>
        /// Runs a command with bound parameters expecting one result
        /// </summary>
        private string executeScalar(string sql, params SQLiteParameter[] parameters)
        {
            // State is reset first, so Error and OutOfData only ever describe the latest command.
            outOfData = false;
            error = "";

            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                try
                {
                    command.Parameters.AddRange(parameters);
                    log(sql);
                    // A missing first row gives null, and a database NULL gives DBNull, which
                    // prints as "".
                    object? returned = command.ExecuteScalar();
                    if (returned == null)
                        return "";
                    return returned.ToString();
                }
                catch (Exception e)
                {
                    // The exception is swallowed; callers can only tell an error from a real empty
                    // result by checking HasErrors.
                    error = e.Message;
                    return "";
                }
            }
        }

        /// <summary>
        /// Run command not expecting any result rows
        /// </summary>
        /// <param name="sql">SQL command to execute</param>
        /// <returns>The number of rows updated by the command, or -1 if an error occurred</returns>
        public int ExecuteNonQuery(string sql)
        {
            return executeNonQuery(sql);
        }

        /// <summary>
        /// Run command with bound parameters not expecting any result rows
        /// </summary>
        private int executeNonQuery(string sql, params SQLiteParameter[] parameters)
        {
            outOfData = false;
            error = "";

            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                try
                {
                    command.Parameters.AddRange(parameters);
                    int affected = command.ExecuteNonQuery();
                    // The command is logged only after it succeeds, with its affected row count,
                    // so failed commands never reach the log.
                    log(sql + $" ({affected} affected)");
                    return affected;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    // -1 is the failure marker that InsertKey and UpdateKey test for.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Runs a command expecting a reader
        /// </summary>
        /// <param name="sql">SQL command to execute</param>
        /// <returns>
        ///     True - error occurred
        ///     False - reader is open
        /// </returns>
        public bool ExecuteReader(string sql)
        {
            outOfData = false;
            error = "";

            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                try
                {
                    log(sql);
                    // The reader stays open past the using block; it belongs to this object until
                    // CloseDataReader or Close.
                    dataReader = command.ExecuteReader();
                    return false;   // no error
                }
                catch (Exception e)
                {
                    error = e.Message;
                    // The return value is inverted: true means failure, false means a reader is
                    // ready.
                    return true;
                }
            }
        }

        /// <summary>
        /// Advance the reader to the next record
        /// </summary>
        /// <returns>False - end of results</returns>
        public bool Read()
        {
            // With no reader open this returns false, the same as reaching the end of the rows.
            if (dataReader == null)
                return false;
            return dataReader.Read();
        }

        /// <summary>
        /// Always returns "" whatever the index.
        /// </summary>
        public string GetTableName(int index)
        {
            string result = "";
            return result;
        }

        /// <summary>
        /// Return the current record's column names;
        /// </summary>
        /// <returns>ColumnName1,ColumnName2,ColumnName3</returns>
        public string GetTableNames()
        {
            // Yields one empty entry per column, so three columns give ",," before the trim and ""
            // after it.
            string result = "";
            try
            {
                string tableName;

                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    tableName = "";
                    result += tableName + ",";
                }

                result = result.TrimEnd(',');
            }
            catch
            {
                // Any exception, including having no open reader, only sets OutOfData and leaves
                // Error alone.
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the column name at the specified index
        /// </summary>
        /// <param name="index">0 based column index</param>
        /// <returns>name</returns>
        public string GetName(int index)
        {
            string result = "";
            try
            {
                // An index outside 0..FieldCount-1 throws here and sets OutOfData, giving "".
                result = dataReader.GetName(index);
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the current record's column names;
        /// </summary>
        /// <returns>ColumnName1,ColumnName2,ColumnName3</returns>
        public string GetNames()
        {
            // Names are joined with commas and never quoted, so a name containing a comma cannot
            // be split apart again.
            string result = "";
            try
            {
                string columnName;

                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    columnName = dataReader.GetName(i);
                    result += columnName + ",";
                }

                result = result.TrimEnd(',');
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the current record's column names as a list of strings
        /// </summary>
        /// <returns>List of column names</returns>
        public List<string> GetNamesList()
        {
            List<string> result = new List<string>();
            try
            {
                string columnName;

                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    columnName = dataReader.GetName(i);
                    result.Add(columnName);
                }
            }
            catch
            {
                // Names read before the failure stay in the list that is returned.
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the column type name at the specified index
        /// </summary>
        /// <param name="index">0 based column index</param>
        /// <returns>type name</returns>
        public string GetDataTypeName(int index)
        {
            string result = "";
            try
            {
                result = dataReader.GetDataTypeName(index);
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the current record's column types;
        /// </summary>
        /// <returns>ColumnType1,ColumnType2,ColumnType3</returns>
        public string GetDataTypeNames()
        {
            string result = "";
            try
            {
                string columnType;

                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    columnType = dataReader.GetDataTypeName(i);
                    result += columnType + ",";
                }

                result = result.TrimEnd(',');
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the object value from the current record at the specific index
        /// </summary>
        /// <param name="index">0-based</param>
        /// <returns>Requested value as a string</returns>
        public string GetValue(int index)
        {
            string result = "";
            try
            {
                // A NULL column gives DBNull, which becomes "".
                result = dataReader.GetValue(index).ToString();
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the current record's column values;
        /// </summary>
        /// <returns>Value1,Value2,Value3</returns>
        public string GetValues()
        {
            string result = "";
            try
            {
                object returned;

                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    returned = dataReader.GetValue(i);
                    // A comma inside a value cannot be told apart from the separator.
                    result += returned?.ToString() + ",";
                }

                result = result.TrimEnd(',');
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Return the current record's column values as a List of strings;
        /// </summary>
        /// <returns>List of column values</returns>
        public List<string> GetValuesList()
        {
            List<string> result = new List<string>();
            try
            {
                object returned;

                for (int i = 0; i < dataReader.FieldCount; i++)
                {
                    returned = dataReader.GetValue(i);
                    // Values read before a failure stay in the returned list.
                    result.Add(returned.ToString());
                }
            }
            catch
            {
                outOfData = true;
            }
            return result;
        }

        /// <summary>
        /// Run a SQL command that will return a single column
        /// </summary>
        /// <param name="sql">SQL command to run</param>
        /// <returns>values as a comma separated string</returns>
        private string ask(string sql)
        {
            // Values are read from column 0 only; a null result means the query failed, which is
            // different from "" for no rows.
            if (ExecuteReader(sql) == false)
            {
                string result = "";
                while (dataReader.Read())
                {
                    string item = GetValue(0);
                    result += item + ",";
                }
                // Trim removes commas at both ends, so empty first or last values vanish from the
                // result.
                result = result.Trim(',');
                return result;
            }
            return null;
        }

        /// <summary>
        /// Run a SQL command that will return a single column
        /// </summary>
        /// <param name="sql">SQL command to run</param>
        /// <returns>values as a List<string></returns>
        private List<string> askList(string sql)
        {
            // A null list means the query failed; an empty list means no rows matched.
            if (ExecuteReader(sql) == false)
            {
                List<string> result = new List<string>();
                while (dataReader.Read())
                {
                    string item = GetValue(0);
                    result.Add(item);
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Return all user defined tables in the database
        /// </summary>
        /// <returns>Table1,Table2,Table3</returns>
        public string GetAllTables()
        {
            // Tables whose names begin with sqlite_ are internal and left out; '_' is a LIKE
            // wildcard, so any name starting with "sqlite" plus one more character is also left
            // out.
            string sql = "SELECT name FROM Sqlite_master WHERE type = 'table' AND name NOT LIKE 'Sqlite_%' ORDER BY name;";
            return ask(sql);
        }

        /// <summary>
        /// Return all user defined tables in the database
        /// </summary>
        /// <returns>List of Table names</returns>
        public List<string> GetAllTablesList()
        {
            string sql = "SELECT name FROM Sqlite_master WHERE type = 'table' AND name NOT LIKE 'Sqlite_%' ORDER BY name;";
            return askList(sql);
        }

        /// <summary>
        /// Return all of the column names defined in the requested table
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <returns>Column1,Column2,Column3</returns>
        public string GetTableColumns(string table)
        {
            string sql = "SELECT name FROM pragma_table_info('" + escape(table) + "')";
            return ask(sql);
        }

        /// <summary>
        /// Return all of the column names defined in the requested table
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <returns>List of column names</returns>
        public List<string> GetTableColumnsList(string table)
        {
            // The join skips any column whose name equals the table name, and a table with no
            // columns yields one null name.
            string sql = "SELECT p.name " +
                        "FROM Sqlite_master m " +
                        "LEFT OUTER JOIN pragma_table_info(m.name) p " +
                        "ON m.name <> p.name " +
                        "WHERE m.name = '" + escape(table) + "' " +
                        "ORDER BY p.name";
            return askList(sql);
        }

        /// <summary>
        /// Return whether a table, has a given key in its Key field
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Key to find in the key field</param>
        /// <returns>True - found</returns>
        public bool HasKey(string table, string key)
        {
            // Key tables need a Key column, plus Value and ID columns for the other key calls.
            string sql = $"SELECT COUNT(*) FROM {quoteName(table)} WHERE Key = @key";
            // When the query fails, "" parses to 0, so a failure reads as key missing.
            return Util.Int(executeScalar(sql, new SQLiteParameter("@key", key ?? ""))) > 0;
        }

        /// <summary>
        /// Return the value for the requested key in the requested table
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Key to find in the key field</param>
        public string GetKey(string table, string key)
        {
            string sql = $"SELECT Value FROM {quoteName(table)} WHERE Key = @key";
            // A missing key gives "", the same as a stored empty value or an error.
            return executeScalar(sql, new SQLiteParameter("@key", key ?? ""));
        }

        /// <summary>
        /// Insert a new key into the requested table, with the value provided.
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Key to insert</param>
        /// <returns>ID of the row, or 0 on error</returns>
        public int InsertKey(string table, string key, string value)
        {
            string sql = $"INSERT INTO {quoteName(table)} (Key, Value) VALUES (@key, @value)";
            // Any failure, such as a missing table, returns 0 before the ID lookup runs.
            if (executeNonQuery(sql, new SQLiteParameter("@key", key ?? ""), new SQLiteParameter("@value", value)) == -1)
                return 0;

            // The ID is found by key, so when keys repeat this returns the first match and not
            // always the new row.
            sql = $"SELECT ID FROM {quoteName(table)} WHERE Key = @key";
            string ID = executeScalar(sql, new SQLiteParameter("@key", key ?? ""));
            return Util.Int(ID);
        }

        /// <summary>
        /// Update a key in the requested table, with the value provided
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Key to update</param>
        /// <returns>ID of the row, or 0 on error</returns>
        public int UpdateKey(string table, string key, string value)
        {
            string sql = $"UPDATE {quoteName(table)} SET Value = @value WHERE Key = @key";
            // Updating a key that does not exist affects 0 rows and is not an error, so the ID
            // lookup that follows returns 0.
            if (executeNonQuery(sql, new SQLiteParameter("@value", value), new SQLiteParameter("@key", key ?? "")) == -1)
                return 0;

            sql = $"SELECT ID FROM {quoteName(table)} WHERE Key = @key";
            string ID = executeScalar(sql, new SQLiteParameter("@key", key ?? ""));
            return Util.Int(ID);
        }

        /// <summary>
        /// Insert or update a key with the value provided, depending whether it already has the key or not.
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Key to update or insert</param>
        /// <returns>ID of the row, or 0 on error</returns>
        public int UpsertKey(string table, string key, string value)
        {
            // The check and the write are two commands, so another writer in between can lead to a
            // duplicate insert.
            if (HasKey(table, key) == false)
                return InsertKey(table, key, value);
            return UpdateKey(table, key, value);
        }

        /// <summary>
        /// Delete a key and its value from type table provided
        /// </summary>
        /// <param name="table">Name of the table</param>
        /// <param name="key">Key to delete</param>
        public void DeleteKey(string table, string key)
        {
            string sql = $"DELETE FROM {quoteName(table)} WHERE Key = @key";
            // Errors are only recorded in Error; nothing is returned.
            executeNonQuery(sql, new SQLiteParameter("@key", key ?? ""));
        }

        /// <summary>
        /// Close the current data reader, if present
        /// </summary>
        public void CloseDataReader()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                // The field is nulled so Read and the Get* calls behave as if no reader is open.
                dataReader = null!;
            }
        }

        /// <summary>
        /// Close the current connection, and free any resources used by it.
        /// </summary>
        public void Close()
        {
            // The reader is closed before its connection.
            if (dataReader != null)
                dataReader.Close();
            if (connection != null)
                connection.Close();
            dataReader = null!;
            connection = null!;
            // The forced collection and finalizer wait let pending SQLite handles be released, so
            // the database file is no longer held open.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}

/*
 * Exposes an SQLite database to LiquidBasic by holding one SQLite object and forwarding almost
 * every call to it. The constructor without arguments opens a connection with no path and names it
 * Untitled.db. The path constructor resolves the name through the process FileManager before
 * opening. A few methods add checks that report problems as process errors: ExecuteNonQuery on a
 * -1 result, GetKey and UpdateKey on a missing key, and InsertKey on an existing one. dispose
 * closes the connection and shutdown drops the reference, so the wrapper members only work between
 * construction and shutdown.
 */
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public class Database : Object
    {
        protected string name;
        protected string path;
        protected SQLite sqLite;
        public string Name => name;                             // Accessors
        public string Path => path;
        /// <summary>
        /// These accessors read through sqLite, which shutdown sets to null, so using them after
        /// shutdown throws NullReferenceException.
        /// </summary>
        public bool HasErrors => sqLite.HasErrors;              // sqLite wrapper accessors
        public bool HasRows => sqLite.HasRows;
        public int RecordsAffected => sqLite.RecordsAffected;
        public int FieldCount => sqLite.FieldCount;
        public int StepCount => sqLite.StepCount;
        public bool OutOfData => sqLite.OutOfData;

        public string Error => sqLite.Error;                    // Property
        public Database(Exec.Sandbox sandbox, int id) : base(sandbox, id) { }
        public override string Inspect() { return "Database"; }
        public new void Constructor()
        {
            base.Constructor();
            // Path stays empty here, so Path being "" marks a database opened without a file.
            name = "Untitled.db";
            path = "";
            sqLite = new SQLite();
            sqLite.Open();
        }
        public void Constructor(string path)                   // Liquid constructors
        {
            base.Constructor();
            // Relative names are resolved against the process FileManager, and Name keeps only the
            // last segment of the resolved path.
            var fullPath = process.FileManager.GetFullPath(path);
            name = System.IO.Path.GetFileName(fullPath);
            this.path = fullPath;
            sqLite = new SQLite();
            sqLite.Open(fullPath);
        }
        public void ClearError()                                // sqLite wrapper methods
        {
            sqLite.ClearError();
        }
        public void CloseDataReader()
        {
            sqLite.CloseDataReader();
        }
        public void DeleteKey(string table, string key)
        {
            sqLite.DeleteKey(table, key);
        }
        public int ExecuteNonQuery(string sql)
        {
            // A -1 result means the statement failed; it is turned into a BadSQL process error,
            // and -1 is still returned to the caller.
            var result = sqLite.ExecuteNonQuery(sql);
            if (result == -1)
            {
                var tmpError = sqLite.Error;                    // extract the most recent error message before raising another error
                // Multi-line messages are flattened so the error data stays on one line, e.g.
                // "near x\r\nsyntax error" becomes "near x - syntax error".
                tmpError = tmpError.Replace("\r\n", " - ");
                RaiseError(ErrorCode.BadSQL, tmpError);
                return -1;
            }
            return result;
        }
        public bool ExecuteReader(string sql)
        {
            return sqLite.ExecuteReader(sql);
        }
        public string ExecuteScalar(string sql)
        {
            return sqLite.ExecuteScalar(sql);
        }
        public string GetAllTables()
        {
            return sqLite.GetAllTables();
        }
        public List<string> GetAllTablesList()
        {
            return sqLite.GetAllTablesList();
        }
        public string GetDataTypeName(int index)
        {
            return sqLite.GetDataTypeName(index);
        }
        public string GetDataTypeNames()
        {
            return sqLite.GetDataTypeNames();
        }
        public string GetError()
        {
            return sqLite.Error;
        }
        public string GetKey(string table, string key)
        {
            // Checks HasKey first so that a missing key raises KeyNotFound and returns "" instead
            // of asking the wrapper for a value that is absent.
            if (!sqLite.HasKey(table, key))
            {
                RaiseError(ErrorCode.KeyNotFound, key);
                return "";
            }
            return sqLite.GetKey(table, key);
        }
        public string GetKeySafe(string table, string key)
        {                                                       // Same as above without raising an error
            return (!sqLite.HasKey(table, key)) ? "" : sqLite.GetKey(table, key);
        }
        public string GetName(int index)
        {
            return sqLite.GetName(index);
        }
        public string GetNames()
        {
            return sqLite.GetNames();
        }
        public List<string> GetNamesList()
        {
            return sqLite.GetNamesList();
        }
        public string GetTableColumns(string table)
        {
            return sqLite.GetTableColumns(table);
        }
        public List<string> GetTableColumnsList(string table)
        {
            return sqLite.GetTableColumnsList(table);
        }
        public string GetTableName(int index)
        {
            return sqLite.GetTableName(index);
        }
        public string GetTableNames()
        {
            return sqLite.GetTableNames();
        }
        public string GetValue(int index)
        {
            return sqLite.GetValue(index);
        }
        public string GetValues()
        {
            return sqLite.GetValues();
        }
        public List<string> GetValuesList()
        {
            return sqLite.GetValuesList();
        }
        public string GetVersion()
        {
            return sqLite.GetVersion();
        }
        public bool HasKey(string table, string key)
        {
            return sqLite.HasKey(table, key);
        }
        public int InsertKey(string table, string key, string value)
        {
            // An existing key is left unchanged; the call raises DuplicateKey and returns 0 rows.
            if (sqLite.HasKey(table, key))
            {
                RaiseError(ErrorCode.DuplicateKey, key);
                return 0;
            }
            return sqLite.InsertKey(table, key, value);
        }
        public bool Read()
        {
            return sqLite.Read();
        }
        public int RunScript(string path)
        {
            // The whole file is read into memory and run through sqLite directly, so a -1 result
            // comes back without the BadSQL error that ExecuteNonQuery raises, and a missing file
            // throws from File.ReadAllText.
            var fullPath = process.FileManager.GetFullPath(path);
            var sql = System.IO.File.ReadAllText(fullPath);
            return sqLite.ExecuteNonQuery(sql);
        }
        public void StartLogging(string path)
        {
            // The log path goes through the same FileManager resolution as the database path.
            var fullPath = process.FileManager.GetFullPath(path);
            sqLite.StartLogging(fullPath);
        }
        public void StopLogging()
        {
            sqLite.StopLogging();
        }
        public int UpdateKey(string table, string key, string value)
        {
            // Mirrors InsertKey: updating a key that is absent raises KeyNotFound and returns 0
            // without touching the table.
            if (!sqLite.HasKey(table, key))
            {
                RaiseError(ErrorCode.KeyNotFound, key);
                return 0;
            }
            return sqLite.UpdateKey(table, key, value);
        }
        public int UpsertKey(string table, string key, string value)
        {
            // Does no existence check and raises no error; it inserts or updates as the wrapper
            // decides.
            return sqLite.UpsertKey(table, key, value);
        }
        protected override void dispose()
        {
            // The null-conditional call lets dispose run even after shutdown has already cleared
            // sqLite.
            sqLite?.Close();
            base.dispose();
        }
        protected override void shutdown()
        {
            // Runs after the connection is closed in dispose; every later wrapper call on this
            // object throws.
            sqLite = null;
            base.shutdown();
        }
    }
}

/*
 * Implements the database commands over a table of slots, databases, indexed by selectedDatabase.
 * cmdDbSelect chooses a slot from 1 to MAX_DATABASES, and every other command works on that slot.
 * New and open fill an empty slot through the sandbox object factory, and close returns the object
 * to the sandbox object pool and empties the slot. The remaining commands raise DatabaseNotOpen on
 * an empty slot, then pass the popped SQL or file name to the database and push any single value
 * or integer it returns.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BrivoZo.Liquid
{
	public partial class BasicInterpreter : AppletKit
	{
		/// <summary>
		/// A slot number out of range raises IllegalQuantity and leaves the selection unchanged.
		/// </summary>
		private bool cmdDbSelect()
		{
			int n = (int)vmStack.Pop().Real;
			if (n < 1 || n > MAX_DATABASES)
			{
				throw new BasicException( BasicError.IllegalQuantity);
			}
			selectedDatabase = n;
			return false;
		}

		private bool cmdDbNew()
		{
			// A slot holds one database, so creating or opening into a filled slot raises
			// DatabaseOpen; close it first.
			Database db = databases[selectedDatabase];
			if (db != null)
			{
				throw new BasicException( BasicError.DatabaseOpen);
			}
			try
			{
				db = sandbox.ObjectFactory.NewDatabase(thisId);
			}
			catch
			{
				// Any factory failure becomes UnableToComplete and the slot stays empty.
				throw new BasicException(BasicError.UnableToComplete);
			}
			databases[selectedDatabase] = db;
			return false;
		}

		private bool cmdDbOpen()
		{
			string dbFilename = (string)vmStack.Pop().String;
			Database db = databases[selectedDatabase];
			if (db != null)
			{
				throw new BasicException( BasicError.DatabaseOpen);
			}
			// The file name is resolved with getFullPath before the factory opens it.
			string cpDbFilename = getFullPath(dbFilename);
			try
			{
				db = sandbox.ObjectFactory.NewDatabase(cpDbFilename, thisId);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			databases[selectedDatabase] = db;
			return false;
		}

		private bool cmdDbLogOn()
		{
			string logFilename = (string)vmStack.Pop().String;
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException( BasicError.DatabaseNotOpen);
			}
			// The log path is resolved the same way as database files.
			string cpLogFilename = getFullPath(logFilename);
			db.StartLogging(cpLogFilename);
			return false;
		}

		private bool cmdDbLogOff()
		{
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException( BasicError.DatabaseNotOpen);
			}
			db.StopLogging();
			return false;
		}

		private bool cmdDbGet()
		{
			string sql = vmStack.Pop().String;
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException(BasicError.DatabaseNotOpen);
			}
			string scalar = db.ExecuteScalar(sql);
			vmStack.Push(new Value(scalar));
			return false;
		}

		private bool cmdDbQuery()
		{
			string sql = vmStack.Pop().String;
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException( BasicError.DatabaseNotOpen);
			}
			// The reader's boolean result is pushed as 1 for true or 0 for false.
			int result = db.ExecuteReader(sql) ? 1 : 0;
			vmStack.Push(new Value(result));
			return false;
		}

		private bool cmdDbReadNext()
		{
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException( BasicError.DatabaseNotOpen);
			}
			db.Read();
			return false;
		}

		private bool cmdDbWrite()
		{
			string sql = vmStack.Pop().String;
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException( BasicError.DatabaseNotOpen);
			}
			int result = db.ExecuteNonQuery(sql);
			vmStack.Push(new Value(result));
			return false;
		}

		private bool cmdDbClose()
		{
			Database db = databases[selectedDatabase];
			if (db == null)
			{
				throw new BasicException( BasicError.DatabaseNotOpen);
			}
			try
			{
				// If freeing fails, UnableToComplete is raised and the slot still holds the
				// database.
				sandbox.ObjectPool.Free(db);
				db = null;
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			databases[selectedDatabase] = null;
			return false;
		}
	}
}

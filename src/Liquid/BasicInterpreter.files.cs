/*
 * Compiles BASIC statements for file channels, file and folder management, databases, chat and
 * code generation, drawing, screens, buffers and shifting into pCode, and also provides public
 * database helpers that run at execution time. Each statement parser reads tokens through Match
 * and GetNextToken and emits operands with gExprReal or gExprString. It then emits a single Kernal
 * instruction whose Command consumes those operands, so operands are pushed in the order they
 * appear in the source. The channel statements push the channel number once, Dupe it for each item
 * and Discard it at the end. The public database helpers check a handle against the databases
 * array before forwarding to the Database object.
 */
namespace BrivoZo.Liquid;

using System;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Security.Policy;
using System.Windows.Forms;

using OpenAI_API;

public partial class BasicInterpreter : AppletKit
{
	/// <summary>
	/// Parses "#channel, var, var ..." for a read. Each variable gets a Dupe of the channel,
	/// whatever readVariable emits, a Kernal read, an optional Cast, and a Save into that variable.
	/// </summary>
	private void blitzReadHash()
	{
		// Match only checks the current token, so the explicit GetNextToken is what moves past the
		// '#'.
		Match(Token.Hash);
		GetNextToken();

		this.gExprReal();
		Match(Token.Comma);

		// The GetNextToken at the top of each pass skips the comma that ended the previous item,
		// or the one after the channel, so at least one variable is always required.
		do
		{
			this.GetNextToken();

			// The copy made here is used by this item's Kernal call, which leaves the original
			// channel value for the next item.
			this.addInstruction(pCode.Dupe);

			Match(Token.Identifier);
			String name = scanner.Identifier.ToLower();
			VariableType varType = this.readVariable(name);

			if (this.isReal(varType))
			{
				// FileRead yields a double, and a Cast using the variable's type as its operand
				// narrows it for any other real type.
				this.addInstruction(pCode.Kernal, Command.FileRead);

				if (varType != VariableType.Double)
					this.addInstruction(pCode.Cast, (int)varType);
			}
			else if (this.isString(varType))
			{
				this.addInstruction(pCode.Kernal, Command.FileReadString);
			}
			else
				throw new BasicException(BasicError.TypeMismatch);

			this.addInstruction(pCode.Save);
		}
		while (this.currToken == Token.Comma);
		// Drops the channel value that gExprReal pushed before the loop.
		this.addInstruction(pCode.Discard);
	}

	/// <summary>
	/// Parses "#channel, expr, expr ..." for a write. It uses the same Dupe-per-item pattern as the
	/// read, but it has no Save because the Kernal write consumes the value.
	/// </summary>
	private void blitzWriteHash()
	{
		Match(Token.Hash);
		GetNextToken();

		this.gExprReal();
		Match(Token.Comma);

		do
		{
			this.GetNextToken();

			this.addInstruction(pCode.Dupe);
			// A real expression goes through FileWrite and a string through FileWriteString.
			if (this.gExprValue() == ValueType.Real)
				this.addInstruction(pCode.Kernal, Command.FileWrite);
			else
				this.addInstruction(pCode.Kernal, Command.FileWriteString);
		}
		while (this.currToken == Token.Comma);
		this.addInstruction(pCode.Discard);
	}

	/// <summary>
	/// Same shape as blitzReadHash, but it emits FileInput for real variables and FileLineInput for
	/// string variables.
	/// </summary>
	private void blitzInputHash()
	{
		Match(Token.Hash);
		GetNextToken();

		gExprReal();
		Match(Token.Comma);

		do
		{
			this.GetNextToken();

			this.addInstruction(pCode.Dupe);

			Match(Token.Identifier);
			String name = scanner.Identifier.ToLower();
			VariableType varType = this.readVariable(name);

			if (this.isReal(varType))
			{
				this.addInstruction(pCode.Kernal, Command.FileInput);

				if (varType != VariableType.Double)
					this.addInstruction(pCode.Cast, (int)varType);
			}
			else if (this.isString(varType))
			{
				this.addInstruction(pCode.Kernal, Command.FileLineInput);
			}
			else
				throw new BasicException(BasicError.TypeMismatch);

			this.addInstruction(pCode.Save);
		}
		while (this.currToken == Token.Comma);
		this.addInstruction(pCode.Discard);
	}

	/// <summary>
	/// Parses "#channel, items" for a print. Every item is converted with gExprString and written
	/// with FilePrint. A comma after an item also writes the value 13 through FilePut. A semicolon
	/// adds nothing, and any other token ends the list. For example, "#1, A, B" prints A, puts 13,
	/// prints B, then puts the final 13.
	/// </summary>
	private void blitzPrintHash()
	{
		Match(Token.Hash);
		GetNextToken();

		gExprReal();
		Match(Token.Comma);

		while (true)
		{
			this.GetNextToken();

			// Allows the item list to end straight after a comma or semicolon, including right
			// after the channel.
			if (this.IsEOL())
				break;

			this.addInstruction(pCode.Dupe);
			gExprString();

			this.addInstruction(pCode.Kernal, Command.FilePrint);

			if (this.currToken == Token.Comma)
			{
				this.addInstruction(pCode.Dupe);
				this.addInstruction(pCode.Push, 13.0d);
				this.addInstruction(pCode.Kernal, Command.FilePut);
			}
			else if (this.currToken != Token.Semicolon)
				break;
		}

		// prevToken is still the semicolon when the list ended with one, so a trailing ';'
		// suppresses the final 13, as in "#1, A;".
		if (this.prevToken != Token.Semicolon)
		{
			this.addInstruction(pCode.Dupe);
			this.addInstruction(pCode.Push, 13.0d);
			this.addInstruction(pCode.Kernal, Command.FilePut);
		}
		this.addInstruction(pCode.Discard);
	}

	/// <summary>
	/// "ALL" closes every channel and returns before any channel expression is read. Otherwise an
	/// optional '#' is followed by one channel number.
	/// </summary>
	private void blitzClose()
	{
		if (this.currToken == Token.All)
		{
			this.GetNextToken();

			this.addInstruction(pCode.Kernal, Command.FileCloseAll);
			return;
		}

		if (this.currToken == Token.Hash)
			this.GetNextToken();

		this.gExprReal();
		this.addInstruction(pCode.Kernal, Command.FileClose);
	}

	/// <summary>
	/// Compiles a chain of modifiers in one statement. Each helper consumes its own tokens and
	/// leaves the current token on the next modifier or terminator. EOL or ':' ends the chain, but
	/// only after at least one modifier has been compiled.
	/// </summary>
	private void blitzFile()
	{
		bool any = false;

		while (true)
		{
			switch (this.currToken)
			{
				case Token.EOL:
				case Token.Colon:
					if (!any)
						throw new BasicException(BasicError.ValidModifierExpected);
					return;

				case Token.Rename:
					this.blitzFileRename();
					break;

				case Token.Move:
					this.blitzFileMove();
					break;

				case Token.Copy:
					this.blitzFileCopy();
					break;

				case Token.Delete:
					this.blitzFileDelete();
					break;

				default:
					throw new BasicException(BasicError.ValidModifierExpected);
			}

			any = true;
		}
	}

	/// <summary>
	/// Pushes two path strings in source order for FileRename. Move and Copy below use the same
	/// two-operand layout.
	/// </summary>
	private void blitzFileRename()
	{
		GetNextToken();

		this.gExprString();
		Match(Token.Comma);

		GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.FileRename);
	}

	private void blitzFileMove()
	{
		GetNextToken();

		this.gExprString();
		Match(Token.Comma);

		GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.FileMove);
	}

	private void blitzFileCopy()
	{
		GetNextToken();

		this.gExprString();
		Match(Token.Comma);

		GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.FileCopy);
	}

	/// <summary>
	/// Takes a single path string.
	/// </summary>
	private void blitzFileDelete()
	{
		GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.FileDelete);
	}

	/// <summary>
	/// Unlike the FILE modifiers, this does not call GetNextToken first, so the caller must already
	/// have moved past the keyword. The same holds for MkDir and RmDir.
	/// </summary>
	private void blitzChDir()
	{
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.ChDir);
	}

	private void blitzMkDir()
	{
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.MkDir);
	}

	private void blitzRmDir()
	{
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.RmDir);
	}
	
	/// <summary>
	/// Scans for the first empty slot starting at 1, because handle 0 is never handed out. It
	/// returns 0 when every slot is taken, and callers can test for that since valid handles start
	/// at 1. For example, with slots 1 and 2 open and 3 empty, the result is 3.
	/// </summary>
	public int blitzFreeDB()
	{
		for (int index = 1; index < this.databases.Length; ++index)
		{
			if (this.databases[index] == null)
				return index;
		}
		return 0;
	}

	public String blitzDBError(int handle)
	{
		// Valid handles are 1 through MAX_DATABASES inclusive. Anything outside that range raises
		// IllegalQuantity, while an in-range handle with no open database raises DatabaseNotOpen.
		// The same two checks guard each helper below.
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		// This keeps a multi-line error on one line for the program. For example "a", a line
		// break and "b" become "a: b".
		return db.GetError().Replace(Environment.NewLine, ": ");
	}

	public String blitzDBGetAllTables(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		return db.GetAllTables();
	}

	public String blitzDBGetTableColumns(int handle, String table)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		return db.GetTableColumns(table);
	}

	/// <summary>
	/// Returns the Database's FieldCount directly, with no OutOfData check.
	/// </summary>
	public int blitzDBFieldCount(int handle)
	{
		if (handle < 1 || handle > MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		return db.FieldCount;
	}


	public String blitzDBTable(int handle, int index)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		// The Database reports a missing entry through its OutOfData flag rather than an
		// exception. The flag must therefore be read after this call, and the result is discarded
		// when it is set. The helpers through blitzDBDataTypes follow the same pattern.
		String result = db.GetTableName(index);
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBTables(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetTableNames();
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBColumn(int handle, int index)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetName(index);
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBColumns(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetNames();
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBValue(int handle, int index)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetValue(index);
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBValues(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetValues();
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBDataType(int handle, int index)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetDataTypeName(index);
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public String blitzDBDataTypes(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		String result = db.GetDataTypeNames();
		if (db.OutOfData)
			throw new BasicException(BasicError.OutOfData);

		return result;
	}

	public int blitzDBStepCount(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		return db.StepCount;
	}

	/// <summary>
	/// True when the database reports no rows, because HasRows is inverted.
	/// </summary>
	public bool blitzEOQ(int handle)
	{
		if (handle < 1 || handle > BasicInterpreter.MAX_DATABASES)
			throw new BasicException(BasicError.IllegalQuantity);

		Database db = this.databases[handle];
		if (db == null)
			throw new BasicException(BasicError.DatabaseNotOpen);

		return !db.HasRows;
	}

	/// <summary>
	/// The handle expression and DBSelect are emitted before any modifier, so every following
	/// modifier acts on that selected database. Several modifiers may be chained, and at least one
	/// is required before EOL or ':'.
	/// </summary>
	private void blitzDatabase()
	{
		bool any = false;
		this.gExprReal();
		this.addInstruction(pCode.Kernal, Command.DBSelect);

		while (true)
		{
			switch (this.currToken)
			{
				case Token.EOL:
				case Token.Colon:
					if (!any)
						throw new BasicException(BasicError.ValidModifierExpected);
					return;

				case Token.Identifier:
					String identifier = this.scanner.Identifier.ToLower();
					// "log" is not a token of its own, so it arrives as an identifier and is
					// compared after lowercasing.
					if (identifier == "log")
					{
						this.blitzDBLog();
					}
					else
						throw new BasicException(BasicError.ValidModifierExpected);

					break;

				case Token.New:
					this.blitzDBNew();
					break;

				case Token.Open:
					this.blitzDBOpen();
					break;

				case Token.Get:
					this.blitzDBGet();
					break;

				case Token.Query:
					this.blitzDBQuery();
					break;

				case Token.Read:
					this.blitzDBRead();
					break;

				case Token.Write:
					this.blitzDBWrite();
					break;

				case Token.Close:
					this.blitzDBClose();
					break;

				default:
					throw new BasicException(BasicError.ValidModifierExpected);
			}

			any = true;
		}
	}

	private void blitzDBNew()
	{
		this.GetNextToken();

		this.addInstruction(pCode.Kernal, Command.DBNew);
	}

	private void blitzDBOpen()
	{
		this.GetNextToken();
		gExprString();

		this.addInstruction(pCode.Kernal, Command.DBOpen);
	}

	/// <summary>
	/// "LOG OFF" turns logging off. Any other text is read as a string expression and passed to
	/// DBLogOn.
	/// </summary>
	private void blitzDBLog()
	{
		this.GetNextToken();

		if (this.currToken == Token.Off)
		{
			this.GetNextToken();

			this.addInstruction(pCode.Kernal, Command.DBLogOff);
		}
		else
		{
			this.gExprString();

			this.addInstruction(pCode.Kernal, Command.DBLogOn);
		}
	}

	/// <summary>
	/// Requires "GET string TO name". The string variable is resolved by readStringVariable after
	/// the DBGet instruction, so that variable is tied to the value DBGet leaves.
	/// </summary>
	private void blitzDBGet()
	{
		this.GetNextToken();
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.DBGet);

		this.Match(Token.To);
		this.GetNextToken();

		this.Match(Token.Identifier);
		String name = scanner.Identifier.ToLower();
		this.readStringVariable(name);
	}

	private void blitzDBQuery()
	{
		this.GetNextToken();
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.DBQuery);
		// The value DBQuery leaves is dropped, so the statement keeps no result.
		this.addInstruction(pCode.Discard);
	}

	private void blitzDBRead()
	{
		this.GetNextToken();
		// Only "READ NEXT" is accepted.
		this.Match(Token.Next);
		this.GetNextToken();

		this.addInstruction(pCode.Kernal, Command.DBReadNext);
	}

	private void blitzDBWrite()
	{
		this.GetNextToken();
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.DBWrite);
		// DBWrite leaves a value. With "TO name" that value goes to a real variable through
		// readRealVariable, and otherwise it is dropped.
		if (this.currToken == Token.To)
		{
			this.GetNextToken();

			this.Match(Token.Identifier);
			String name = scanner.Identifier.ToLower();
			this.readRealVariable(name);
		}
		else
		{
			this.addInstruction(pCode.Discard);
		}
	}

	private void blitzDBClose()
	{
		this.GetNextToken();

		this.addInstruction(pCode.Kernal, Command.DBClose);
	}


	public String blitzChatError()
	{
		return this.chat.Error;
	}

	public String blitzChatbotError()
	{
		return this.chatbot.Error;
	}

	public String blitzCodeError()
	{
		return this.code.Error;
	}

	/// <summary>
	/// Joins all rules as comma-separated quoted items. Double quotes inside a rule become single
	/// quotes so they cannot end an item early. For example, the rules a and b"c give "a","b'c",
	/// and an empty rule list gives an empty string.
	/// </summary>
	public String blitzCodeRules()
	{
		String result = "";
		for (int index = 0; index < this.codeGenerationRules.Length; ++index)
		{
			String rule = this.codeGenerationRules[index];
			rule = rule.Replace('"', '\'');
			result += "\"" + rule + "\",";
		}
		// Only the comma added after the last item is removed, because every item ends with a
		// quote.
		result = result.TrimEnd(',');

		return result;
	}


	/// <summary>
	/// "MODEL string" sets the model. Otherwise a prompt is read, and with a comma three more
	/// operands (string, real, real) follow. An optional MODEL string comes last, or "default" is
	/// pushed in its place, so ChatEx always receives five operands. Without "TO name" the reply is
	/// printed with PrintWordWrap.
	/// </summary>
	private void blitzChat()
	{
		if (this.currToken == Token.Model)
		{
			this.GetNextToken();

			this.gExprString();
			this.addInstruction(pCode.Kernal, Command.ChatModel);
		}
		else
		{
			this.gExprString();
			if (this.currToken == Token.Comma)
			{
				this.GetNextToken();
				this.gExprString();

				this.Match(Token.Comma);
				this.GetNextToken();
				this.gExprReal();

				this.Match(Token.Comma);
				this.GetNextToken();
				this.gExprReal();

				if (this.currToken == Token.Model)
				{
					this.GetNextToken();
					this.gExprString();
				}
				else
					this.addInstruction(pCode.Push, new Value("default"));

				this.addInstruction(pCode.Kernal, Command.ChatEx);
			}
			else
				this.addInstruction(pCode.Kernal, Command.Chat);

			if (this.currToken == Token.To)
			{
				this.GetNextToken();

				this.Match(Token.Identifier);
				String name = scanner.Identifier.ToLower();
				this.readStringVariable(name);
			}
			else
				this.addInstruction(pCode.Kernal, Command.PrintWordWrap);
		}
	}

	/// <summary>
	/// Unlike FILE and DATABASE, this takes exactly one modifier per statement.
	/// </summary>
	private void blitzChatbot()
	{
		switch (this.currToken)
		{
			case Token.New:
				this.blitzChatbotNew();
				break;

			case Token.Instruct:
				this.blitzChatbotInstruct();
				break;

			case Token.Example:
				this.blitzChatbotExample();
				break;

			case Token.Input:
				this.blitzChatbotInput();
				break;

			case Token.Response:
				this.blitzChatbotResponse();
				break;

			case Token.Model:
				this.blitzChatbotModel();
				break;

			default:
				throw new BasicException(BasicError.ValidModifierExpected);
		}
	}

	/// <summary>
	/// Emits the instruction before advancing. This order is harmless here because no expression is
	/// parsed.
	/// </summary>
	private void blitzChatbotNew()
	{
		this.addInstruction(pCode.Kernal, Command.ChatbotNew);
		this.GetNextToken();
	}

	private void blitzChatbotInstruct()
	{
		this.GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.ChatbotInstruct);
	}

	private void blitzChatbotExample()
	{
		this.GetNextToken();
		// Only "EXAMPLE OUTPUT string" is accepted.
		this.Match(Token.Output);
		this.GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.ChatbotExampleOutput);
	}

	private void blitzChatbotInput()
	{
		this.GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.ChatbotInput);
	}

	/// <summary>
	/// Requires "RESPONSE TO name", and the name must resolve as a string variable through
	/// readStringVariable.
	/// </summary>
	private void blitzChatbotResponse()
	{
		this.addInstruction(pCode.Kernal, Command.ChatbotResponse);
		this.GetNextToken();

		this.Match(Token.To);
		this.GetNextToken();

		this.Match(Token.Identifier);
		String name = scanner.Identifier.ToLower();
		this.readStringVariable(name);
	}

	private void blitzChatbotModel()
	{
		this.GetNextToken();

		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.ChatbotModel);
	}

	/// <summary>
	/// Has the same operand layout as blitzChat, with the options flag choosing the Ex command. The
	/// result target must be an array found by arrLookup with a string element type. The array's
	/// name is pushed as a constant for the Kernal call. Without TO, the statement is accepted only
	/// in direct mode.
	/// </summary>
	private void blitzCode()
	{
		if (this.currToken == Token.Model)
		{
			this.GetNextToken();

			this.gExprString();
			this.addInstruction(pCode.Kernal, Command.CodeModel);
		}
		else
		{
			this.gExprString();

			bool options = false;
			if (this.currToken == Token.Comma)
			{
				this.GetNextToken();
				this.gExprString();

				this.Match(Token.Comma);
				this.GetNextToken();
				this.gExprReal();

				this.Match(Token.Comma);
				this.GetNextToken();
				this.gExprReal();

				if (this.currToken == Token.Model)
				{
					this.GetNextToken();
					this.gExprString();
				}
				else
					this.addInstruction(pCode.Push, new Value("default"));

				options = true;
			}

			if (this.currToken == Token.To)
			{
				this.GetNextToken();

				this.Match(Token.Identifier);
				String name = scanner.Identifier.ToLower();
				BasicInterpreter.Array arr;
				this.arrLookup(name, out arr, true);

				if (!this.isString(arr.VariableType))
					throw new BasicException(BasicError.TypeMismatch);

				// The name is pushed as a value instead of being resolved to storage, leaving it
				// to the Kernal command to use.
				this.addInstruction(pCode.Push, name);

				if (!options)
					this.addInstruction(pCode.Kernal, Command.CodeTo);
				else
					this.addInstruction(pCode.Kernal, Command.CodeExTo);

				this.ConsumeParens();
			}
			else
			{
				if (!this.directMode)
					throw new BasicException(BasicError.SyntaxError);

				if (!options)
					this.addInstruction(pCode.Kernal, Command.Code);
				else
					this.addInstruction(pCode.Kernal, Command.CodeEx);
			}
		}
	}


	private void blitzDraw()
	{
		// "BITMAP" takes four operands. Any other form passes a single string to Draw.
		if (this.currToken == Token.Bitmap)
			this.blitzDrawBitmap();
		else
		{
			this.gExprString();
			this.addInstruction(pCode.Kernal, Command.Draw);
		}
	}

	/// <summary>
	/// The operands are pushed in the order real, string, real, string, and each one after the
	/// first must be preceded by a comma.
	/// </summary>
	private void blitzDrawBitmap()
	{
		this.GetNextToken();
		this.gExprReal();

		this.Match(Token.Comma);
		this.GetNextToken();
		this.gExprString();

		this.Match(Token.Comma);
		this.GetNextToken();
		this.gExprReal();

		this.Match(Token.Comma);
		this.GetNextToken();
		this.gExprString();

		this.addInstruction(pCode.Kernal, Command.DrawBitmap);
	}

	private void blitzClear()
	{
		switch (this.currToken)
		{
			case Token.Bitmap:
				this.GetNextToken();
				this.addInstruction(pCode.Kernal, Command.ClearBitmap);
				break;

			case Token.Palette:
				this.GetNextToken();
				this.addInstruction(pCode.Kernal, Command.ClearPalette);
				break;

			// The second real is optional, and a zero is pushed in its place so ClearTile always
			// receives two operands.
			case Token.Tile:
				this.GetNextToken();

				this.gExprReal();

				if (this.currToken == Token.Comma)
				{
					this.GetNextToken();
					this.gExprReal();
				}
				else
					this.addInstruction(pCode.Push, Value.Zero);

				this.addInstruction(pCode.Kernal, Command.ClearTile);
				break;

			case Token.Tilemap:
				this.GetNextToken();
				this.addInstruction(pCode.Kernal, Command.ClearTilemap);
				break;

			case Token.All:
				this.GetNextToken();
				this.addInstruction(pCode.Kernal, Command.ClearAll);
				break;

			default:
				throw new BasicException(BasicError.ValidModifierExpected);
		}
	}

	/// <summary>
	/// Pushes a mode number for the fit keyword: CENTER 1, STRETCH 2, FILL 3, FIT 4, TILE 5, and
	/// XYSIZE 6 after its two reals. For example, "STRETCH" pushes 2.
	/// </summary>
	private void parseFit()
	{
		switch (this.currToken)
		{
			case Token.Center:
				this.GetNextToken();
				this.addInstruction(pCode.Push, new Value(1.0d));
				break;

			case Token.Stretch:
				this.GetNextToken();
				this.addInstruction(pCode.Push, new Value(2.0d));
				break;

			case Token.Fill:
				this.GetNextToken();
				this.addInstruction(pCode.Push, new Value(3.0d));
				break;

			case Token.Fit:
				this.GetNextToken();
				this.addInstruction(pCode.Push, new Value(4.0d));
				break;

			case Token.Tile:
				this.GetNextToken();
				this.addInstruction(pCode.Push, new Value(5.0d));
				break;

			case Token.XYSize:
				this.GetNextToken();
				this.gExprReal();
				this.Match(Token.Comma);
				this.GetNextToken();
				this.gExprReal();
				this.addInstruction(pCode.Push, new Value(6.0d));
				break;

			// With no fit keyword, mode 4 is pushed, the same as FIT, and no token is consumed.
			default:
				this.addInstruction(pCode.Push, new Value(4.0d));
				break;
		}
	}

	/// <summary>
	/// The fit mode is parsed after the sources for BITMAP, TILEMAP and LOAD. SAVE and FREE take no
	/// fit. A bare expression selects a screen by number.
	/// </summary>
	private void blitzScreen()
	{
		if (this.currToken == Token.Bitmap)
		{
			this.GetNextToken();
			this.gExprReal();

			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();

			this.parseFit();
			this.addInstruction(pCode.Kernal, Command.ScreenBitmap);
		}
		else if (this.currToken == Token.Tilemap)
		{
			this.GetNextToken();
			this.gExprReal();

			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();

			// A third real selects ScreenTilemapEx, which has one more operand ahead of the fit
			// mode than ScreenTilemap.
			if (this.currToken == Token.Comma)
			{
				this.GetNextToken();
				this.gExprReal();

				this.parseFit();
				this.addInstruction(pCode.Kernal, Command.ScreenTilemapEx);
			}
			else
			{
				this.parseFit();
				this.addInstruction(pCode.Kernal, Command.ScreenTilemap);
			}
		}
		else if (this.currToken == Token.Load)
		{
			this.GetNextToken();
			this.gExprString();

			this.parseFit();
			this.addInstruction(pCode.Kernal, Command.ScreenLoad);
		}
		else if (this.currToken == Token.Save)
		{
			this.GetNextToken();
			this.gExprString();

			this.addInstruction(pCode.Kernal, Command.ScreenSave);
		}
		else if (this.currToken == Token.Free)
		{
			this.GetNextToken();
			this.addInstruction(pCode.Kernal, Command.ScreenFree);
		}
		else
		{
			this.gExprReal();
			this.addInstruction(pCode.Kernal, Command.Screen);
		}
	}

	/// <summary>
	/// SCREEN takes no operand, while BITMAP, TILEMAP and TILESET each take one real.
	/// </summary>
	private void blitzTarget()
	{
		switch (this.currToken)
		{
			case Token.Screen:
				this.GetNextToken();
				this.addInstruction(pCode.Kernal, Command.TargetScreen);
				break;

			case Token.Bitmap:
				this.GetNextToken();
				this.gExprReal();
				this.addInstruction(pCode.Kernal, Command.TargetBitmap);
				break;

			case Token.Tilemap:
				this.GetNextToken();
				this.gExprReal();
				this.addInstruction(pCode.Kernal, Command.TargetTilemap);
				break;

			case Token.Tileset:
				this.GetNextToken();
				this.gExprReal();
				this.addInstruction(pCode.Kernal, Command.TargetTileset);
				break;

			default:
				throw new BasicException(BasicError.ValidModifierExpected);
		}
	}

	private void blitzSingle()
	{
		// The keyword must be followed by BUFFER. The same check applies in blitzDouble.
		this.Match(Token.Buffer);
		this.addInstruction(pCode.Kernal, Command.SingleBuffer);
		this.GetNextToken();
	}

	private void blitzDouble()
	{
		this.Match(Token.Buffer);
		this.addInstruction(pCode.Kernal, Command.DoubleBuffer);
		this.GetNextToken();
	}

	/// <summary>
	/// This advances past its own keyword first, unlike most parsers here. A following CLS pushes
	/// True, and its absence pushes False, so SwapBuffers always receives one flag.
	/// </summary>
	private void blitzSwapBuffers()
	{
		this.GetNextToken();
		if (this.currToken == Token.Cls)
		{
			this.addInstruction(pCode.Push, Value.True);
			this.GetNextToken();
		}
		else
			this.addInstruction(pCode.Push, Value.False);

		this.addInstruction(pCode.Kernal, Command.SwapBuffers);
	}

	private void blitzSwapPixels()
	{
		this.GetNextToken();
		this.gExprReal();
		this.Match(Token.Comma);
		this.GetNextToken();
		this.gExprReal();

		// "WINDOW" adds four more reals and selects the windowed command. Without it, only the two
		// leading reals are passed.
		if (this.currToken == Token.Window)
		{
			this.GetNextToken();
			this.gExprReal();
			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();
			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();
			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();

			this.addInstruction(pCode.Kernal, Command.SwapPixelsWindow);
		}
		else
			this.addInstruction(pCode.Kernal, Command.SwapPixels);
	}

	private void blitzSwapTiles()
	{
		this.GetNextToken();
		this.gExprReal();
		this.Match(Token.Comma);
		this.GetNextToken();
		this.gExprReal();

		if (this.currToken == Token.Window)
		{
			this.GetNextToken();
			this.gExprReal();
			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();
			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();
			this.Match(Token.Comma);
			this.GetNextToken();
			this.gExprReal();

			this.addInstruction(pCode.Kernal, Command.SwapTilesWindow);
		}
		else
			this.addInstruction(pCode.Kernal, Command.SwapTiles);
	}

	/// <summary>
	/// Pushes a pair of values for a direction keyword and returns true. UP pushes 0 then the
	/// amount, DOWN pushes 0 then the negated amount, LEFT pushes the amount then 0, and RIGHT
	/// pushes the negated amount then 0. For example, "RIGHT 3" pushes -3, 0.
	/// </summary>
	private bool parseDirection(bool chain = false)
	{
		switch (this.currToken)
		{
			case Token.Up:
				this.addInstruction(pCode.Push, Value.Zero);
				this.GetNextToken();
				this.gExprReal(1.0d, Token.None);
				return true;

			case Token.Down:
				this.addInstruction(pCode.Push, Value.Zero);
				this.GetNextToken();
				this.gExprReal(1.0d, Token.None);
				this.addInstruction(pCode.Negate);
				return true;

			case Token.Left:
				this.GetNextToken();
				this.gExprReal(1.0d, Token.None);
				this.addInstruction(pCode.Push, Value.Zero);
				return true;

			case Token.Right:
				this.GetNextToken();
				this.gExprReal(1.0d, Token.None);
				this.addInstruction(pCode.Negate);
				this.addInstruction(pCode.Push, Value.Zero);
				return true;

			// Outside a chain, two comma-separated reals are read as an explicit pair. In a chain,
			// nothing is pushed and false means the chain has ended.
			default:
				if (!chain)
				{
					this.gExprReal();
					this.Match(Token.Comma);
					this.GetNextToken();
					this.gExprReal();
				}
				return false;
		}
	}

	private void blitzShift()
	{
		if (this.currToken == Token.Bitmap)
		{
			this.GetNextToken();
			// When the first operand is a direction, each direction emits a relative shift and
			// then tries another direction in chain mode. For example, "UP 2 LEFT 1" emits two
			// relative shifts, while an explicit pair gives one absolute shift.
			bool any = parseDirection();
			if (any)
			{
				while (any)
				{
					this.addInstruction(pCode.Kernal, Command.ShiftBitmapRelative);
					any = parseDirection(true);
				}
			}
			else
				this.addInstruction(pCode.Kernal, Command.ShiftBitmap);
		}
		else if (this.currToken == Token.Tilemap)
		{
			this.GetNextToken();
			bool any = parseDirection();
			if (any)
			{
				while (any)
				{
					this.addInstruction(pCode.Kernal, Command.ShiftTilemapRelative);
					any = parseDirection(true);
				}
			}
			else
				this.addInstruction(pCode.Kernal, Command.ShiftTilemap);
		}
		else
			throw new BasicException(BasicError.ValidModifierExpected);
	}

	/// <summary>
	/// Maps the current direction token without consuming it, and any other token raises
	/// ValidModifierExpected.
	/// </summary>
	private ScrollDirection getScrollDirection()
	{
		switch (this.currToken)
		{
			case Token.Up:
				return ScrollDirection.Up;

			case Token.Down:
				return ScrollDirection.Down;

			case Token.Left:
				return ScrollDirection.Left;

			case Token.Right:
				return ScrollDirection.Right;
		}

		throw new BasicException(BasicError.ValidModifierExpected);
	}
}

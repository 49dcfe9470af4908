using System.Media;
using System.Text.RegularExpressions;
using BrivoZo.Sprockets;
using System.Numerics;
using System.Diagnostics;

namespace BrivoZo.Liquid;

public partial class BasicInterpreter : AppletKit
{
	#region Liquid Compilation

	private void invokeFunction(string name)
	{
		// Called from gPrimary - expression evaluator:
		// Optionally invokes user defined function name.
		// Expects the current token to be the optional '('
		// followed by a list of parameters

		Stack <Instruction> repops = new();

		Match(Token.OpenParen);

		GetNextToken(); // consume token '('

		FunctionInfo info = functions[name];

		List <Parameter> parameters = info.Parameters;

		if (info.Parameters.Count != 0)
		{
			for (int i = 0; i < parameters.Count; i++)
			{
				bool isRef;

				Parameter parameter = parameters[i];

				isRef = parameter.IsRef;

				bool      isArray     = parameter.IsArray;
				VariableType   variableType = parameter.VariableType;
				string    type        = parameter.UserDefinedType;

				if (!isRef)
				{
					if (currToken == Token.Ref)
						throw new BasicException
							(BasicError.MustNotPassRef);
					gExprValue(); // no store, leave value on stack
					// The comma after a value argument is consumed as after a ref argument below.
					if (i < parameters.Count - 1)
					{
						if (currToken != Token.Comma)
							throw new BasicException(BasicError.InvalidNumberOfArguments);
						GetNextToken();
					}
					continue;
				}

				// it's a pass by reference parameter
				if (currToken != Token.Ref)
					throw new BasicException
						(BasicError.MustPassRef);

				GetNextToken(); // consume token 'ref'
				Match(Token.Identifier);
				string varname = scanner.Identifier.ToLower();
				GetNextToken(); // consume token identifier

				if (currToken != Token.OpenParen) // not an array
				{
					if (isArray)
						throw new
							BasicException(BasicError.VariableIsArray);
					addInstruction
						(pCode.PushVarRef, varname);

					repops.Push
					(
							new Instruction
							(pCode.PopVarRef  , varname)
					);

					varLookup
						(varname, out Variable v, false);
					if (v.UserDefinedType != type || isString(v.VariableType) != isString(variableType))
						throw new
							BasicException(BasicError.BadType);
				}
				else // it's an array
				{
					if (!isArray)
						throw new
							BasicException
							    (BasicError.VariableIsNotArray);

					// A ref array argument is written as name() with empty parentheses. This
					// consumes the '(' and requires ')' right after it.
					GetNextToken();
					Match(Token.CloseParen);
					GetNextToken();
					addInstruction(
							pCode.PushArrayRef, varname);
					repops.Push
					(
							new
							Instruction(pCode.PopArrayRef,
								varname)
					);

					arrLookup
						(varname, out Array arr, true);
					if (arr.UserDefinedType != type || isString(arr.VariableType) != isString(variableType))
						throw new
							BasicException(BasicError.BadType);
				}

				// The last argument is not followed by a comma. Stop here so the closing ')' check
				// below sees it.
				if (i == parameters.Count - 1)
					break;

				if (currToken != Token.Comma)
					throw new BasicException
						(BasicError.InvalidNumberOfArguments);

				GetNextToken();
			} // end for loop parameters
		} // end if function has parameters

		// otherwise should be `)`

		if (currToken != Token.CloseParen)
			throw new BasicException
				(BasicError.InvalidNumberOfArguments);

		// the jump instruction to the user function's code
		addInstruction(pCode.FnCall, "@fn" + name + ":start");

		while (repops.Count > 0)
		{
			Instruction ins = repops.Pop();
			addInstruction(ins);
		}

		GetNextToken(); // on EOL presumably [end of the direct mode statement]
	}

	private void invokeFiber(string name)
	{
		string param_names = "";
		
		Match(Token.OpenParen);

		GetNextToken(); // consume token '('

		FiberInfo info = fibers[name];

		List <Parameter> parameters = info.Parameters;

		if (info.Parameters.Count > 0)
		{
			for (int i = 0; i < parameters.Count; i++)
			{
				bool isRef;

				Parameter parameter = parameters[i];

				isRef = parameter.IsRef;

				bool      isArray     = parameter.IsArray;
				VariableType   variableType = parameter.VariableType;
				string    type        = parameter.UserDefinedType;

				if (!isRef)
				{
					if (currToken == Token.Ref)
						throw new BasicException
							(BasicError.MustNotPassRef);
					gExprValue(); // no store, leave value on stack
					// The comma after a value argument is consumed as after a ref argument below.
					if (i < parameters.Count - 1)
					{
						if (currToken != Token.Comma)
							throw new BasicException(BasicError.InvalidNumberOfArguments);
						GetNextToken();
					}
					continue;
				}

				// it's a pass by reference parameter
				if (currToken != Token.Ref)
					throw new BasicException
						(BasicError.MustPassRef);

				GetNextToken(); // consume token 'ref'
				Match(Token.Identifier);
				string varname = scanner.Identifier.ToLower();
				GetNextToken(); // consume token identifier

				if (currToken != Token.OpenParen) // not an array
				{
					if (isArray)
						throw new
							BasicException(BasicError.VariableIsArray);
					addInstruction
						(pCode.PushVarRef, varname);

					varLookup
						(varname, out Variable v, false);
					if (v.UserDefinedType != type || isString(v.VariableType) != isString(variableType))
						throw new
							BasicException(BasicError.BadType);
					// Builds a comma separated list of the ref argument names, with "()" marking
					// arrays. For ref x, ref grid() the result is "x,grid()". When there are no
					// ref arguments it stays empty.
					param_names += varname + ",";
				}
				else // it's an array
				{
					if (!isArray)
						throw new
							BasicException
							    (BasicError.VariableIsNotArray);

					GetNextToken();
					Match(Token.CloseParen);
					GetNextToken();
					addInstruction
						(pCode.PushArrayRef, varname);

					arrLookup
						(varname, out Array arr, true);
					if (arr.UserDefinedType != type || isString(arr.VariableType) != isString(variableType))
						throw new
							BasicException(BasicError.BadType);
					param_names += varname + "(),";
				}

				if (i == parameters.Count - 1)
					break;

				if (currToken != Token.Comma)
					throw new BasicException
						(BasicError.InvalidNumberOfArguments);

				GetNextToken();
			} // end for loop parameters
		} // end if function has parameters

		// otherwise should be `)`

		if (currToken != Token.CloseParen)
			throw new BasicException
				(BasicError.InvalidNumberOfArguments);

		param_names = param_names.TrimEnd(',');
		
		// The name list is pushed before CoStart, and CoPopRefs follows it. A fiber's ref
		// arguments are tracked by name rather than through a pop stack.
		addInstruction(pCode.Push, param_names); // only for the caller bind parameters
		addInstruction(pCode.CoStart, name);
		addInstruction(pCode.CoPopRefs, name);
		
		GetNextToken(); // on EOL presumably [end of the direct mode statement]
	}

	public ValueType gExpr(int min = 0)
	{
		// Every nested gExpr resets these flags, so after the right operand is parsed they
		// describe that operand only.
		gIsUserDefinedType = false;
		gUserDefinedType = "";
		gTypeInfo = default;

		ValueType type = gPrimary();

		while (true)
		{
			// Precedence climbing. The Xor..Power range test relies on the binary operator tokens
			// being contiguous in the Token enum. A whole user defined type value cannot be an
			// operand, so the loop stops. A string followed by '-' also stops here and leaves the
			// '-' unconsumed for the caller.
			if (gIsUserDefinedType || currToken < Token.Xor ||
			    currToken > Token.Power || precedences[currToken] <= min ||
			    (type == ValueType.String && currToken == Token.Subtract)
			   ) // string - string undefined
				break;

			Token op = currToken;
			int   precedence = precedences[currToken];

			int rationPrecedence = precedence; // operators are left associative

			GetNextToken();

			// The right operand is parsed with min equal to this operator's precedence, so it only
			// absorbs operators that bind strictly tighter. This makes operators left associative:
			// in a - b - c the inner call stops at the second '-', giving (a - b) - c.
			ValueType type1 = gExpr(rationPrecedence);

			if (gIsUserDefinedType)
				throw new BasicException(BasicError.SyntaxError);

			if (type != type1)
				throw new BasicException(BasicError.TypeMismatch);

			pCode code = pCode.None;
			bool  sIfy = false;

			switch (op)
			{
			case Token.Xor:     code          = pCode.Xor; break;

			case Token.Or:      code          = pCode.Or; break;

			case Token.And:     code          = pCode.And; break;

			// Comparisons accept real or string operands but always yield a Real result, so "a" <
			// "b" can be used in numeric context.
			case Token.Equal:   type          = ValueType.Real; code  = (type1 == ValueType.Real ? pCode.Equal         : pCode.StringEqual); sIfy = true; break;

			case Token.NotEqual:
				type = ValueType.Real; code   = (type1 == ValueType.Real ? pCode.NotEqual        : pCode.StringNotEqual);
				sIfy = true;
				break;

			case Token.Less: type = ValueType.Real; code = (type1 == ValueType.Real ? pCode.Less     : pCode.StringLess); sIfy = true; break;

			case Token.Greater:
				type = ValueType.Real; code = (type1 == ValueType.Real ? pCode.Greater  : pCode.StringGreater);
				sIfy = true;
				break;

			case Token.LessEqual:
				type = ValueType.Real; code = (type1 == ValueType.Real ? pCode.LessEqual   : pCode.StringLessEqual);
				sIfy = true;
				break;

			case Token.GreaterEqual:
				type = ValueType.Real; code   = (type1 == ValueType.Real ? pCode.GreaterEqual : pCode.StringGreaterEqual);
				sIfy = true;
				break;

			case Token.ShiftLeft:   code  = pCode.ShiftLeft; break;

			case Token.ShiftRight:  code  = pCode.ShiftRight; break;

			case Token.Add:     code      = (type1 == ValueType.Real ? pCode.Add      : pCode.Concatenate); sIfy = true; break;

			case Token.Subtract:    code  = pCode.Subtract; break;

			case Token.Multiply:    code  = pCode.Multiply; break;

			case Token.Divide:      code  = pCode.Divide; break;

			case Token.IntegerDivide:   code = pCode.IntegerDivide; break;

			case Token.Modulus:     code  = pCode.Modulus; break;

			case Token.Power:       code  = pCode.Power; break;

			default:
				throw new BasicException(BasicError.InvalidOperator);
			}

			// Only the operators that set sIfy (comparisons and Add) accept strings. Every other
			// operator rejects a string operand here, after the equal-type check above.
			if (!sIfy && type1 == ValueType.String)
				throw new BasicException(BasicError.TypeMismatch);

			addInstruction(code);
		}

		return type;
	}

	public void gExprReal()
	{
		ValueType type = gExpr();

		if (gIsUserDefinedType)
			throw new BasicException(BasicError.SyntaxError);

		if (type != ValueType.Real)
			throw new BasicException(BasicError.TypeMismatch);
	}

	public void gExprReal(double defaultValue, Token altEOL = Token.None)
	{
		if (IsEOL() == true || (altEOL    != Token.None && currToken == altEOL))
		{
			// An omitted argument (end of line, or the given alternative terminator) compiles to
			// the default value. The terminator is not consumed.
			addInstruction(pCode.Push, defaultValue);
			return;
		}

		gExprReal();
	}

	public void gExprString()
	{
		ValueType type = gExpr();

		if (gIsUserDefinedType)
			throw new BasicException(BasicError.SyntaxError);

		if (type != ValueType.String)
			throw new BasicException(BasicError.TypeMismatch);
	}

	public ValueType gExprValue()
	{
		ValueType type = gExpr();

		if (gIsUserDefinedType)
			throw new BasicException(BasicError.SyntaxError);

		return type;
	}
	
	public void gCalcOffset(
		TypeInfo  typeInfo, string identifier,
		out int   offset  , out int length, out VariableType variableType  , out string userDefinedType)
	{
		// semantic analysis is done immediately

		string[] parts = identifier.Split('.');
		offset = 0;
		length = 0;
		variableType = VariableType.None;
		userDefinedType = "";

		// parts[0] is the variable name, or empty when the identifier starts with '.'. It is
		// skipped, so only the field names are resolved. An identifier without '.' yields offset
		// 0, length 0 and type None.
		for (int i = 1; i < parts.Length; i++)
		{
			string part  = parts[i];
			int    index = typeInfo.LookupField(part);
			if (index == -1)
				throw new BasicException(BasicError.UndeclaredVariable);

			FieldInfo field = typeInfo.FieldInfos[index];

			// Offsets add up along the path, while length and type come from the last field. For
			// p.pos.x, where pos is at offset 8 and x is at offset 4 inside pos's type, the offset
			// is 12.
			offset  += field.Offset;
			length   = field.Length;
			variableType  = field.VariableType;

			if (variableType == VariableType.UserDefined)
			{
				userDefinedType = field.UserDefinedType;
				// The next field name is looked up in the nested field's own type.
				if (types.TryGetValue(userDefinedType, out typeInfo) == false)
					throw new BasicException(BasicError.BadType);
			}
			else
			{
				userDefinedType = "";
			}

			if (i == parts.Length - 1)
				break;
		}
	}

	public Tuple <string, int   , int, VariableType, string, TypeInfo>
		gParseFields(string identifier, TypeInfo typeInfo = default, string name = "")
	{
		string[] parts = identifier.Split('.');
		string   type  = "";

		// An empty first part means the caller already resolved the base (an array element
		// followed by .field). In that case the supplied typeInfo and name are used as given.
		if (parts[0] != "")
		{
			name = parts[0];
			varLookup(name, out Variable v, false);
			if (v.VariableType != VariableType.UserDefined)
				throw new BasicException(BasicError.SyntaxError);
			type = v.UserDefinedType;
			if (types.TryGetValue(type, out typeInfo) == false)
				throw new BasicException(BasicError.BadType);
		}

		gCalcOffset(typeInfo, identifier, out int offset, out int length, out var varType, out type);

		// Returns the variable name, byte offset, byte length, field type, field type name, and
		// the TypeInfo.
		return new Tuple
		       <string, int   , int, VariableType, string, TypeInfo>
			       (name, offset, length, varType, type, typeInfo);
	}

	public VariableType gLoadVar(string name)
	{
		// The result of this function is to push the variable's value on the stack

		VariableType type = VariableType.None;

		if (currToken != Token.OpenParen) // it's just a simple variable load
		{
			if (name.IndexOf('.') == -1) // it's just a simple variable name, no type or structure member
			{
				varLookup(name, out Variable v, false);

				if (v.VariableType != VariableType.UserDefined)
				{
					addInstruction(pCode.sxPointVar, name);
					addInstruction(pCode.Load);
				}
				else
				{
					string type1 = v.UserDefinedType;
					if (types.TryGetValue(type1, out TypeInfo typeInfo) == false)
						throw new BasicException(BasicError.BadType);

					// tell the expression evaluator to handle this differently
					gIsUserDefinedType = true;
					gUserDefinedType   = type1;
					gTypeInfo          = typeInfo;

					addInstruction(pCode.sxPointVar, name);
					addInstruction(pCode.sxPointLength, typeInfo.Size);
				}

				type = v.VariableType; // actual type
			}
			else // its a variable name (could be just a var or a var MIGHT BE A STRUCT) in an expression
			{
				Tuple <string, int, int, VariableType, string, TypeInfo> result = gParseFields(name);

				addInstruction(pCode.sxPointVar, result.Item1);
				addInstruction(pCode.sxPointOffset, result.Item2);
				addInstruction(pCode.sxPointLength, result.Item3);

				// A field that is itself a struct gets no Load. The pointer, offset and length
				// describe the bytes to copy instead.
				if (result.Item4 == VariableType.UserDefined)
				{
					gIsUserDefinedType = true;
					gUserDefinedType   = result.Item5;
					gTypeInfo          = result.Item6;
				}
				else
				{
					addInstruction(pCode.Load);
				}

				type = result.Item4;
			}
		}
		else // its an array in an expression
		{
			if (name.IndexOf('.') != -1)
				throw new BasicException(BasicError.SyntaxError);

			arrLookup(name, out Array a, false);

			int nParameters = 0;
			do
			{
				GetNextToken(); // consume open paren or comma
				gExprReal();
				nParameters++;
			} while (currToken == Token.Comma);

			Match(Token.CloseParen);
			// Each index expression is left on the stack, followed by the index count. For a(i, j)
			// the code pushes i, j and then 2.
			addInstruction(pCode.Push, nParameters);
			GetNextToken(); // consume close paren

			if (currToken != Token.Period) // It's an array, early out it's taken and not a UDT
			{
				if (a.VariableType != VariableType.UserDefined)
				{
					addInstruction(pCode.sxPointArray, name);
					addInstruction(pCode.Load);
				}
				else
				{
					string type1 = a.UserDefinedType;

					if (types.TryGetValue(type1, out TypeInfo typeInfo) == false)
						throw new BasicException(BasicError.BadType);

					// tell the expression evaluator to handle this differently
					gIsUserDefinedType = true;
					gUserDefinedType   = type1;
					gTypeInfo          = typeInfo;

					addInstruction(pCode.sxPointArray, name);
					addInstruction(pCode.sxPointLength, typeInfo.Size);
				}

				type = a.VariableType; // actual type (none for a struct
			}
			else // UDT
			{
				string type1 = a.UserDefinedType;

				if (types.TryGetValue(type1, out TypeInfo typeInfo) == false)
					throw new BasicException(BasicError.BadType);

				GetNextToken();
				Match(Token.Identifier);
				string ident = '.' + scanner.Identifier.ToLower();

				var
					result = gParseFields(ident, typeInfo, name); // it's an array identifier - "hand" to function

				addInstruction(pCode.sxPointArray, result.Item1);
				addInstruction(pCode.sxPointOffset, result.Item2);
				addInstruction(pCode.sxPointLength, result.Item3);

				if (result.Item4 == VariableType.UserDefined)
				{
					gIsUserDefinedType = true;
					gUserDefinedType   = result.Item5;
					gTypeInfo          = result.Item6;
				}
				else
				{
					addInstruction(pCode.Load);
				}

				type = result.Item4; // actual type (none for a struct

				// The field identifier is consumed here because gParseFields only reads
				// scanner.Identifier and does not advance.
				GetNextToken(); // load_array consumes this token so we do it here.
			}
		}

		return type;
	}

	public VariableType gSaveVar(string name)
	{
		// The result of this function is to point the store at the variable's storage

		VariableType type = VariableType.None;

		if (currToken != Token.OpenParen) // it's just a simple variable store
		{
			// gSaveVar does not go through gExpr, so the flags are cleared here. Otherwise values
			// left over from an earlier expression would describe this target.
			gIsUserDefinedType = false;
			gUserDefinedType   = "";
			gTypeInfo          = default;

			if (name.IndexOf('.') == -1) // it's just a simple variable name, no type or structure member
			{
				varLookup(name, out Variable v, false);

				if (v.VariableType != VariableType.UserDefined)
				{
					addInstruction(pCode.dxPointVar, name);
				}
				else
				{
					string type1 = v.UserDefinedType;
					if (types.TryGetValue(type1, out TypeInfo typeInfo) == false)
						throw new BasicException(BasicError.BadType);

					gIsUserDefinedType = true;
					gUserDefinedType   = type1;
					gTypeInfo          = typeInfo;

					addInstruction(pCode.dxPointVar, name);
					addInstruction(pCode.dxPointLength, typeInfo.Size);
				}

				type = v.VariableType; // actual type
			}
			else // its a variable name (could be just a var or a var MIGHT BE A STRUCT) in an assignment
			{
				Tuple <string, int, int, VariableType, string, TypeInfo> result = gParseFields(name);

				// A store only sets up the destination pointer, offset and length. No Load is
				// emitted for a field of any type.
				addInstruction(pCode.dxPointVar, result.Item1); // assign to this variable
				addInstruction(pCode.dxPointOffset, result.Item2); // at this offset in a variable
				addInstruction(pCode.dxPointLength, result.Item3); // copy byte quantity to assign

				if (result.Item4 == VariableType.UserDefined)
				{
					gIsUserDefinedType = true;
					gUserDefinedType   = result.Item5;
					gTypeInfo          = result.Item6;
				}

				type = result.Item4;
			}
		}
		else // its an array in an assignment
		{
			if (name.IndexOf('.') != -1)
				throw new BasicException(BasicError.SyntaxError);

			arrLookup(name, out Array a, false);

			int nParameters = 0;
			do
			{
				GetNextToken(); // consume open paren or comma
				gExprReal();
				nParameters++;
			} while (currToken == Token.Comma);

			Match(Token.CloseParen);
			addInstruction(pCode.Push, nParameters);
			GetNextToken(); // consume close paren

			// The index expressions went through gExpr. The flags are cleared again before the
			// target itself is described.
			gIsUserDefinedType = false;
			gUserDefinedType   = "";
			gTypeInfo          = default;

			if (currToken != Token.Period) // It's an array, early out it's taken and not a UDT
			{
				if (a.VariableType != VariableType.UserDefined)
				{
					addInstruction(pCode.dxPointArray, name);
				}
				else
				{
					string type1 = a.UserDefinedType;

					if (types.TryGetValue(type1, out TypeInfo typeInfo) == false)
						throw new BasicException(BasicError.BadType);

					gIsUserDefinedType = true;
					gUserDefinedType   = type1;
					gTypeInfo          = typeInfo;

					addInstruction(pCode.dxPointArray, name);
					addInstruction(pCode.dxPointLength, typeInfo.Size);
				}

				type = a.VariableType; // actual type (none for a struct
			}
			else // UDT
			{
				string type1 = a.UserDefinedType;

				if (types.TryGetValue(type1, out TypeInfo typeInfo) == false)
					throw new BasicException(BasicError.BadType);

				GetNextToken();
				Match(Token.Identifier);
				string ident = '.' + scanner.Identifier.ToLower();

				var
					result = gParseFields(ident, typeInfo, name); // it's an array identifier - "hand" to function

				addInstruction(pCode.dxPointArray, result.Item1);
				addInstruction(pCode.dxPointOffset, result.Item2);
				addInstruction(pCode.dxPointLength, result.Item3);

				if (result.Item4 == VariableType.UserDefined)
				{
					gIsUserDefinedType = true;
					gUserDefinedType   = result.Item5;
					gTypeInfo          = result.Item6;
				}

				type = result.Item4; // actual type

				GetNextToken(); // consume the field identifier
			}
		}

		return type;
	}

	// Process "factors" or values

	public ValueType gPrimary()
	{
		ValueType type;
		
		if (currToken == Token.Value) // push the value on the stack
		{
			type = scanner.Value.Type;
			addInstruction(pCode.Push, scanner.Value);
			GetNextToken(); // consume the value
		}
		else if (currToken == Token.Identifier) // if the identifier is a constant, push it's value - 
		{
			string identifier = scanner.Identifier.ToLower();
			// otherwise it's considered potentially a 'variable' instance, to be loaded at run-time.
			type = getValueType(identifier);

			if (constants.ContainsKey(identifier))
			{
				addInstruction(pCode.Push, constants[identifier]);
				GetNextToken();
			}
			else if (reservedVariables.ContainsKey(identifier))
			{
				addInstruction(pCode.PushReservedVar, identifier);
				GetNextToken();
			}
			else if (standardFunctions.ContainsKey(identifier)) // a standard library call requested
			{
				GetNextToken();
				invokeStandardLibrary(identifier);
			}
			else if (functions.TryGetValue(identifier, out FunctionInfo value))
			{
				GetNextToken();

				if (currToken != Token.OpenParen)
				{
					// Allow us to call functions which have no parameters
					// without the requiring of empty parenthesis. This is
					// how many people new to programming design functions
					// as, in fact, some languages such as Pascal is designed
					// in this manner.....
					addInstruction(pCode.PushVar, identifier);
				}
				else
				{
					invokeFunction(identifier);
				}

				FunctionInfo info = value;
				var          rvt  = info.ReturnVariableType;

				type = getValueType(rvt);
			}
			else if (fibers.TryGetValue(identifier, out var value1))
			{
				GetNextToken();

				if (currToken != Token.OpenParen)
				{
					// Allow us to call functions which have no parameters
					// without the requiring of empty parenthesis. This is
					// how many people new to programming design functions
					// as, in fact, some languages such as Pascal is designed
					// in this manner.....
					addInstruction(pCode.PushVar, identifier);
				}
				else
				{
					// A fiber resume only accepts empty parentheses. Arguments are only passed
					// when the fiber is started.
					GetNextToken();
					if (currToken != Token.CloseParen)
						throw new BasicException
							(BasicError.InvalidNumberOfArguments);

					addInstruction(pCode.CoResume, identifier);

					addInstruction(pCode.CoPopRefs, identifier);
					GetNextToken();
				}

				FiberInfo info = value1;
				var       rvt  = info.ReturnVariableType;

				type = getValueType(rvt);
			}
			else // load a variable
			{
				GetNextToken();
				VariableType rvt = gLoadVar(identifier);
				type = getValueType(rvt);
			}
		}
		else if (currToken == Token.Timer) // reserved var, the return value of timer()
		{
			// not allowed to use parentheses, codify it like it's used
			type = ValueType.Real;
			GetNextToken();
			addInstruction(pCode.PushReservedVar, "timer");
		}
		else if (currToken == Token.Int)
		{
			type = ValueType.Real;
			GetNextToken();
			invokeStandardLibrary("int"); // truncate operator
		}
		else if (currToken == Token.OpenParen)
		{
			GetNextToken();
			type = gExpr();
			Match(Token.CloseParen);
			GetNextToken();
		}
		else if (currToken == Token.Not) // unary NOT
		{
			GetNextToken();
			// The operand is parsed with min one below the Equal precedence. Comparisons and
			// anything tighter fall under NOT, while operators whose precedence is not above that
			// bound apply to NOT's result.
			type = gExpr(
			             precedences[Token.Equal] -
			             1); // typical return value is 0 or 1, might as well not recurse that far - only do the comparisons
			if (type == ValueType.String)
				throw new BasicException(BasicError.TypeMismatch);

			addInstruction(pCode.Not);
		}
		else if (currToken == Token.Add) // no effect, return current value of factor or term
		{
			GetNextToken();
			// Unary plus takes a single primary and emits nothing. Any following operators are
			// left to the enclosing gExpr.
			type = gPrimary();
			if (type == ValueType.String)
				throw new BasicException(BasicError.TypeMismatch);
		}
		else if (currToken == Token.Subtract) // a factor which is a unary minus
		{
			GetNextToken();
			// Only operators with precedence above Power - 1 join the operand. This makes -2 ^ 2
			// compile as -(2 ^ 2), which is -4.
			type = gExpr(precedences[Token.Power] - 1); // negation binds to very last operand unless parenthesized
			if (type == ValueType.String)
				throw new BasicException(BasicError.TypeMismatch);

			addInstruction(pCode.Negate);
		}
		else
		{
			throw new BasicException(BasicError.SyntaxError);
		}

		return type;
	}

	#endregion

	#region Execution

	private void blitzDirect(string code)
	{
		// If the current token is a line number, edit the program
		// Otherwise directly execute a statement

		directMode = true;

		// code must be non-empty, because code[0] is read. A leading digit means a program line to
		// store or edit, not a statement to run.
		if (Char.IsDigit(code[0]))
		{
			lineEdit(code);
			return;
		}

		syntaxHighlightLine(-1, code);
		resetColors();
		// The appended newline gives the scanner an end of line, which the commands'
		// Match(Token.EOL) checks rely on.
		code += '\n';
		stageCode(code);

		// The first call loads the first token. The second call consumes it, so each command
		// handler starts at its own arguments.
		GetNextToken();
		Token token = currToken;
		GetNextToken(); // consume possible command word.

		switch (token)
		{
			case Token.Help:    blitzHelp();   return;

			case Token.Credits: blitzCredits(); return;

			case Token.New:     blitzNew();    return;

			case Token.Legacy:  blitzLegacy(); return;

			case Token.Modern:  blitzModern(); return;

			case Token.Run:     blitzRun();    return;

			case Token.Debug:   blitzDebug(); return;

			case Token.Release: blitzRelease(); return;

			case Token.List:    blitzList(true);     return;

			case Token.LVar:    blitzLVar();   return;

			case Token.Dir:     blitzDir();    return;

			case Token.Load:    blitzLoad();   return;

			case Token.Save:    blitzSave();   return;

			case Token.Auto:
				// AUTO SCROLL is not the AUTO command. It breaks out and is compiled and run as a
				// statement.
				if (currToken != Token.Scroll)
				{
					blitzAuto();
					return;
				}
				break; // roll over, expect scroll. Auto for when scrolling.

			case Token.Delete:   blitzDelete(); return;

			case Token.Renumber: blitzRenumber();return;

			case Token.Format:   blitzFormat();return;
			
			case Token.Edit:     blitzEdit();return;
			
			case Token.Reset: blitzReset(); return;
			
			case Token.Hard:  blitzHard(); return;

			case Token.Quit:     blitzQuit(); return;
				
			case Token.Monitor: blitzMonitor(); return; // Enter VM single step debugger

		};

		if (!directMode) // running a program
		{
			fadeOut();
		}
		
		// Anything that is not an interactive command is compiled as a direct mode statement and
		// executed at once.
		compileStage(true);
		startVM();
	}

	private void helpLineBreak(char ch = '-')
	{
		if (basicView.CursorX != 0)
		{
			basicView.TextPrintLine();
		}

		basicView.TextInk(0xFF0080FF);
		basicView.TextPrint(new string('\u008D', basicView.Columns), false);
	}

	private void helpTab(int tab)
	{
		// Does nothing when the cursor is already at or past the tab column.
		int n = tab - basicView.CursorX;
		if (n > 0)
		{
			basicView.TextPrint(new string(' ', n), false);
		}
	}

	private void helpTabToEnd()
	{
		basicView.TextPrint(new string(' ', basicView.Columns - basicView.CursorX), false);
	}

	private void helpCenter(string text)
	{
		int n = text.Length;
		// With 80 columns and a 19-character text, the padding is (80 - 19) / 2 = 30.
		int l = (basicView.Columns - n) / 2;
		helpTab(l);
		basicView.TextPrint(text, false);
		helpTabToEnd();
	}

	void blitzHelp()
	{
		Match(Token.EOL);
		int columns = basicView.Columns;

		uint highlight = BrivoZo.Sprockets.Color.Darken(BrivoZo.Sprockets.Color.LiquidBlue,0.25f);
		
		basicView.TextHighlight(   highlight);

		helpLineBreak('-');
		
		string onscreen_message = "Press  CTRL  and  Home  keys together to reset the user interface";	    
		int n = onscreen_message.Length;
		int l = (basicView.Columns - n) / 2;
		// The message string is only used to measure the centring padding. The coloured pieces
		// printed below must add up to exactly its length, or the line will be off centre.
		basicView.TextPrint(new string(' ', l), false);
	    
		basicView.TextInk(0xFFFFFFFF);
		basicView.TextPrint("Press ", false);
		basicView.TextHighlight(0xFF000000);
		basicView.TextPrint(" CTRL ", false);
		basicView.TextHighlight(highlight);
		basicView.TextPrint(" and ", false);
		basicView.TextHighlight(0xFF000000);		
		basicView.TextPrint(" Home ", false);
		basicView.TextHighlight(highlight);
		basicView.TextPrint(" keys together to reset the user interface", false);
	    
		// Padding to the end of the row makes the highlight colour fill the whole line.
		helpTabToEnd();

		helpLineBreak('-');

		Dictionary <string, string> commands = new()
		{
		        {"NEW", "Clear (erase) program and " + "variable storage"},
			{"LEGACY", "Switch to Legacy mode (default)"},
			{"MODERN", "Switch to Modern mode"},
			{
			 "RUN [\"filename\"]", "Execute a BASIC program (CTRL+C to break)"
			},
			{
			 "DEBUG", "Open the debugger and run the program"
			},
			{
			 "LIST [first][-last]", "List the BASIC program currently in memory"
			},
			{
			 "CHDIR \"path\"", "Change the current directory"
			},
			{
			 "DIR [-L] [\"filter\"]", "Display the contents of the current directory"
			},
			{
			 "LOAD \"filename\"", "Load a program from disk (.BAS extension is optional)"
			},
			{
			 "SAVE \"filename\"", "Store the program in memory to disk"
			},
			{
			 "AUTO [inc]", "Start auto incrementing when entering lines"
			},
			{
			 "DELETE [first][-last]", "Delete a range of lines"
			},
			{
			 "RENUMBER [start][,inc]", "Renumber the program in memory"
			},
			{
			 "EDIT [\"filename\"]", "Open the fullscreen Text Editor when in Modern mode"
			},
			{
			 "MONITOR", "Enter the Virtual Machine monitor"
			},
			{
			 "RESET", "Perform a soft reset"
			},
			{
			 "HARD RESET", "Perform a hard reset"
			},
			{
			 "QUIT", "Quit Liquid BASIC"
			}
		};

		foreach (var keyValuePair in commands)
		{
			// draw the command syntax with optional things colored in grey
			string command = keyValuePair.Key;
			int    p       = command.IndexOf(' ');
			// Text after the first space is drawn grey only when it starts with '[' or '"'. For
			// "DIR [-L]" only "DIR" is cyan, while "HARD RESET" stays entirely cyan.
			if (p == -1 || (command[p + 1] != '[' && command[p + 1] != '"'))
			{
				basicView.TextInk(0xFF00FFFF);
				basicView.TextPrint(command, false);
			}
			else
			{
				basicView.TextInk(0xFF00FFFF);
				basicView.TextPrint(command.Substring(0, p), false);
				basicView.TextInk(0xFFA0A0A0);
				basicView.TextPrint(command.Substring(p), false);
			}

			// Descriptions start at column 25. A longer command is not padded, so its description
			// follows straight after it.
			helpTab(25);
			basicView.TextInk(0xFFFFFFFF);
			basicView.TextPrint(keyValuePair.Value, false);
			helpTabToEnd();
		}
		
		helpLineBreak('-');
	}

	void blitzCredits()
	{
		Match(Token.EOL);

		int columns = basicView.Columns;

		uint highlight = BrivoZo.Sprockets.Color.Darken(BrivoZo.Sprockets.Color.LiquidBlue,0.25f);
		
		basicView.TextHighlight(highlight);
		helpLineBreak('-');

		string onscreen_message = "**** Liquid BASIC 2025 ****";
		int n = onscreen_message.Length;
		int l = (basicView.Columns - n) / 2;
		basicView.TextPrint(new string(' ', l), false);
	    
		basicView.TextInk(0xFF00FF00);
		basicView.TextPrint(onscreen_message, false);
	    
		helpTabToEnd();

		helpLineBreak('-');

		basicView.TextPrint(new string(' ', columns), false);
		
		basicView.TextInk(0xFFFFFFFF);
		helpCenter("Copyright 2025 by Jordan Sample");
		helpCenter("All Rights Reserved");

		basicView.TextPrint(new string(' ', columns), false);
		helpLineBreak('-');
	}

	void blitzNew()
	{
		Match(Token.EOL);
		// Switches to legacy mode before the program is cleared. The programChanged broadcast
		// carries an empty string once the path and program are already cleared.
		switchToLegacy();

		programPath = "";
		program.Clear();
		BroadcastEvent("programChanged", "");
		clearVariables();
	}

	void blitzLegacy()
	{
		Match(Token.EOL);

		switchToLegacy();

		basicView.TextInk(0xFF00FF00);
		basicView.TextPrintLine("LEGACY MODE", false);
		basicView.TextInk(0xFFFFFFFF);
	}

	void blitzModern()
	{
		Match(Token.EOL);

		switchToModern();
		
		basicView.TextInk(0xFF00FF00);
		basicView.TextPrintLine("MODERN MODE", false);
		basicView.TextInk(0xFFFFFFFF);
	}

	void blitzRun()
	{
		if (currToken == Token.Value)
		{
			Value value = scanner.Value;
			if (value.Type != ValueType.String)
				throw new BasicException(BasicError.ValidFilenameExpected);
			string filename = value.String;
			// If the file spec is rejected, return before runFlag is set, so nothing runs.
			if (parseFileSpec(filename, out string path, ".bas") == false) return;
			GetNextToken(); // consume string
			Match(Token.EOL);
			
			// The existence check happens only after the rest of the line has been matched.
			// loadProgram is never reached for a missing file.
			if (File.Exists(path) == false)
				throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
			loadProgram(path, true, false);
		}
		else
		{
			Match(Token.EOL);
		}

		// Set on both paths. With no filename, the program already in memory runs.
		runFlag = true; // execute code after parsing it
	}

	void blitzDebug()
	{
		Match(Token.EOL);
		
		// runFlag is set before single stepping is enabled, so the run starts under the debugger.
		runFlag = true; // execute code after parsing it
		
		basicView.SingleStepDebugging();
	}

	void blitzRelease()
	{
		Match(Token.EOL);
		basicView.TextPrintLine("Not Implemented error", false);
	}

	#endregion
}

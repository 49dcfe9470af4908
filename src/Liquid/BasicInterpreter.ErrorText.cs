/*
 * Turns a BasicError value into the English text shown for it, using one switch whose cases return
 * string literals and never touch interpreter state.
 */
using BrivoZo.Liquid;
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        // This builds a (hopefully) end-user-friendly message from a BasicError.
        /// <summary>
        /// Builds the message from the error kind alone, so it reads no instance state and can stay
        /// static. Any label, key or filename the message refers to is not known here; it only gets
        /// a "*" placeholder.
        /// </summary>
        static string getErrorText(BasicError error)
        {
            // Every branch returns a non-empty literal, so the result is never null or empty, even
            // for None.
            switch (error)
            {
                // None and Unknown return their own names as text, so a caller cannot tell them
                // from a real error by checking for empty text; compare the enum value instead.
                case BasicError.None: return "None";
                case BasicError.Unknown: return "Unknown";
                // A user error's whole message is the placeholder, so all of its displayed text
                // comes from whatever gets filled in. If nothing replaces the placeholder, a bare
                // "*" is shown.
                case BasicError.User: return "*";
                case BasicError.AssertionFailed: return "Assertion Failed";
                case BasicError.InputStatementNotAllowed: return "Input Statement Not Allowed";
                case BasicError.PrintStatementNotAllowed: return "Print Statement Not Allowed";
                case BasicError.EndOfLineExpected: return "End Of Line Expected";
                case BasicError.UnexpectedEndOfProgram: return "Unexpected End Of Program";
                case BasicError.ClosingQuoteExpected: return "Closing Quote Expected";
                case BasicError.InvalidBinData: return "Invalid Bin Data";
                case BasicError.InvalidHexData: return "Invalid Hex Data";
                case BasicError.InvalidDelimiter: return "Invalid Delimiter";
                // gExpr raises this from its operator switch only when a token in the Xor..Power
                // range has no case there, so an operator token added without a case surfaces as
                // this message.
                case BasicError.InvalidOperator: return "Invalid Operator";
                case BasicError.BadValue: return "Bad Value";
                // The text is just "Syntax", dropping the word Error from the enum name, while
                // most other cases spell out each word of their kind. gPrimary raises it for a
                // token that cannot start a value, and the expression helpers raise it when a
                // whole user defined type value is used as an operand.
                case BasicError.SyntaxError: return "Syntax";
                case BasicError.ValidLineNumberExpected: return "Valid Line Number Expected";
                case BasicError.ValidLineRangeExpected: return "Valid Line Range Expected";
                case BasicError.ValidLineIncrementExpected: return "Valid Line Increment Expected";
                // This message and the Label, Key, File, Directory and Subtexture messages below
                // hold a "*" where a name or key gets filled in. When rewording them, keep the
                // "*", or the filled-in name has nowhere to go.
                case BasicError.DuplicateLabel: return "Duplicate Label *";
                // If the "*" is replaced with a label named loop, the text reads "Label loop Not
                // Found"; the placeholder sits mid-sentence, so the name is not simply appended.
                case BasicError.LabelNotFound: return "Label * Not Found";
                case BasicError.CannotEdit: return "Cannot Edit";
                case BasicError.IllegalDirect: return "Illegal Direct";
                case BasicError.IllegalQuantity: return "Illegal Quantity";
                // Unlike DuplicateLabel, this text has no "*", so the clashing name cannot appear
                // in it.
                case BasicError.DuplicateIdentifier: return "Duplicate Identifier";
                // gCalcOffset also raises this kind for a field name its type does not declare, so
                // a misspelled field in p.pos.x shows this text rather than a field-specific one.
                case BasicError.UndeclaredVariable: return "Undeclared Variable";
                case BasicError.VariableIsConstant: return "Variable Is Constant";
                case BasicError.VariableIsArray: return "Variable Is Array";
                case BasicError.VariableIsNotArray: return "Variable Is Not Array";
                case BasicError.UndeclaredArray: return "Undeclared Array";
                case BasicError.ArrayDimensioned: return "Array Dimensioned";
                case BasicError.ArrayNotDimensioned: return "Array Not Dimensioned";
                case BasicError.ArrayNotVector: return "Array Not Vector";
                case BasicError.ArrayNotMatrix: return "Array Not Matrix";
                case BasicError.ArrayNotSquareMatrix: return "Array Not Square Matrix";
                case BasicError.BadSubscript: return "Bad Subscript";
                // Raised when a user defined type name is missing from the type table, or when a
                // ref argument's type name or string-ness differs from its parameter's.
                case BasicError.BadType: return "Bad Type";
                // gExpr raises this when the two operands of a binary operator differ in type, and
                // when a string meets any operator other than a comparison or Add; unary minus,
                // plus and NOT raise it for a string operand too.
                case BasicError.TypeMismatch: return "Type Mismatch";
                case BasicError.DivisionByZero: return "Division By Zero";
                case BasicError.StringTooLong: return "String Too Long";
                case BasicError.KeyNotFound: return "Key * Not Found";
                case BasicError.OutOfData: return "Out Of Data";
                case BasicError.OutOfMemory: return "Out Of Memory";
                // Language keywords are written in capitals in these messages, which sets them
                // apart from the plain words around them.
                case BasicError.BadExit: return "Bad EXIT";
                case BasicError.BadTrap: return "Bad TRAP";
                case BasicError.StackOverflow: return "Stack Overflow";
                // RETURN has two messages: this one for the GOSUB form and RETURN Without FUNCTION
                // further down, so the text tells which construct was missing.
                case BasicError.ReturnWithoutGosub: return "RETURN Without GOSUB";
                case BasicError.IfWithoutEndIf: return "IF Without END IF";
                case BasicError.ExitIfWithoutIf: return "EXIT IF Without IF";
                case BasicError.SelectWithoutEndSelect: return "SELECT Without END SELECT";
                case BasicError.ExitSelectWithoutSelect: return "EXIT SELECT Without SELECT";
                case BasicError.WhileWithoutWend: return "WHILE Without WEND";
                case BasicError.ExitWhileWithoutWhile: return "EXIT WHILE Without WHILE";
                case BasicError.DoWithoutLoop: return "DO Without LOOP";
                case BasicError.ExitDoWithoutDo: return "EXIT DO Without DO";
                case BasicError.ForWithoutNext: return "FOR Without NEXT";
                case BasicError.ExitForWithoutFor: return "EXIT FOR Without FOR";
                case BasicError.NextWithoutFor: return "NEXT Without FOR";
                case BasicError.UndeclaredType: return "Undeclared Type";
                // The plural s stays lowercase after the keyword here and in the FUNCTIONs and
                // WHENs messages, so each keyword is printed exactly as it is typed.
                case BasicError.CannotNestTypes: return "Cannot Nest TYPEs";
                case BasicError.TypeWithoutEndType: return "TYPE Without END TYPE";
                case BasicError.EndTypeWithoutType: return "END TYPE Without TYPE";
                case BasicError.UndeclaredFunction: return "Undeclared Function";
                case BasicError.CannotNestFunctions: return "Cannot Nest FUNCTIONs";
                case BasicError.FunctionWithoutEndFunction: return "FUNCTION Without END FUNCTION";
                case BasicError.ExitFunctionWithoutFunction: return "EXIT FUNCTION Without FUNCTION";
                case BasicError.EndFunctionWithoutFunction: return "END FUNCTION Without FUNCTION";
                // invokeFunction and invokeFiber raise this whenever a comma or the closing ')' is
                // not where the parameter list expects it, so one message covers both too few and
                // too many arguments. gPrimary also raises it when a fiber resume has anything
                // inside its parentheses.
                case BasicError.InvalidNumberOfArguments: return "Invalid Number Of Arguments";
                // invokeFunction and invokeFiber raise this when a ref parameter's argument does
                // not start with REF; the next kind is raised when a value parameter's argument
                // does.
                case BasicError.MustPassRef: return "Must Pass REF";
                case BasicError.MustNotPassRef: return "Must Not Pass REF";
                case BasicError.ReturnWithoutFunction: return "RETURN Without FUNCTION";
                case BasicError.UndeclaredFiber: return "Undeclared Fiber";
                case BasicError.NoFiber: return "No Fiber";
                case BasicError.BadYield: return "Bad Yield";
                case BasicError.FiberSuspended: return "Fiber Suspended";
                case BasicError.FiberRunning: return "Fiber Running";
                case BasicError.FiberFinished: return "Fiber Finished";
                case BasicError.CannotNestWhens: return "Cannot Nest WHENs";
                case BasicError.WhenWithoutEndWhen: return "WHEN Without END WHEN";
                case BasicError.ExitWhenWithoutWhen: return "EXIT WHEN Without WHEN";
                case BasicError.EndWhenWithoutWhen: return "END WHEN Without WHEN";
                case BasicError.NoTimer: return "No Timer";
                case BasicError.ValidModifierExpected: return "Valid Modifier Expected";
                case BasicError.FileCorrupted: return "File Corrupted";
                // blitzRun raises this when RUN is followed by a value that is not a string.
                case BasicError.ValidFilenameExpected: return "Valid Filename Expected";
                // blitzRun raises this kind together with the file name stripped of its directory,
                // and only after the rest of the RUN line has matched.
                case BasicError.FileNotFound: return "File * Not Found";
                case BasicError.FileOpen: return "File Open";
                case BasicError.FileNotOpen: return "File Not Open";
                case BasicError.AccessDenied: return "Access Denied";
                case BasicError.UnableToComplete: return "Unable To Complete";
                case BasicError.DirectoryNotFound: return "Directory * Not Found";
                case BasicError.DirectoryAlreadyExists: return "Directory Already Exists";
                case BasicError.DatabaseOpen: return "Database Open";
                case BasicError.DatabaseNotOpen: return "Database Not Open";
                case BasicError.NoTask: return "No Task";
                case BasicError.BadTaskState: return "Bad Task State";
                case BasicError.NoPalette: return "No Palette";
                case BasicError.NoBrush: return "No Brush";
                case BasicError.NoBitmap: return "No Bitmap";
                case BasicError.NoFont: return "No Font";
                case BasicError.NoTileset: return "No Tileset";
                case BasicError.NoTilemap: return "No Tilemap";
                case BasicError.NoShader: return "No Shader";
                case BasicError.NoSound: return "No Sound";
                case BasicError.NoVoice: return "No Voice";
                case BasicError.NoScreen: return "No Screen";
                case BasicError.NoSprite: return "No Sprite";
                case BasicError.TooSmall: return "Too Small";
                case BasicError.TooBig: return "Too Big";
                case BasicError.SingleBuffer: return "Single Buffer";
                case BasicError.DuplicateSubtexture: return "Duplicate Subtexture";
                case BasicError.SubtextureNotFound: return "Subtexture * Not Found";
                case BasicError.ModifierNotForSubtextures: return "Modifier Not For Subtextures";
                case BasicError.NoCopilot: return "No Copilot";
                case BasicError.IllegalOperation: return "Illegal Operation";
                case BasicError.ValidPromptExpected: return "Valid Prompt Expected";
                case BasicError.UnableToGenerateImage: return "Unable To Generate Image";
                // Enum values without a case here, including any kind added later or any
                // out-of-range cast, fall through to the same text as Unknown. A new error kind
                // will show "Unknown" until it gets its own case here.
                default: return "Unknown";
            }
        }
    }
}

/*
 * Implements the interpreter's built-in commands for keyboard reading, line input, printing and
 * text styling, cursor and view colors, and whole-array arithmetic, copying, searching, inserting
 * and deleting. Each command takes its arguments from vmStack, popping them in reverse of the
 * order they were pushed, and pushes any result back onto it. Every cmd method returns a bool:
 * false once it has finished, true while it is still waiting for a key or an input line. The
 * waiting state lives in the waitKey and isInputWaiting fields, so a later call resumes where the
 * previous one stopped. Array commands resolve names through arrLookup, convert results to the
 * destination's type with castValue, and report bad arguments by throwing BasicException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Reads one key without waiting and pushes its digit value: '7' pushes 7. No key (GetKey
        /// returned 0) and any non-digit key both push -1, so a caller can't tell the two cases
        /// apart.
        /// </summary>
        bool cmdGetReal ()
        {
            int c = GetKey ();

            if (c == 0)
            {
                vmStack.Push (Value.MinusOne);
            }
            else if (c >= '0' && c <= '9')
            {
                // Subtracting '0' maps the characters '0' to '9' onto the numbers 0 to 9.
                Value v = new Value (c - '0');
                vmStack.Push (v);
            }
            else
            {
                vmStack.Push (Value.MinusOne);
            }

            return false;
        }

        /// <summary>
        /// Reads one key without waiting and pushes it as a one-character string, or pushes
        /// Value.Empty when GetKey returns 0.
        /// </summary>
        bool cmdGetString ()
        {
            int c = GetKey ();

            if (c == 0)
            {
                vmStack.Push (Value.Empty);
            }
            else
            {
                char ch = (char) c;
                Value v = new Value (ch.ToString ());
                vmStack.Push (v);
            }

            return false;
        }

        /// <summary>
        /// Waiting key read split across calls. The first call only clears the keyboard buffer and
        /// sets waitKey, so any key pressed before the command started is discarded. Later calls
        /// poll GetKey and return true until a key arrives. The key is then pushed as a
        /// one-character string and waitKey is reset, ready for the next GET.
        /// </summary>
        bool cmdGetKey ()
        {
            if (!waitKey)
            {
                // Clearing before waiting means only a key pressed after this point can satisfy
                // the command.
                ClearKeyboardBuffer ();
                waitKey = true;
                return true;
            }

            int key = GetKey ();

            if (key == 0)
            {
                // Still no key: true keeps the command waiting, and waitKey stays set so the next
                // call skips the buffer clear.
                return true;
            }

            string s = ((char) key).ToString ();
            vmStack.Push (new Value (s));

            waitKey = false;

            return false;
        }

        /// <summary>
        /// Reads one line and assigns its comma-separated fields to the pending variables. The
        /// popped string holds one type character per variable; '$' marks a string and any other
        /// character a number. Accepted values collect on inputStack. If the line has too few
        /// fields or a number fails to parse, the command prompts with "?? " and pushes the
        /// remaining type characters back so the next call continues. Already accepted values stay
        /// on inputStack because it is cleared only when a fresh INPUT starts.
        /// </summary>
        bool cmdInput ()
        {
            // inputStack is cleared only here, when no input is in progress, so values gathered
            // across several "?? " prompts survive.
            if (!isInputWaiting)
            {
                isInputWaiting = true;
                inputStack.Clear ();
            }

            // True while the user is still editing the line; the command returns and is called
            // again.
            if (basicView.TextInputLine ())
            {
                return true;
            }

            // The string of per-variable type characters, pushed before this command ran or
            // re-pushed by the prompt path below.
            string vars = vmStack.Pop ().String;
            int varPos = 0;
            // Util.SplitText is given comma, newline and the double quote as its characters, and
            // its result becomes the list of raw fields consumed front to back.
            List<string> input = Enumerable.ToList(Util.SplitText (basicView.TextGetInputBuffer (), ',', '\n', '"'));
            string text;
            Value value = new Value();

            while (true)
            {
                char varType = vars[varPos];
                text = input[0].Trim ();

                // An empty field for a numeric variable counts as zero, so entering nothing
                // assigns 0 instead of raising "redo from start".
                if (varType != '$' && text == "")
                {
                    text = "0";
                }

                input.RemoveAt (0);

                if (varType == '$')
                {
                    // A string field wrapped in double quotes loses the outer pair: "Hi" becomes
                    // Hi. A lone quote character (length 1) is left as is.
                    if (text.Length >= 2 &&
                        text[0] == '\"' &&
                        text[text.Length - 1] == '\"')
                    {
                        text = text.Substring (1, text.Length - 2);
                    }

                    value = new Value (text);
                }
                else
                {
                    double r;
                    // Parsing with the en-US culture makes the decimal point always '.', whatever
                    // the machine's locale. "3.5" parses to 3.5, and "3,5" never reaches here as
                    // one field because a comma splits fields.
                    if (Double.TryParse (text, NumberStyles.Float, new CultureInfo ("en-US"), out r))
                    {
                        value = new Value (r);
                    }
                    else
                    {
                        // A non-numeric field for a numeric variable prints the redo warning and
                        // jumps to the prompt. varPos still points at the failed variable, so it
                        // and all later ones are asked for again.
                        string errorText = GetWarningText (BasicWarning.RedoFromStart, "");
                        printWarning (errorText);

                        goto prompt;
                    }
                }

                inputStack.Push (value);

                varPos++;
                // Every variable has a value, so the loop ends even if fields remain.
                if (varPos >= vars.Length)
                {
                    break;
                }

                // More variables than fields: ask for the rest on a new prompt line.
                if (input.Count <= 0)
                {
                    goto prompt;
                }
            }

            // Fields left after all variables were filled are dropped with an "extra ignored"
            // warning.
            if (input.Count > 0)
            {
                string warningText = GetWarningText (BasicWarning.ExtraIgnored, "");
                printWarning (warningText);
            }

            isInputWaiting = false;

            // inputStack is last-in-first-out, so moving it onto vmStack reverses the order again.
            // For fields Hi and 3.5, 3.5 is pushed first and Hi ends on top, so the first
            // variable's value is popped first.
            while (inputStack.Count > 0)
            {
                value = inputStack.Pop ();
                vmStack.Push (value);
            }

            return false;

            // Re-prompt path: the command stays waiting and the unfilled type characters are
            // pushed back. For vars "$#" that failed at varPos 1, the next call pops "#" only.
            prompt:

            basicView.TextPrint ("?? ", false);
            isInputWaiting = true;

            basicView.TextInputLine ();
            vars = vars.Substring (varPos);
            vmStack.Push (new Value (vars));

            return true;
        }

        /// <summary>
        /// Edits one whole line with no field splitting. The first call pops a string and installs
        /// it as the input buffer's default text. When editing ends, the buffer contents are pushed
        /// unchanged as one string value.
        /// </summary>
        bool cmdLineInput ()
        {
            if (!isInputWaiting)
            {
                isInputWaiting = true;
                string vars = vmStack.Pop ().String;
                basicView.TextSetDefaultInputBuffer (vars);
            }

            if (basicView.TextInputLine ())
            {
                return true;
            }

            string result = basicView.TextGetInputBuffer ();
            vmStack.Push (new Value (result));

            isInputWaiting = false;

            return false;
        }

        bool cmdPrint ()
        {
            // Prints the popped value's string form at the cursor with no trailing newline.
            basicView.TextPrint (vmStack.Pop ().ToString (), false);

            return false;
        }

        /// <summary>
        /// Prints a number in classic BASIC style. Non-negative numbers get a leading space where a
        /// minus sign would go, a leading zero before the point is dropped, and a space always
        /// follows. Examples: 12 prints " 12 ", 0.5 prints " .5 ", -0.25 prints "-.25 ".
        /// </summary>
        bool cmdPrintRealLegacy ()
        {
            double r = vmStack.Pop ().Real;
            string s = r.ToString ();

            if (r >= 0.0)
            {
                // " " + s.Substring(1) both adds the sign space and removes the leading zero:
                // "0.5" becomes " .5".
                if (s.StartsWith ("0."))
                {
                    s = " " + s.Substring (1);
                }
                else
                {
                    s = " " + s;
                }
            }
            else
            {
                if (s.StartsWith ("-0."))
                {
                    // Keeps the minus and drops the zero: "-0.25" becomes "-.25".
                    s = "-" + s.Substring (2);
                }
            }

            basicView.TextPrint (s + " ", false);

            return false;
        }

        bool cmdPrintComma ()
        {
            // Moves to the next print zone, using the zone width last set by cmdZone.
            basicView.TextPrintComma (zone);

            return false;
        }

        bool cmdPrintSpc ()
        {
            // The count is truncated to an int; negative counts are rejected and zero prints
            // nothing.
            int q = (int) vmStack.Pop ().Real;

            if (q < 0)
            {
                throw new BasicException (BasicError.IllegalQuantity);
            }

            var s = new string (' ', q);

            basicView.TextPrint (s, false);

            return false;
        }

        bool cmdPrintTab ()
        {
            // The column is truncated to an int before the view positions the cursor.
            int x = (int) vmStack.Pop ().Real;
            basicView.TextPrintTab (x);

            return false;
        }

        bool cmdPrintTabXY ()
        {
            // y is popped before x, so the program pushes x first and y last.
            int y = (int) vmStack.Pop ().Real;
            int x = (int) vmStack.Pop ().Real;
            basicView.TextPrintTab (x, y);

            return false;
        }

        bool cmdPrintEnter ()
        {
            basicView.TextPrintLine ();

            return false;
        }

        /// <summary>
        /// Prints a formatted line whose optional parts are announced by the low four bits of the
        /// popped flag, tested with Util.BitGet. Pops run: flag, align (bit 3), color (bit 2),
        /// text, top rows (bit 1), bottom rows (bit 0), so they were pushed in the opposite order.
        /// Example: flag 5 sets bits 0 and 2, so the command pops flag, color, text and bottom
        /// rows, and align and top rows stay null.
        /// </summary>
        bool cmdPrintLine ()
        {
            uint flag = (uint) vmStack.Pop ().Real;
            uint? align = null;

            if (Util.BitGet (flag, 3))
            {
                align = (uint) vmStack.Pop ().Real;
            }

            uint? foreColor = null;
            if (Util.BitGet (flag, 2))
            {
                foreColor = (uint) vmStack.Pop ().Real;
            }

            // The text is always present and sits between the color and row arguments on the
            // stack, so its pop must stay between them.
            string text = vmStack.Pop ().String;

            int? topRows = null;
            if (Util.BitGet(flag, 1))
            {
                topRows = (int) vmStack.Pop ().Real;
            }

            int? bottomRows = null;
            if (Util.BitGet (flag, 0))
            {
                bottomRows = (int) vmStack.Pop ().Real;
            }

            basicView.TextPrintLine (bottomRows, topRows, text, foreColor, align);

            return false;
        }

        /// <summary>
        /// Prints one program line with syntax highlighting. A leading run of digits up to the
        /// first space is taken as the line number. "10 PRINT X" gives number 10 and text "PRINT
        /// X"; "10" alone gives number 10 and empty text. An empty string prints nothing.
        /// </summary>
        bool cmdPrintCode ()
        {
            string code = vmStack.Pop ().String;

            if (code == "")
            {
                return false;
            }

            int lineNo = 0;
            string lineNoString = "";
            string programLine = "";
            char c = code[0];

            if (c >= '0' && c <= '9')
            {
                int p = code.IndexOf (' ');
                if (p == -1)
                {
                    lineNoString = code;
                    programLine = "";
                }
                else
                {
                    lineNoString = code.Substring (0, p);
                    programLine = code.Substring (p + 1);
                }

                // When the digits don't parse as an int, the whole string is treated as text with
                // no line number: "1x2 A" prints "1x2 A" with lineNo -1. An over-long digit run
                // takes this path too. With no space, the rebuilt text keeps a trailing space.
                if (!int.TryParse (lineNoString, out lineNo))
                {
                    programLine = lineNoString + " " + programLine;
                    lineNoString = "";
                    lineNo = -1;
                }
            }
            else
            {
                // Text not starting with a digit is printed with -1 as its line number.
                lineNo = -1;
                programLine = code;
            }

            printSyntaxHighlightLine (syntaxHighlighter, lineNo, programLine, -1, -1);
            // The highlighter changes text colors, so they are restored after the line.
            restoreColors ();

            return false;
        }
        
        bool cmdPrintWordWrap ()
        {
            string text = vmStack.Pop ().String;

            basicView.TextPrintWordWrap (text);

            return false;
        }

        /// <summary>
        /// Sets the print zone width used by cmdPrintComma. Only 1 to 100 is accepted; the value is
        /// truncated to an int before the check, so 0.5 becomes 0 and is rejected.
        /// </summary>
        bool cmdZone ()
        {
            int p = (int) vmStack.Pop ().Real;

            if (p < 1 || p > 100)
            {
                throw new BasicException (BasicError.IllegalQuantity);
            }

            zone = p;

            return false;
        }

        bool cmdBorder ()
        {
            uint color = (uint) vmStack.Pop ().Real;
            basicView.ViewBorder (color);

            return false;
        }

        bool cmdBorderSize ()
        {
            int c = (int) vmStack.Pop ().Real;
            basicView.ViewBorderSize (c);

            return false;
        }

        bool cmdBackground ()
        {
            uint color = (uint) vmStack.Pop ().Real;
            basicView.ViewBackground (color);

            return false;
        }

        bool cmdInk ()
        {
            uint color = (uint) vmStack.Pop ().Real;
            basicView.ViewInk (color);

            return false;
        }

        bool cmdHighlight ()
        {
            uint color = (uint) vmStack.Pop ().Real;
            basicView.ViewHighlight (color);

            return false;
        }

        bool cmdBlink ()
        {
            // Any non-zero number turns blinking on and zero turns it off. The same rule holds for
            // bold, underline and cursor blink below.
            bool t = vmStack.Pop ().Real == 0.0 ? false : true;
            basicView.TextBlink (t);

            return false;
        }

        bool cmdBold ()
        {
            bool t = vmStack.Pop ().Real == 0.0 ? false : true;
            basicView.TextBold (t);

            return false;
        }

        bool cmdUnderline ()
        {
            bool t = vmStack.Pop ().Real == 0.0 ? false : true;
            basicView.TextUnderline (t);

            return false;
        }

        bool cmdCursorReset ()
        {
            basicView.TextCursorReset ();
            return false;
        }

        /// <summary>
        /// y is popped before x, so the program pushes the column first and the row last.
        /// </summary>
        bool cmdCursorMove ()
        {
            int y = (int) vmStack.Pop ().Real;
            int x = (int) vmStack.Pop ().Real;
            basicView.TextCursor (x, y);

            return false;
        }

        bool cmdCursorShow ()
        {
            basicView.TextCursorShow ();

            return false;
        }

        bool cmdCursorHide ()
        {
            basicView.TextCursorHide ();

            return false;
        }

        bool cmdCursorAuto ()
        {
            basicView.TextCursorAuto ();

            return false;
        }

        bool cmdCursorBlink ()
        {
            bool t = vmStack.Pop ().Real == 0.0 ? false : true;
            basicView.TextCursorBlink (t);

            return false;
        }

        bool cmdCursorTint ()
        {
            uint color = (uint) vmStack.Pop ().Real;
            basicView.TextCursorTint (color);

            return false;
        }

        /// <summary>
        /// Element-wise copy from one array into another, stopping at the shorter length. Each
        /// element is read through its Real value and converted with castValue to the destination's
        /// type before it is stored. Elements past the shorter length keep their old values.
        /// </summary>
        bool cmdArrayAssignment ()
        {
            // The source name is on top, so the destination name was pushed first.
            string sourceName = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array source;
            arrLookup (sourceName, out source, true);

            Variable[] sourceItems = source.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int i = Util.Min (destItems.Length, sourceItems.Length);
            for (int n = 0; n < i; n++)
            {
                Value v1 = new Value (sourceItems[n].Value.Real);

                v1 = castValue (dest.VariableType, v1);

                destItems[n].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// Assigns a list of values to the start of an array. The pops run count, destination name,
        /// then count values. The last value popped goes to index 0, so values were pushed in index
        /// order. With count 3, the pops fill index 2, then 1, then 0. Indices at or past count
        /// keep their old values.
        /// </summary>
        bool cmdArrayAssignmentSet ()
        {
            int items = (int) vmStack.Pop ().Real;

            string destName = vmStack.Pop ().String;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            // The count must be smaller than the array length; a count equal to the length is
            // refused as well.
            if (items >= destItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            // items is decremented before it is used as an index, so a count of n writes indices
            // n-1 down to 0.
            while (items > 0)
            {
                Value v1 = vmStack.Pop ();
                v1 = castValue (dest.VariableType, v1);
                items--;
                destItems[items].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src1 + src2, element by element, over the shortest of the three arrays. With
        /// lengths 5, 3 and 4 only indices 0 to 2 are written. Names were pushed dest, src1, src2,
        /// so they are popped in reverse. Each sum is converted to the destination's type.
        /// </summary>
        bool cmdArrayAdd ()
        {
            string src2Name = vmStack.Pop ().String;
            string src1Name = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src2;
            arrLookup (src2Name, out src2, true);

            Variable[] src2Items = src2.Items;

            Array src1;
            arrLookup (src1Name, out src1, true);

            Variable[] src1Items = src1.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (src2Items.Length, src1Items.Length, destItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (src1Items[i].Value.Real + src2Items[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src + scalar over the shorter of the two arrays. The scalar was pushed last,
        /// after the array names.
        /// </summary>
        bool cmdArrayAddScalar ()
        {
            double scalar = vmStack.Pop ().Real;

            string srcName = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (srcItems[i].Value.Real + scalar);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// Variant taking the scalar as the left operand: the arguments were pushed dest, scalar,
        /// src, so scalar sits between the two names. For addition the result equals
        /// cmdArrayAddScalar, but the form matters for the subtract and divide versions.
        /// </summary>
        bool cmdArrayAddScalarSwap ()
        {
            string srcName = vmStack.Pop ().String;
            double scalar = vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (scalar + srcItems[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src1 - src2 element by element, over the shortest of the three arrays, with src2
        /// named last.
        /// </summary>
        bool cmdArraySubtract ()
        {
            string src2Name = vmStack.Pop ().String;
            string src1Name = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src2;
            arrLookup (src2Name, out src2, true);

            Variable[] src2Items = src2.Items;

            Array src1;
            arrLookup (src1Name, out src1, true);

            Variable[] src1Items = src1.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min(src2Items.Length, src1Items.Length, destItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (src1Items[i].Value.Real - src2Items[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src - scalar over the shorter array; the scalar was pushed last.
        /// </summary>
        bool cmdArraySubtractScalar ()
        {
            double scalar = vmStack.Pop ().Real;

            string srcName = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (srcItems[i].Value.Real - scalar);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = scalar - src, with the scalar taken from between the two names. Example: scalar
        /// 10 and src [1, 4] give [9, 6].
        /// </summary>
        bool cmdArraySubtractScalarSwap ()
        {
            string srcName = vmStack.Pop ().String;
            double scalar = vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (scalar - srcItems[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src1 * src2 element by element, over the shortest of the three arrays, with each
        /// product converted to the destination's type.
        /// </summary>
        bool cmdArrayMultiply ()
        {
            string src2Name = vmStack.Pop ().String;
            string src1Name = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src2;
            arrLookup (src2Name, out src2, true);

            Variable[] src2Items = src2.Items;

            Array src1;
            arrLookup (src1Name, out src1, true);

            Variable[] src1Items = src1.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (src2Items.Length, src1Items.Length, destItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (src1Items[i].Value.Real * src2Items[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src * scalar over the shorter array; the scalar was pushed last.
        /// </summary>
        bool cmdArrayMultiplyScalar ()
        {
            double scalar = vmStack.Pop ().Real;

            string srcName = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (srcItems[i].Value.Real * scalar);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = scalar * src, with the scalar taken from between the two names; the products
        /// match cmdArrayMultiplyScalar.
        /// </summary>
        bool cmdArrayMultiplyScalarSwap ()
        {
            string srcName = vmStack.Pop ().String;
            double scalar = vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (scalar * srcItems[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src1 / src2 element by element over the shortest array. The zero check runs per
        /// element, so when src2 holds a zero, the destination elements before it have already been
        /// written when the exception is thrown.
        /// </summary>
        bool cmdArrayDivide ()
        {
            string src2Name = vmStack.Pop ().String;
            string src1Name = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src2;
            arrLookup (src2Name, out src2, true);

            Variable[] src2Items = src2.Items;

            Array src1;
            arrLookup (src1Name, out src1, true);

            Variable[] src1Items = src1.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (src2Items.Length, src1Items.Length, destItems.Length);

            for (int i = 0; i < items; i++)
            {
                if (src2Items[i].Value.Real == 0.0)
                {
                    throw new BasicException (BasicError.DivisionByZero);
                }

                Value v1 = new Value (src1Items[i].Value.Real / src2Items[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = src / scalar over the shorter array. The zero check runs before the loop, so a
        /// zero scalar leaves the destination untouched.
        /// </summary>
        bool cmdArrayDivideScalar ()
        {
            double scalar = vmStack.Pop ().Real;

            string srcName = vmStack.Pop ().String;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            if (scalar == 0.0)
            {
                throw new BasicException (BasicError.DivisionByZero);
            }

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                Value v1 = new Value (srcItems[i].Value.Real / scalar);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// dest = scalar / src. Each divisor element is checked before its division: scalar 12 and
        /// src [3, 4] give [4, 3], while a zero at index 1 throws after index 0 is written.
        /// </summary>
        bool cmdArrayDivideScalarSwap ()
        {
            string srcName = vmStack.Pop ().String;
            double scalar = vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            Variable[] srcItems = src.Items;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            int items = Util.Min (destItems.Length, srcItems.Length);

            for (int i = 0; i < items; i++)
            {
                if (srcItems[i].Value.Real == 0.0)
                {
                    throw new BasicException (BasicError.DivisionByZero);
                }

                Value v1 = new Value (scalar / srcItems[i].Value.Real);
                v1 = castValue (dest.VariableType, v1);
                destItems[i].Value = v1;
            }

            return false;
        }

        /// <summary>
        /// Sets every element to the same value, converted once to the array's type before the
        /// loop.
        /// </summary>
        bool cmdArrayFill ()
        {
            Value filler = vmStack.Pop ();
            string destName = vmStack.Pop ().String;

            Array dest;
            arrLookup (destName, out dest, true);

            Variable[] destItems = dest.Items;

            filler = castValue (dest.VariableType, filler);
            for (int i = 0; i < destItems.Length; i++)
            {
                destItems[i].Value = filler;
            }

            return false;
        }

        /// <summary>
        /// Fills indices first through last inclusive of a one-dimensional array. Both bounds must
        /// lie inside the array and first must not exceed last. On a 10-element array, first 2 and
        /// last 5 fill 4 elements.
        /// </summary>
        bool cmdArrayFillSlice ()
        {
            int last = (int) vmStack.Pop ().Real;
            int first = (int) vmStack.Pop ().Real;
            Value filler = vmStack.Pop ();
            string destName = vmStack.Pop ().String;

            Array dest;
            arrLookup (destName, out dest, true);

            if (!dest.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            Variable[] destItems = dest.Items;

            if (first < 0 || first >= destItems.Length || last < 0 || last >= destItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            filler = castValue (dest.VariableType, filler);

            for (int i = first; i <= last; i++)
            {
                destItems[i].Value = filler;
            }

            return false;
        }

        /// <summary>
        /// Copies from srcPosition to the end of the source into the destination at destPosition.
        /// The count is derived as source length minus srcPosition: with a 10-element source and
        /// srcPosition 3, 7 entries are copied, so the destination must have at least destPosition
        /// + 7 entries. Both arrays must be one-dimensional and of the same variable type, because
        /// no castValue conversion happens here.
        /// </summary>
        bool cmdArrayCopy ()
        {
            int destPosition = (int) vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;
            int srcPosition = (int) vmStack.Pop ().Real;
            string srcName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            if (!src.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            Array dest;
            arrLookup (destName, out dest, true);

            if (!dest.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            if (src.VariableType != dest.VariableType)
            {
                throw new BasicException (BasicError.TypeMismatch);
            }

            var srcItems = src.Items;
            var destItems = dest.Items;

            // A srcPosition at or past the end yields a count of zero or less and is reported as
            // an illegal quantity. A negative srcPosition passes this check and is then rejected
            // as a bad subscript.
            var copyLen = srcItems.Length - srcPosition;

            if (copyLen <= 0)
            {
                throw new BasicException (BasicError.IllegalQuantity);
            }
            if (srcPosition < 0 || srcPosition + copyLen > srcItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            if (destPosition < 0 || destPosition + copyLen > destItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            // System.Array.Copy moves the Variable entries themselves rather than only their Value
            // fields. It handles overlapping ranges correctly when both names refer to the same
            // array.
            System.Array.Copy (srcItems, srcPosition, destItems, destPosition, copyLen);

            return false;
        }

        /// <summary>
        /// Like cmdArrayCopy, but with an explicit positive count pushed last. Both ranges
        /// [srcPosition, srcPosition+count) and [destPosition, destPosition+count) must lie inside
        /// their arrays.
        /// </summary>
        bool cmdArrayCopyFor ()
        {
            int count = (int) vmStack.Pop ().Real;
            int destPosition = (int) vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;
            int srcPosition = (int) vmStack.Pop ().Real;
            string srcName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            if (!src.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            Array dest;
            arrLookup (destName, out dest, true);

            if (!dest.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            if (src.VariableType != dest.VariableType)
            {
                throw new BasicException (BasicError.TypeMismatch);
            }

            var srcItems = src.Items;
            var destItems = dest.Items;

            if (count <= 0)
            {
                throw new BasicException (BasicError.IllegalQuantity);
            }
            if (srcPosition < 0 || srcPosition + count > srcItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            if (destPosition < 0 || destPosition + count > destItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            System.Array.Copy (srcItems, srcPosition, destItems, destPosition, count);

            return false;
        }

        /// <summary>
        /// Searches a whole one-dimensional array and pushes the index of the first match, or -1.
        /// The pops run value, comparison token, field offset, array name, ignore-case flag, so the
        /// flag was pushed first. An offset of -1 compares each element's own value; any other
        /// offset compares that entry of the element's Fields.
        /// </summary>
        bool cmdArrayFind ()
        {
            Value value = vmStack.Pop ();
            Token token = (Token) ((int) vmStack.Pop ().Real);
            int offset = (int) vmStack.Pop ().Real;
            string name = vmStack.Pop ().String;
            bool ignoreCase = vmStack.Pop ().Real == 0.0 ? false : true;

            Array src;
            arrLookup (name, out src, true);

            if (!src.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            Variable[] srcItems = src.Items;

            arrayFind(srcItems, offset, token, value, 0, srcItems.Length - 1, ignoreCase);

            return false;
        }

        /// <summary>
        /// Same search limited to indices first through last inclusive; both bounds are popped
        /// ahead of the other arguments and checked in arrayFind.
        /// </summary>
        bool cmdArrayFindSlice ()
        {
            int last = (int) vmStack.Pop ().Real;
            int first = (int) vmStack.Pop ().Real;
            Value value = vmStack.Pop ();
            Token token = (Token) ((int) vmStack.Pop ().Real);
            int offset = (int) vmStack.Pop ().Real;
            string name = vmStack.Pop ().String;
            bool ignoreCase = vmStack.Pop ().Real == 0.0 ? false : true;

            Array src;
            arrLookup (name, out src, true);

            if (!src.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            Variable[] srcItems = src.Items;

            arrayFind (srcItems, offset, token, value, first, last, ignoreCase);

            return false;
        }

        /// <summary>
        /// Shared linear search behind both find commands. The comparison reads as value token
        /// element, so Less matches the first element greater than the search value. Example: items
        /// [3, 7, 9], Greater, value 8 matches index 0, because 8 &gt; 3. A real search value
        /// selects numeric comparison; any other type uses ordinal string comparison,
        /// case-insensitive when ignoreCase is set. A token outside the six handled cases never
        /// matches.
        /// </summary>
        void arrayFind (Variable[] items, int offset, Token token, Value value, int first, int last, bool ignoreCase)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            if (value.Type == ValueType.Real)
            {
                bool success = false;
                for (int i = first; i <= last; i++)
                {
                    // offset is not range-checked here, so it must be -1 or a valid index into
                    // Fields.
                    Value elem = offset == -1 ? items[i].Value : items[i].Fields[offset];

                    switch (token)
                    {
                        case Token.Equal:
                            success = value.Real == elem.Real;
                            break;

                        case Token.NotEqual:
                            success = value.Real != elem.Real;
                            break;

                        case Token.Less:
                            success = value.Real < elem.Real;
                            break;

                        case Token.LessEqual:
                            success = value.Real <= elem.Real;
                            break;

                        case Token.Greater:
                            success = value.Real > elem.Real;
                            break;

                        case Token.GreaterEqual:
                            success = value.Real >= elem.Real;
                            break;
                    }

                    if (success)
                    {
                        vmStack.Push (new Value (i));
                        return;
                    }
                }
            }
            else
            {
                // ignoreCase only matters for strings; numeric searches ignore it.
                if (!ignoreCase)
                {
                    bool success = false;
                    for (int i = first; i <= last; i++)
                    {
                        Value elem = offset == -1 ? items[i].Value : items[i].Fields[offset];

                        switch (token)
                        {
                            case Token.Equal:
                                success = value.String == elem.String;
                                break;

                            case Token.NotEqual:
                                success = value.String != elem.String;
                                break;

                            case Token.Less:
                                // Ordinal comparison orders strings by character code, not by
                                // culture rules, so "Z" sorts before "a".
                                success = String.Compare (value.String, elem.String, StringComparison.Ordinal) < 0;
                                break;

                            case Token.LessEqual:
                                success = String.Compare (value.String, elem.String, StringComparison.Ordinal) <= 0;
                                break;

                            case Token.Greater:
                                success = String.Compare (value.String, elem.String, StringComparison.Ordinal) > 0;
                                break;

                            case Token.GreaterEqual:
                                success = String.Compare (value.String, elem.String, StringComparison.Ordinal) >= 0;
                                break;
                        }

                        if (success)
                        {
                            vmStack.Push (new Value (i));
                            return;
                        }
                    }
                }
                else
                {
                    bool success = false;
                    for (int i = first; i <= last; i++)
                    {
                        Value elem = offset == -1 ? items[i].Value : items[i].Fields[offset];

                        switch (token)
                        {
                            case Token.Equal:
                                success = String.Compare (value.String, elem.String, StringComparison.OrdinalIgnoreCase) == 0;
                                break;

                            case Token.NotEqual:
                                success = String.Compare (value.String, elem.String, StringComparison.OrdinalIgnoreCase) != 0;
                                break;

                            case Token.Less:
                                success = String.Compare (value.String, elem.String, StringComparison.OrdinalIgnoreCase) < 0;
                                break;

                            case Token.LessEqual:
                                success = String.Compare (value.String, elem.String, StringComparison.OrdinalIgnoreCase) <= 0;
                                break;

                            case Token.Greater:
                                success = String.Compare (value.String, elem.String, StringComparison.OrdinalIgnoreCase) > 0;
                                break;

                            case Token.GreaterEqual:
                                success = String.Compare (value.String, elem.String, StringComparison.OrdinalIgnoreCase) >= 0;
                                break;
                        }

                        if (success)
                        {
                            vmStack.Push (new Value (i));
                            return;
                        }
                    }
                }
            }

            // Reached only when no element in the range matched.
            vmStack.Push (new Value (-1.0));
        }

        /// <summary>
        /// Removes n elements starting at start from a one-dimensional array and shifts the rest
        /// down, keeping the length unchanged. The n freed slots at the end are refilled. With
        /// length 6, start 1 and n 2, [a,b,c,d,e,f] becomes [a,d,e,f,F,F]. start + n must be
        /// strictly less than the length, so a deletion reaching the last element is refused.
        /// </summary>
        bool cmdArrayDelete ()
        {
            int n = (int) vmStack.Pop ().Real;
            Value filler = vmStack.Pop ();
            int start = (int) vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;

            Array dest;
            arrLookup (destName, out dest, true);

            if (!dest.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            var destItems = dest.Items;

            if (n <= 0)
            {
                throw new BasicException (BasicError.IllegalQuantity);
            }
            if (start < 0 || start + n >= destItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            // For plain types only the Value fields move and the freed tail gets the filler,
            // converted to the array's type.
            if (dest.VariableType != VariableType.UserDefined)
            {
                filler = castValue (dest.VariableType, filler);

                // Copying upward from start reads each source index i+n before anything overwrites
                // it, because the sources always lie above the slot being written.
                for (int i = start; i < destItems.Length - n; i++)
                {
                    destItems[i].Value = destItems[i + n].Value;
                }

                for (int i = destItems.Length - n; i < destItems.Length; i++)
                {
                    destItems[i].Value = filler;
                }
            }
            else
            {
                // For user-defined records the whole Variable entries are moved, and the filler
                // argument is not used.
                for (int i = start; i < destItems.Length - n; i++)
                {
                    destItems[i] = destItems[i + n];
                }

                string destType = dest.UserDefinedType;
                // vmInitFields supplies the initial field values for the record type. Each new
                // slot gets its own Clone of this array, so the new records don't share one Fields
                // array, although the Clone copies only one level.
                var types = vmInitFields (destType).ToArray ();

                for (int i = destItems.Length - n; i < destItems.Length; i++)
                {
                    destItems[i] = new Variable {
                        IsDimensioned = true,
                        IsTracked = false,
                        IsUpdated = false,
                        VariableType = VariableType.UserDefined,
                        UserDefinedType = destType,
                        Value = new Value (),
                        Fields = (Value[]) types.Clone ()
                    };
                }
            }

            return false;
        }

        /// <summary>
        /// Opens a gap of n slots at start in a one-dimensional array, shifting later elements up.
        /// The last n elements fall off the end because the length stays fixed. With length 6,
        /// start 1 and n 2, [a,b,c,d,e,f] becomes [a,F,F,b,c,d]. The same bounds as for deletion
        /// apply: n &gt; 0, start &gt;= 0, start + n &lt; length.
        /// </summary>
        bool cmdArrayInsert ()
        {
            int n = (int) vmStack.Pop ().Real;
            Value filler = vmStack.Pop ();
            int start = (int) vmStack.Pop ().Real;
            string destName = vmStack.Pop ().String;

            Array dest;
            arrLookup (destName, out dest, true);

            if (!dest.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            var destItems = dest.Items;

            if (n <= 0)
            {
                throw new BasicException (BasicError.IllegalQuantity);
            }
            if (start < 0 || start + n >= destItems.Length)
            {
                throw new BasicException (BasicError.BadSubscript);
            }

            if (dest.VariableType != VariableType.UserDefined)
            {
                filler = castValue (dest.VariableType, filler);

                // Copying downward from the last index reads each source i-n before it is
                // overwritten; copying upward would repeat the same values along the array.
                for (int i = destItems.Length - 1; i >= start + n; i--)
                {
                    destItems[i].Value = destItems[i - n].Value;
                }

                for (int i = start; i < start + n; i++)
                {
                    destItems[i].Value = filler;
                }
            }
            else
            {
                // User-defined records move as whole Variable entries; the gap is then filled with
                // fresh records built from the type's initial fields, and the filler argument is
                // not used.
                for (int i = destItems.Length - 1; i >= start + n; i--)
                {
                    destItems[i] = destItems[i - n];
                }

                string destType = dest.UserDefinedType;
                var types = vmInitFields (destType).ToArray ();

                for (int i = start; i < start + n; i++)
                {
                    destItems[i] = new Variable {
                        IsDimensioned = true,
                        IsTracked = false,
                        IsUpdated = false,
                        VariableType = VariableType.UserDefined,
                        UserDefinedType = destType,
                        Value = new Value (),
                        Fields = (Value[]) types.Clone ()
                    };
                }
            }

            return false;
        }

        /// <summary>
        /// Reverses a one-dimensional array in place across its full index range 0 to Length-1.
        /// </summary>
        bool cmdArrayReverse ()
        {
            string srcName = vmStack.Pop ().String;

            Array src;
            arrLookup (srcName, out src, true);

            if (!src.IsVector)
            {
                throw new BasicException (BasicError.ArrayNotVector);
            }

            var srcItems = src.Items;
            reverseArray(srcItems, 0, srcItems.Length - 1);

            return false;
        }
    }
}

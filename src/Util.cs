using System.Collections;
namespace BrivoZo
{
    public static class Util
    {
        /// <summary>
        /// Every field shares the same bytes, so writing one member and reading another
        /// reinterprets the bits without converting the value.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        public struct BitUnion
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public byte Byte1;
            [System.Runtime.InteropServices.FieldOffset(1)] public byte Byte2;
            [System.Runtime.InteropServices.FieldOffset(2)] public byte Byte3;
            [System.Runtime.InteropServices.FieldOffset(3)] public byte Byte4;

            [System.Runtime.InteropServices.FieldOffset(0)] public Int32 Int;
            [System.Runtime.InteropServices.FieldOffset(0)] public float Float;

            /// <summary>
            /// LoInt sits at offset 0, so on a little-endian platform it holds the low 32 bits of
            /// Long.
            /// </summary>
            [System.Runtime.InteropServices.FieldOffset(0)] public Int32 LoInt;
            [System.Runtime.InteropServices.FieldOffset(4)] public Int32 HiInt;

            [System.Runtime.InteropServices.FieldOffset(0)] public Int64 Long;
            [System.Runtime.InteropServices.FieldOffset(0)] public Double Double;
        }

        /// <summary>
        /// One shared static union, so the conversions below are not safe to call from several
        /// threads at once.
        /// </summary>
        private static BitUnion bitUnion;

        /// <summary>
        /// Convert a string to an integer, returns 0 if string is null, or not a valid
        /// integer number
        /// </summary>
        /// <param name="s">String containing an integer</param>
        public static int Int(string s)
        {
            // Null, whitespace, overflow and bad text all give 0, so "0" cannot be told apart from
            // a failure.
            if (int.TryParse(s, out int result))
                return result;
            return 0;
        }

        /// <summary>
        /// Convert a string to an unsigned integer, returns 0 if string is null, or not a valid
        /// unsigned integer number
        /// </summary>
        /// <param name="s">String containing an unsigned integer</param>
        public static uint UInt(string s)
        {
            // Negative text fails to parse, so "-1" gives 0.
            if (uint.TryParse(s, out uint result))
                return result;
            return 0;
        }

        /// <summary>
        /// Convert a string to a float returns 0 if string is null, or not a valid
        /// float number
        /// </summary>
        /// <param name="s">String containing a float</param>
        public static float Float(string s)
        {
            // Parsing uses the current culture, so "1.5" may fail to parse and give 0 in cultures
            // that use a comma for decimals.
            if (float.TryParse(s, out float result))
                return result;
            return 0;
        }

        /// <summary>
        /// Convert a string to a double returns 0 if string is null, or not a valid
        /// double number
        /// </summary>
        /// <param name="s">String containing a float</param>
        public static double Double(string s)
        {
            if (double.TryParse(s, out double result))
                return result;
            return 0;
        }

        /// <summary>
        /// Calculate the has for a string key
        /// </summary>
        /// <param name="key">In: string to hash</param>
        /// <returns>Returns a 32-bit integer hash value</returns>
        public static uint Hash(string key)
        {
            // Shift-and-fold hash: when the top nibble fills, it is XORed into bits 4..7 and then
            // cleared, so hashes stay below 0x10000000.
            uint hash = 0;
            // An empty key gives 0; a null key throws.
            for (int i = 0; i < key.Length; i++)
            {
                hash = hash << 4;
                hash = hash + key[i];

                // Example: after the shift, 0x10000041 has top nibble 0x10000000, which folds to
                // 0x00000051.
                uint test = hash & 0xF0000000u;
                if (test != 0)
                {
                    uint temp = test;
                    temp >>= 24;
                    hash = hash ^ (uint)temp;
                    hash = hash ^ (uint)test;
                }
            }
            return hash;
        }


        /// <summary>
        /// Clean up editor text - circe characters before session saving
        /// </summary>
        public static string CleanText(string text)
        {
            // CRLF is converted first so it turns into a single \n, not two.
            text = text.Replace("\r\n", "\n");
            text = text.Replace('\r', '\n');
            // Tabs always become four spaces and not the next tab stop.
            text = text.Replace("\t", "    ");        // tab to 4 spaces
            return text;
        }

        /// <summary>
        /// Uses 1024-based units with one decimal place, e.g. 1536 gives "1.5KB" and 1023 gives
        /// "1023 bytes".
        /// </summary>
        public static string FormatMemory(long bytes)
        {
            double kbytes = bytes;
            string suffix = "";

            if (kbytes >= 1024d * 1024d * 1024d)
            {
                kbytes /= 1024d * 1024d * 1024d;
                suffix = "GB";
            }
            else
            if (kbytes >= 1024d * 1024d)
            {
                kbytes /= 1024d * 1024d;
                suffix = "MB";
            }
            else
            if (kbytes >= 1024d)
            {
                kbytes /= 1024d;
                suffix = "KB";
            }
            else
                return $"{kbytes} bytes";

            return $"{kbytes:F1}" + suffix;
        }

        /// <summary>
        /// Return if a number is even or odd
        /// </summary>
        /// <param name="value">Number to check</param>
        /// <returns>True if odd</returns>
        public static bool IsOdd(int value)
        {
            // C# remainder keeps the sign, so -3 % 2 is -1; the test checks != 0 so negative odd
            // values also count.
            return value % 2 != 0;
        }

        /// <summary>
        /// Read a bit
        /// </summary>
        /// <param name="bits">bitfield to read</param>
        /// <param name="index">bit to read</param>
        public static bool BitGet(uint bits, int index)
        {
            // Indexes outside 0..31 read as false instead of wrapping the shift.
            if (index >= 0 && index <= 31)
            {
                if ((bits & (1 << index)) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Set a bit
        /// </summary>
        /// <param name="bits">bitfield to change</param>
        /// <param name="index">bit to set</param>
        public static uint BitSet(uint bits, int index)
        {
            // Indexes outside 0..31 leave the bits unchanged.
            if (index >= 0 && index <= 31)
            {
                bits |= (uint)(1 << index);
            }
            return bits;
        }

        /// <summary>
        /// Reset a bit
        /// </summary>
        /// <param name="bits">bitfield to change</param>
        /// <param name="index">bit to reset</param>
        public static uint BitReset(uint bits, int index)
        {
            if (index >= 0 && index <= 31)
            {
                // For index 31, 1 << 31 is negative, and the cast keeps the same bit pattern.
                bits &= (uint)~(1 << index);
            }
            return bits;
        }

        /// <summary>
        /// Toggle a bit
        /// </summary>
        /// <param name="bits">bitfield to change</param>
        /// <param name="index">bit to toggle</param>
        public static uint BitToggle(uint bits, int index)
        {
            if (index >= 0 && index <= 31)
            {
                bits ^= (uint)(1 << index);
            }
            return bits;
        }

        /// <summary>
        /// Set or reset a bit
        /// </summary>
        /// <param name="bits">bitfield to change</param>
        /// <param name="index">bit to change</param>
        /// <param name="value">true/false value to set bit to</param>
        public static uint BitCalc(uint bits, int index, bool value)
        {
            // Chooses between the BitSet and BitReset steps from value; out-of-range indexes
            // change nothing.
            if (index >= 0 && index <= 31)
            {
                if (value)
                {
                    bits |= (uint)(1 << index);
                }
                else
                {
                    bits &= (uint)~(1 << index);
                }
            }
            return bits;
        }

        /// <summary>
        /// Rotate bits in a value towards the left
        /// </summary>
        /// <param name="value">value to operate on</param>
        /// <param name="count">number of bits to rotate</param>
        /// <returns>Rotated value</returns>
        public static uint RotateLeft(this uint value, int count = 1)
        {
            // Shift counts are masked to 5 bits, so count 0 or 32 gives value | value, which is
            // the value itself.
            return (value << count) | (value >> (32 - count));
        }

        /// <summary>
        /// Rotate bits in a value towards the right
        /// </summary>
        /// <param name="value">value to operate on</param>
        /// <param name="count">number of bits to rotate</param>
        /// <returns>Rotated value</returns>
        public static uint RotateRight(this uint value, int count = 1)
        {
            // Rotates right the same way; for example, 1 rotated right by 1 gives 0x80000000.
            return (value >> count) | (value << (32 - count));
        }

        /// <summary>
        /// Convert a 32-bit integer to a float, without changing the bit pattern
        /// </summary>
        /// <param name="i">32-bit signed integer</param>
        public static float Int2Float(int i)
        {
            // Keeps the bit pattern: 0x3F800000 reads back as 1.0f.
            bitUnion.Int = i;
            return bitUnion.Float;
        }

        /// <summary>
        /// Convert two 32-bit integers to a 64-bit signed integer,
        /// without changing the bit pattern of input data or output value
        /// </summary>
        /// <param name="lo">Bottom half of 64-bit</param>
        /// <param name="hi">Top half of 64-bit</param>
        /// <returns>64-bit signed integer</returns>
        public static long Int2Long(int lo, int hi)
        {
            // On a little-endian platform, lo=1 and hi=0 give 1, while lo=0 and hi=1 give
            // 4294967296.
            bitUnion.LoInt = lo;
            bitUnion.HiInt = hi;
            return bitUnion.Long;
        }

        /// <summary>
        /// Convert two 32-bit integers to a double,
        /// without changing the bit pattern of input data or output value
        /// </summary>
        /// <param name="lo">Bottom half of 64-bit</param>
        /// <param name="hi">Top half of 64-bit</param>
        public static double Int2Double(int lo, int hi)
        {
            bitUnion.LoInt = lo;
            bitUnion.HiInt = hi;
            return bitUnion.Double;
        }

        /// <summary>
        /// Convert a 32-bit float to an int32, without changing the bit pattern
        /// </summary>
        /// <param name="f">32-bit IEEE754 float</param>
        public static int Float2Int(float f)
        {
            bitUnion.Float = f;
            return bitUnion.Int;
        }

        /// <summary>
        /// Convert a 64-bit signed integer to two 32-bit signed integers,
        /// without changing the bit pattern of input data or output values
        /// </summary>
        /// <param name="l">64-bit signed integer</param>
        /// <returns>Tuple of lo, hi 32-bit signed integers</returns>
        public static Tuple<int, int> Long2Int(long l)
        {
            bitUnion.Long = l;
            // Reverses Int2Long, giving back the lo and hi halves written there.
            return (Tuple.Create(bitUnion.LoInt, bitUnion.HiInt));
        }

        /// <summary>
        /// Convert a 64-bit double to two 32-bit signed integers,
        /// without changing the bit pattern of input data or output values
        /// </summary>
        /// <param name="d">64-bit double</param>
        /// <returns>Tuple of lo, hi 32-bit signed integers</returns>
		public static Tuple<int, int> Double2Int(double d)
        {
            bitUnion.Double = d;
            return (Tuple.Create(bitUnion.LoInt, bitUnion.HiInt));
        }

        /// <summary>
        /// Clamp a value to be within a min and max range
        /// </summary>
        /// <typeparam name="T">Any IComparable type</typeparam>
        /// <param name="val">value to clamp</param>
        /// <param name="min">minimum value allowed</param>
        /// <param name="max">maximum value allowed</param>
        /// <returns>clamped value</returns>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // swap min and max if required
            if (max.CompareTo(min) < 0)
            {
                (max, min) = (min, max);
            }

            // Once min and max are swapped, Clamp(5, 10, 1) returns 5 and Clamp(15, 10, 1) returns
            // 10.
            if (val.CompareTo(min) < 0)
                return min;
            if (val.CompareTo(max) > 0)
                return max;
            return val;
        }

        /// <summary>
        /// Return the minimum of a list of any comparable type
        /// </summary>
        /// <typeparam name="T">Any comparbale type</typeparam>
        /// <param name="values">List of values</param>
        /// <returns>Smallest value in the list</returns>
        public static T Min<T>(params T[] values)
        {
            // LINQ Min throws on an empty array when T is a value type.
            return values.Min();
        }

        /// <summary>
        /// Return the maximum of a list of any comparable types
        /// </summary>
        /// <typeparam name="T">Any comparable type</typeparam>
        /// <param name="values">List of values</param>
        /// <returns>Largest value in the list</returns>
        public static T Max<T>(params T[] values)
        {
            return values.Max();
        }

        /// <summary>
        /// Swap two values
        /// </summary>
        /// <typeparam name="T">Any comparable type</typeparam>
        /// <param name="a">1st value to swap</param>
        /// <param name="b">2nd value to swap</param>
        public static void Swap<T>(ref T a, ref T b)
        {
            T c = a;
            T d = b;
            b = c;
            a = d;
        }

        /// <summary>
        /// Sort two variables
        /// </summary>
        /// <typeparam name="T">Any type that supports IComparable. Use Swap(a, b) to swap any comparable types</typeparam>
        /// <param name="a">1st variable to compare/sort</param>
        /// <param name="b">2nd variable to compare/sort</param>
        public static void Sort<T>(ref T a, ref T b) where T : IComparable
        {
            // The values are swapped only when b is strictly smaller, so equal values stay where
            // they are.
            if (b.CompareTo(a) < 0)
            {
                T c = a;
                T d = b;
                b = c;
                a = d;
            }
        }

        /// <summary>
        /// Sort three variables
        /// </summary>
        /// <typeparam name="T">Any type that supports IComparable. Use Swap(a, b) to swap any comparable types</typeparam>
        /// <param name="a">1st variable to compare/sort</param>
        /// <param name="b">2nd variable to compare/sort</param>
        /// <param name="c">3rd variable to compare/sort</param>
        public static void Sort<T>(ref T a, ref T b, ref T c) where T : IComparable
        {
            // Three compare-and-swap steps act as a small sorting network, leaving a <= b <= c.
            if (b.CompareTo(a) < 0)
                (a, b) = (b, a);
            if (c.CompareTo(b) < 0)
                (b, c) = (c, b);
            if (b.CompareTo(a) < 0)
                (a, b) = (b, a);
        }

        /// <summary>
        /// Overridden for spliting text that's quoted - delimiters inside quotes do not split.
        /// </summary>
        /// <param name="line">Line of text to split</param>
        /// <param name="delimiter">Character to split the tokens on</param>
        /// <param name="endOfLine">Character that denotes the end of 'lines' with in the text</param>
        /// <param name="textQualifier">Character that starts and ends strings on the line</param>
        public static IEnumerable<string> SplitText(string line, char delimiter, char endOfLine, char textQualifier)
        {
            // A null line yields nothing, while "" yields one empty token.
            if (line ==  null)
                yield break;

            char c = '\0';
            bool inString = false;

            var token = new System.Text.StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                c = line[i];
                // The end-of-line character is kept inside the token and never splits it.
                if (c == endOfLine)
                {
                    token = token.Append(c);
                }
                else
                if (c == textQualifier)
                {
                    // Qualifiers are kept in the token, and a doubled qualifier toggles twice, so
                    // it has no lasting effect.
                    inString = !inString;
                    token = token.Append(c);
                }
                else
                if (c == delimiter && inString == false)
                {
                    yield return token.ToString();
                    token = token.Remove(0, token.Length);
                    continue;
                }
                else
                    token = token.Append(c);
            }
            // The final token is always yielded, so "a," gives "a" and then "".
            yield return token.ToString();
        }

        /// <summary>
        /// Overridden for spliting SQL-Like code that houses comments. Text within comments
        /// is skipped, apart from line endings
        /// </summary>
        /// <param name="line">Line of text to split</param>
        /// <param name="delimiter">Character to split the tokens on</param>
        /// <param name="endOfLine">Character that denotes the end of 'lines' with in the text</param>
        /// <param name="textQualifier">Character that starts and ends strings on the line</param>
        /// <param name="startLineNumber">Line number the text starts on</param>
        /// <returns>Tupple with each call to indicate which line of text a split occured on</returns>
        public static IEnumerable<Tuple<int, string>> SplitSQL(string line, char delimiter, char endOfLine, char textQualifier, int startLineNumber = 0)
        {
            if (line == null)
                yield break;

            char c = '\0';
            char d = '\0';
            int lineNumber = startLineNumber;
            bool inComment = false;
            bool inString = false;

            var token = new System.Text.StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                // Line endings are counted and kept even inside comments or strings.
                d = line[i];
                if (d == endOfLine)
                {
                    lineNumber++;
                    token = token.Append(d);
                    continue;
                }

                if (i + 1 < line.Length)
                    c = line[i + 1];
                else
                    c = '\0';

                if ((d == '/' && c == '*') || (d == '*' && c == '/'))
                {
                    inComment = !inComment;
                    // Skips the second character of the comment marker.
                    i++;
                    continue;
                }
                else
                if (inComment)
                    continue;
                else
                if (d == textQualifier)
                {
                    // The qualifier is dropped from the token, unlike in SplitText.
                    inString = !inString;
                }
                else
                if (d == delimiter && inString == false)
                {
                    // A token is tagged with the line where it ends, not where it starts.
                    yield return new Tuple<int, string>(lineNumber, token.ToString());
                    token = token.Remove(0, token.Length);
                    continue;
                }

                token = token.Append(d);
            }
            yield return new Tuple<int, string>(lineNumber, token.ToString());
        }

        /// <summary>
        /// Format a number using BASIC's PRINT USING semantics, except values below zero are written
        /// with a minus only i.e. -55
        /// </summary>
        /// <param name="formatList">Format to use</param>
        /// <param name="value">Value to format with</param>
        /// <param name="error">Set to true if error occurs</param>
        /// <returns>Formatted number or "" if an error occurs</returns>
        public static string PrintUsing(string formatList, double value, out bool error)
        {
            error = false;

            // An empty format gives the default ToString output.
            if (formatList == "")
                return value.ToString();

           bool leadingPlus =  false;
           bool leadingMinus = false;
           bool leadingDollar = false;

            // Only the first character can be a sign or $; a later one is a syntax error.
            switch (formatList[0])
            {
                case '+':
                    leadingPlus = true;
                    break;
                case '-':
                    leadingMinus = true;
                    break;
                case '$':
                    leadingDollar = true;
                    break;
            }

           // The sign is taken before Math.Abs; with '$' or no prefix the value keeps its own
           // minus sign.
           bool negated = value < 0;
           if (leadingPlus || leadingMinus ) value = Math.Abs(value);

            // build a string of '*' the same count as the length of the format list
            string error_result = (leadingDollar) == false ? new string('*', formatList.Length) : "$" + new string('*', formatList.Length - 1);

            // Comma positions come from the format string and are popped right to left, so earlier
            // insertions do not move later positions.
            var commas = new Stack<int>();
            bool decimalPointFound = false;
            // radix_width counts the prefix, '#' and ',' to the left of '.'; for "$#,###.##" it is
            // 6 and fraction_width is 2.
            int radix_width = 0;
            int fraction_width = 0;

            // check format string for bad syntax
            for (int i = 0; i < formatList.Length; i++)
            {
                switch (formatList[i])
                {
                    case '$':
                    case '+':
                    case '-':
                        if (i == 0)
                            radix_width++;
                        else
                        {
                            error = true;
                            return "";
                        }
                        break;
                    case '#':
                        if (!decimalPointFound)
                        {
                            radix_width++;
                        }
                        else
                            fraction_width++;
                        break;
                    case ',':
                        if (!decimalPointFound)
                        {
                            radix_width++;
                            commas.Push(i);
                        }
                        else
                        {
                            error = true;
                            return "";
                        }
                        break;
                    case '.':
                        if (!decimalPointFound)
                            decimalPointFound = true;
                        else
                        {
                            error = true;
                            return "";
                        }
                        break;
                    // Any character outside $+-#,. makes the whole format invalid.
                    default:
                        error = true;
                        return "";
                }
            }

            // convert value to double/fixed string ()(widths of all '#', '+', '-', '$')
            string formatted_value = $"{value.ToString("F" + fraction_width.ToString())}";

            // split to int/fract parts
            string formatted_left = "";
            string formatted_right = "";

            // F formatting uses the current culture, so the split below assumes '.' is the decimal
            // separator.
            int i_point_index = formatted_value.IndexOf('.');
            if (i_point_index == -1)
            {
                formatted_left = formatted_value;
            }
            else
            {
                formatted_left = formatted_value.Substring(0, i_point_index);
                formatted_right = formatted_value.Substring(i_point_index + 1);
            }

            // pad integer part to length of all '#', '+', '-', '$'
            formatted_left = formatted_left.PadLeft(radix_width);

            // insert commas in integer part
            while (commas.Count != 0)
            {
                int comma_index = commas.Pop();
                // A comma is added only when a digit sits at the comma position, so short numbers
                // get no leading comma.
                if (formatted_left[comma_index] != ' ')
                    formatted_left = formatted_left.Insert(comma_index + 1, ",");
            }

            // test whether value is too large to fit format size and trim the padded left bit
            // commas need to be counted, so we can't just get the length compared
            formatted_left = formatted_left.TrimStart(); // take away padded space
            // A result wider than the field returns asterisks, e.g. "***.**" for "###.##", and
            // error stays false.
            if (formatted_left.Length > radix_width)  // if the formatted_left is too long to fit the widh
                return error_result;         // return formatting failed - overflow
            formatted_left = formatted_left.PadLeft(radix_width);    // right justify the right side
            
            if ( leadingPlus ) 
            {
                if ( formatted_left.Length > 0)
                {
                    // The prefix takes over the leftmost padded space; with no spare space the
                    // number counts as overflow.
                    if ( formatted_left[0] == ' ')
                    {
                        if ( negated ) 
                            formatted_left = "-" + formatted_left.Substring(1);
                        else
                            formatted_left = "+" + formatted_left.Substring(1);
                    } else {
                        return error_result; // malformed format string
                    }
                }
            } else
            if ( leadingMinus ) 
            {
                if ( formatted_left.Length > 0)
                {
                    if ( formatted_left[0] == ' ')
                    {
                        if ( negated ) 
                            formatted_left = "-" + formatted_left.Substring(1);
                    } else {
                        return error_result; // malformed format string
                    }
                }
            } else
            if ( leadingDollar ) 
            if ( formatted_left.Length > 0)
            {
                if ( formatted_left[0] == ' ')
                {
                    formatted_left = "$" + formatted_left.Substring(1);
                } else {
                    return error_result; // malformed format string
                }
            }

            // if there is a format part, then build the left and right halves with a decimal point
            formatted_value = formatted_left;
            // With zero fraction width there is no decimal point, e.g. "###" with 12.7 gives "
            // 13".
            if (formatted_right.Length > 0)
                formatted_value += "." + formatted_right;
            return formatted_value;
        }

        /// <summary>
        /// Format a string using BASIC's PRINT USING semantics
        /// </summary>
        /// <param name="formatList">Format to use</param>
        /// <param name="value">Value to format with</param>
        /// <param name="error">Set to true if error occurs</param>
        /// <returns>Formatted string or "" if an error occurs</returns>
        public static string PrintUsing(string formatList, string value, out bool error)
        {
            error = false;

            if (formatList == "")
                return value;

            // determine alignment
            int align = -1; // left
            // The first character chooses the alignment and also counts toward the width; without
            // one, alignment is left.
            switch (formatList[0])
            {
                case '<':
                    align = -1;
                    break;
                case '=':
                    align = 0;
                    break;
                case '>':
                    align = 1;
                    break;
            }

            // check for valid format
            int width = 0;
            for (int i = 0; i < formatList.Length; i++)
            {
                // Only '#' is allowed after the first character, so "<###" is 4 wide.
                switch (formatList[i])
                {
                    case '<':
                    case '=':
                    case '>':
                        if (i == 0)
                            width++;
                        else
                        {
                            error = true;
                            return "";
                        }
                        break;
                    case '#':
                        width++;
                        break;

                    default:
                        error = true;
                        return "";
                }
            }

            // align string on required size
            string result = "";

            int len = value.Length;
            if (len < width) // string is smaller than format size
            {
                switch (align)
                {
                    case -1:    // left
                        result = value.PadRight(width);
                        break;

                    case 0: // center
                        // Any odd space goes on the right: "ab" in a 5-wide format becomes " ab
                        // ".
                        int padding = (width - len) / 2;
                        result = new string(' ', padding) + value + new string(' ', width - len - padding);
                        break;

                    case 1: // align
                        result = value.PadLeft(width);
                        break;
                }
            }
            else // string is larger than the format size, truncate at size
                result = value.Substring(0, width);

            return result;
        }

        /// <summary>
        /// Provides a word wrap method for use with strings more that X chars
        /// </summary>
        /// <param name="input">string to word wrap</param>
        /// <param name="maxLineLength">maximum length of a line - measured in chars</param>
        /// <returns>wrapped text</returns>
        public static string WordWrap(string input, int maxLineLength)
        {
            if (input == "")
                return "";

            System.Text.StringBuilder output = new System.Text.StringBuilder();
            var line = new System.Text.StringBuilder();

            input = CleanText(input);
            // Splitting on both characters leaves empty items for runs of spaces and for blank
            // lines.
            string[] words = input.Split(new Char[] { ' ', '\n' });

            foreach (string item in words)
            {
                // An empty item ends the line and adds a blank line, so two spaces in a row also
                // force a break.
                if (item.Length == 0)
                {
                    output.AppendLine(line.ToString().TrimEnd());
                    output.AppendLine();
                    line.Clear();
                }
                else if ((line.Length + item.Length) >= maxLineLength)
                {
                    output.AppendLine(line.ToString().TrimEnd());
                    line.Clear();
                    line.Append(item + " ");
                }
                else
                {
                    line.Append(item + " ");
                }
            }
            if (line.Length > 0)
                output.Append(line.ToString().TrimEnd());

            // AppendLine uses Environment.NewLine; removing \n leaves only \r as the line breaks
            // on Windows.
            return output.ToString().Replace("\n", "");
        }
    }
}

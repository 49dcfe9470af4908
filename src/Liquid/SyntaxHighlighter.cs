using System;
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Colours source text the way the interpreter's Scanner reads it: a leading run of digits is
    /// the line number, then keywords, numbers ($hex, %binary), "strings" and comments (' or REM to
    /// the end of the line). Until a language is chosen every character gets the text colour.
    /// </summary>
    public class SyntaxHighlighter : Object
    {
        public const uint TEXT_COLOR        = BasicInterpreter.TEXT_COLOR;
        public const uint LINE_NUMBER_COLOR = 0xFF288CDC;   // As the interpreter prints line numbers
        public const uint KEYWORD_COLOR     = 0xFF00FFFF;   // As HELP prints commands
        public const uint NUMBER_COLOR      = 0xFFFF8000;
        public const uint STRING_COLOR      = 0xFF00FF00;
        public const uint COMMENT_COLOR     = 0xFFA0A0A0;

        /// <summary>
        /// Lowercased keywords of the chosen language; null until UseBASIC.
        /// </summary>
        protected HashSet<string> keywords;

        public SyntaxHighlighter(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "SyntaxHighlighter";
        }

        public new void Constructor()
        {
            keywords = null;
        }

        /// <summary>
        /// The keywords are the Token members from _FirstKeyword to _LastKeyword, spelled as their
        /// names (as format spells them), plus the word operators the Scanner knows.
        /// </summary>
        public void UseBASIC()
        {
            keywords = new HashSet<string>();

            foreach (string name in Enum.GetNames(typeof(Token)))
            {
                // The range bounds alias real members, so they are skipped by name.
                if (name.StartsWith("_"))
                {
                    continue;
                }

                Token token = (Token)Enum.Parse(typeof(Token), name);
                if (token >= Token._FirstKeyword && token <= Token._LastKeyword)
                {
                    keywords.Add(name.ToLower());
                }
            }

            foreach (string word in new[] { "not", "xor", "or", "and", "shl", "shr", "div", "mod" })
            {
                keywords.Add(word);
            }
        }

        /// <summary>
        /// Gives one upper-case flag and one ink per character of text[startIndex..endIndex]
        /// (inclusive), indexed from startIndex. Only keywords are flagged upper case.
        /// </summary>
        public void Highlight(string text, int startIndex, int endIndex, out bool[] uppers, out uint[] inks)
        {
            int n = Math.Max(endIndex - startIndex + 1, 0);
            string s = text.Substring(startIndex, n);

            uppers = new bool[n];
            inks = new uint[n];
            paint(inks, 0, n, TEXT_COLOR);

            if (keywords == null)
            {
                return;
            }

            bool isLine = true;
            int i = 0;

            while (i < n)
            {
                char c = s[i];
                int j = i + 1;

                if (c == '\n')
                {
                    isLine = true;
                    i = j;
                    continue;
                }

                if (c == ' ' || c == '\t' || c == '\r')
                {
                    i = j;
                    continue;
                }

                if (isLine && isNumeric(c))
                {
                    while (j < n && isNumeric(s[j])) j++;
                    paint(inks, i, j, LINE_NUMBER_COLOR);
                }
                else if (isNumeric(c) || (c == '.' && j < n && isNumeric(s[j])))
                {
                    while (j < n && isNumeric(s[j])) j++;
                    if (j < n && s[j] == '.')
                    {
                        j++;
                        while (j < n && isNumeric(s[j])) j++;
                    }
                    paint(inks, i, j, NUMBER_COLOR);
                }
                else if (c == '$')
                {
                    while (j < n && Uri.IsHexDigit(s[j])) j++;
                    paint(inks, i, j, NUMBER_COLOR);
                }
                else if (c == '%')
                {
                    while (j < n && (s[j] == '0' || s[j] == '1')) j++;
                    paint(inks, i, j, NUMBER_COLOR);
                }
                else if (c == '"')
                {
                    // A literal ends at the next quote; an unclosed one runs to the end of the line.
                    while (j < n && s[j] != '"' && s[j] != '\n') j++;
                    if (j < n && s[j] == '"') j++;
                    paint(inks, i, j, STRING_COLOR);
                }
                else if (c == '\'')
                {
                    j = endOfLine(s, j);
                    paint(inks, i, j, COMMENT_COLOR);
                }
                else if (isAlpha(c) || c == '_')
                {
                    while (j < n && (isAlpha(s[j]) || isNumeric(s[j]) || s[j] == '_' || s[j] == '.')) j++;

                    // A type suffix makes the word an identifier, e.g. "print$".
                    if (j < n && "?%&!#$".IndexOf(s[j]) != -1) j++;

                    string lexeme = s.Substring(i, j - i).ToLower();

                    if (lexeme == "rem")
                    {
                        markUpper(uppers, i, j);
                        j = endOfLine(s, j);
                        paint(inks, i, j, COMMENT_COLOR);
                    }
                    else if (keywords.Contains(lexeme))
                    {
                        markUpper(uppers, i, j);
                        paint(inks, i, j, KEYWORD_COLOR);
                    }
                }
                else if (c == '?')
                {
                    // The PRINT shorthand.
                    paint(inks, i, j, KEYWORD_COLOR);
                }

                isLine = false;
                i = j;
            }
        }

        /// <summary>
        /// Sets the ink of cells[startIndex..endIndex] (inclusive); the characters are kept.
        /// </summary>
        public void Highlight(List<Text.Cell> cells, int startIndex, int endIndex)
        {
            int n = Math.Min(endIndex, cells.Count - 1) - startIndex + 1;
            if (n <= 0)
            {
                return;
            }

            char[] chars = new char[n];
            for (int i = 0; i < n; i++)
            {
                chars[i] = cells[startIndex + i].Char;
            }

            Highlight(new string(chars), 0, n - 1, out bool[] uppers, out uint[] inks);

            for (int i = 0; i < n; i++)
            {
                Text.Cell cell = cells[startIndex + i];
                cell.Ink = inks[i];
                cell.IsCapitalized = uppers[i];
                cells[startIndex + i] = cell;
            }
        }

        static bool isNumeric(char c) { return c >= '0' && c <= '9'; }
        static bool isAlpha(char c)   { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'); }

        static int endOfLine(string s, int i)
        {
            while (i < s.Length && s[i] != '\n') i++;
            return i;
        }

        static void paint(uint[] inks, int from, int to, uint ink)
        {
            for (int i = from; i < to; i++) inks[i] = ink;
        }

        static void markUpper(bool[] uppers, int from, int to)
        {
            for (int i = from; i < to; i++) uppers[i] = true;
        }

        protected override void shutdown()
        {
            keywords = null;
            base.shutdown();
        }
    }
}

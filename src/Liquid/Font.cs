/*
 * Loads a font file at one size through ResourceManager and precomputes each character's advance
 * width and the vertical metrics used for text layout. Only character codes 32 to 255 are loaded.
 * Any other character is unavailable: it adds no width and is dropped from trimmed text. If the
 * file is not found, the constructor raises FileNotFound and leaves isLoaded false; after that,
 * the measuring methods raise Denied and return 0 or an empty string. TrimEnd and TrimStart use
 * the widths and a cached ellipsis width to fit text into a pixel budget.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;
using System;

namespace BrivoZo.Liquid
{
	public class Font : Object
    {
        protected GLFont? glFont;
		protected bool isLoaded;
        protected string path;
        protected string fontName;
        protected int fontSize;
        protected int count;
        /// <summary>
        /// Keyed by character code; only the keys 32 to 255 exist, and all of them are true.
        /// </summary>
        protected Dictionary<int, bool> isAvailable;
		protected bool isFixedWidth;
        /// <summary>
        /// The Advance of each loaded character, used as its layout width.
        /// </summary>
        protected Dictionary<int, int> width;
        /// <summary>
        /// Width of "...", computed once for TrimEnd and TrimStart.
        /// </summary>
        protected int ellipsisWidth;
        protected int ascender;
        protected int descender;
        protected int height;

        public GLFont? GLFont => glFont;
		public bool IsLoaded => isLoaded;
        public string FontName => fontName;
        public int FontSize => fontSize;
        public int Count => count;
        public bool IsFixedWidth => isFixedWidth;
        public Dictionary<int, int> Width => width;
        public int Ascender => ascender;
        public int Descender => descender;
        public int Height => height;
        public Dictionary<int, GLCharacter> Characters => glFont.Characters;

        public Font(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => $"Font (Path: \"{path}\", Name: \"{fontName}\"";

        public void Constructor(string path, int fontSize)
        {
            // Order matters below: isLoaded and width must be filled before GetWidth("...") runs,
            // because GetWidth raises Denied while not loaded and reads width for each character.
            Constructor();
            string fullPath = process.FileManager.FindMedia(path);
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }
            int firstChar = 32;
            int lastChar = 255;
            glFont = ResourceManager.LoadFont(fullPath, fontSize, firstChar, lastChar);
            isLoaded = true;
            this.path = fullPath;
            fontName = glFont.FontName;
            this.fontSize = glFont.FontSize;
            count = lastChar - firstChar;
            isAvailable = new Dictionary<int, bool>();
            isFixedWidth = false;
            width = new Dictionary<int, int>();
            ellipsisWidth = 0;
            ascender = 0;
            descender = 0;
            height = 0;
            for (int i = firstChar; i <= lastChar; i++)
            {
                isAvailable[i] = true;
            }
            int minWidth = int.MaxValue;
            int maxWidth = int.MinValue;
            for (int ch = firstChar; ch <= lastChar; ch++)
            {
                // Advance includes the spacing after the glyph, so these widths add up directly to
                // line lengths.
                int curWidth = glFont.Characters[ch].Advance;
                width[ch] = curWidth;
                if (curWidth < minWidth)
                {
                    minWidth = curWidth;
                }
                if (curWidth > maxWidth)
                {
                    maxWidth = curWidth;
                }
            }
            // Counts as fixed width only when every loaded character from 32 to 255, space
            // included, has the same advance.
            isFixedWidth = minWidth == maxWidth;
            ellipsisWidth = GetWidth("...");
            for (int ch = firstChar; ch <= lastChar; ch++)
            {
                // ascender is the tallest glyph bitmap; descender is the largest bitmap height
                // minus Bearing.Y, the part of a bitmap that hangs below its bearing.
                int curAscender = glFont.Characters[ch].Texture.Height;
                if (curAscender > ascender)
                {
                    ascender = curAscender;
                }
                int curDescender = glFont.Characters[ch].Texture.Height - glFont.Characters[ch].Bearing.Y;
                if (curDescender > descender)
                {
                    descender = curDescender;
                }
            }
            // The line height is the height of 'H' plus 2, not ascender plus descender;
            // GetFullHeight returns that sum instead.
            height = glFont.Characters['H'].Size.Y + 2;
            RegisterEvent("dispose");
        }

        public int GetFullHeight()
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            return ascender + descender;
        }

        public int GetHeight()
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            return height;
        }

        /// <summary>
        /// Returns the index of the character whose horizontal span contains x. Unavailable
        /// characters take no width but still count toward the index. With widths 5, 5, 5, x = 12
        /// falls in 10..14 and gives 2; an x past the end, or a negative x, gives text.Length.
        /// </summary>
        public int GetIndex(string text, int x)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            int index = 0;
            int currentWidth = 0;
            foreach (char ch in text)
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    int charWidth = width[ch];
                    if (x >= currentWidth && x < currentWidth + charWidth)
                    {
                        return index;
                    }
                    currentWidth += charWidth;
                }
                index++;
            }
            return index;
        }

        public int GetWidth(int ch)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            if (!isAvailable.ContainsKey(ch))
            {
                return 0;
            }
            if (!isAvailable[ch])
            {
                return 0;
            }
            return width[ch];
        }

        /// <summary>
        /// Sums the advances and skips characters outside the loaded set; empty text gives 0.
        /// </summary>
        public int GetWidth(string text)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            int width = 0;
            foreach (char ch in text)
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    width += this.width[ch];
                }
            }
            return width;
        }

        public bool IsAvailable(int ch)
        {
            return isAvailable.ContainsKey(ch) && isAvailable[ch];
        }

        /// <summary>
        /// Text changes only when its full width reaches maxWidth. Characters are then kept while
        /// they plus the ellipsis stay under maxWidth, and the last kept one is replaced by '.'
        /// before ".." is appended. With advances of 10, ellipsisWidth 15 and maxWidth 50, "abcdef"
        /// (width 60) keeps a, b and c, stops at d because 30 + 10 + 15 = 55, and returns "ab...".
        /// Unavailable characters are dropped in either case.
        /// </summary>
        public string TrimEnd(string text, int maxWidth)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return "";
            }
            StringBuilder builder = new StringBuilder();
            int currentWidth = 0;
            int totalWidth = GetWidth(text);
            foreach (char ch in text)
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    if (totalWidth >= maxWidth && currentWidth + width[ch] + ellipsisWidth >= maxWidth)
                    {
                        int length = builder.Length;
                        if (length > 0)
                        {
                            builder[length - 1] = '.';
                            builder.Append("..");
                            break;
                        }
                        else
                        {
                            builder.Append("...");
                            break;
                        }
                    }
                    builder.Append(ch);
                    currentWidth += width[ch];
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Mirrors TrimEnd: it walks from the last character backward and inserts at the front, so
        /// the end of the text is kept and the ellipsis leads; the same example returns "...ef".
        /// </summary>
        public string TrimStart(string text, int maxWidth)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return "";
            }
            StringBuilder builder = new StringBuilder();
            int currentWidth = 0;
            int totalWidth = GetWidth(text);
            foreach (char ch in text.Reverse())
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    if (totalWidth >= maxWidth && currentWidth + width[ch] + ellipsisWidth >= maxWidth)
                    {
                        if (builder.Length > 0)
                        {
                            builder[0] = '.';
                            builder.Insert(0, "..");
                            break;
                        }
                        else
                        {
                            builder.Insert(0, "...");
                            break;
                        }
                    }
                    builder.Insert(0, ch);
                    currentWidth += width[ch];
                }
            }
            return builder.ToString();
        }

        protected override void dispose()
        {
            // Frees the GL font, then broadcasts the "dispose" event registered in the
            // constructor, before the base class disposes.
            glFont?.Free();
            BroadcastEvent("dispose", "");
            base.dispose();
        }

        protected override void shutdown()
        {
            // glFont is dropped before base.shutdown; the metric tables are dropped only after it.
            glFont = null;
            base.shutdown();
            isAvailable = null;
            width = null;
        }
    }
}

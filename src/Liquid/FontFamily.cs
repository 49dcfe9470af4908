/*
 * Maps a family base path to four style files and caches one Font per style and size, each created
 * on first request. The constructor builds each style's path as the base path plus "-Regular",
 * "-RegularItalic", "-Bold" or "-BoldItalic" plus the extension. Regular must exist; a missing
 * style falls back to another style's file. Fonts are made through the object factory with this
 * family's id and released through the object pool in Clear, which shutdown also calls.
 */
using System.Collections.Generic;
using System.IO;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class FontFamily : Object
    {
        /// <summary>
        /// Get serves only Regular, RegularItalic, Bold and BoldItalic; the other values throw
        /// NotImplementedException.
        /// </summary>
        public enum Style
        {
            None = 0,
            Light = 1,
            LightItalic = 2,
            Regular = 3,
            RegularItalic = 4,
            Bold = 5,
            BoldItalic = 6
        }

        protected string tag;
		protected string name;
        protected string path;
        /// <summary>
        /// After construction these hold full paths; a missing style holds its fallback's path.
        /// </summary>
        protected string pathRegular;
        protected string pathRegularItalic;
        protected string pathBold;
        protected string pathBoldItalic;
        /// <summary>
        /// Keyed by font size; each Font is created once and reused until Clear.
        /// </summary>
        protected Dictionary<int, Font> fontRegular;
        protected Dictionary<int, Font> fontRegularItalic;
        protected Dictionary<int, Font> fontBold;
        protected Dictionary<int, Font> fontBoldItalic;

        public string Tag => tag;
        public string Name => name;

        public FontFamily(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect() => "FontFamily (Name: \"" + name + "\"";

        /// <summary>
        /// If the Regular file is missing, FileNotFound is raised and the constructor returns
        /// before the caches are created, leaving them null. Fallbacks chain: RegularItalic and
        /// Bold fall back to Regular, and BoldItalic falls back to Bold. So with only Regular and
        /// Bold present, BoldItalic loads the Bold file and RegularItalic loads the Regular one.
        /// </summary>
        public void Constructor(string tag, string name, string path, string fileExtension)
        {
            Constructor();
            this.tag = tag;
            this.name = name;
            this.path = path;

            pathRegular = path + "-Regular" + fileExtension;
            string curPath = process.FileManager.GetFullPath(pathRegular);
            if (!File.Exists(curPath))
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(pathRegular));
                return;
            }
            pathRegular = curPath;

            pathRegularItalic = path + "-RegularItalic" + fileExtension;
            curPath = process.FileManager.GetFullPath(pathRegularItalic);
            if (!File.Exists(curPath))
            {
                pathRegularItalic = pathRegular;
            }
            else
            {
                pathRegularItalic = curPath;
            }

            pathBold = path + "-Bold" + fileExtension;
            curPath = process.FileManager.GetFullPath(pathBold);
            if (!File.Exists(curPath))
            {
                pathBold = pathRegular;
            }
            else
            {
                pathBold = curPath;
            }

            pathBoldItalic = path + "-BoldItalic" + fileExtension;
            curPath = process.FileManager.GetFullPath(pathBoldItalic);
            if (!File.Exists(curPath))
            {
                pathBoldItalic = pathBold;
            }
            else
            {
                pathBoldItalic = curPath;
            }

            fontRegular = new Dictionary<int, Font>();
            fontRegularItalic = new Dictionary<int, Font>();
            fontBold = new Dictionary<int, Font>();
            fontBoldItalic = new Dictionary<int, Font>();
        }

        public void Clear()
        {
            // Returns early when the constructor stopped at a missing Regular file; testing
            // fontRegular is enough because all four caches are created together.
            if (fontRegular == null)
            {
                return;
            }
            foreach (KeyValuePair<int, Font> pair in fontRegular)
            {
                Font font = pair.Value;
                sandbox.ObjectPool.Free(font);
            }
            fontRegular.Clear();
            foreach (KeyValuePair<int, Font> pair in fontRegularItalic)
            {
                Font font = pair.Value;
                sandbox.ObjectPool.Free(font);
            }
            fontRegularItalic.Clear();
            foreach (KeyValuePair<int, Font> pair in fontBold)
            {
                Font font = pair.Value;
                sandbox.ObjectPool.Free(font);
            }
            fontBold.Clear();
            foreach (KeyValuePair<int, Font> pair in fontBoldItalic)
            {
                Font font = pair.Value;
                sandbox.ObjectPool.Free(font);
            }
            fontBoldItalic.Clear();
        }

        public Font Get(int fontSize, Style style)
        {
            switch (style)
            {
                case Style.Regular:
                    return GetRegular(fontSize);
                case Style.RegularItalic:
                    return GetRegularItalic(fontSize);
                case Style.Bold:
                    return GetBold(fontSize);
                case Style.BoldItalic:
                    return GetBoldItalic(fontSize);
            }
            throw new System.NotImplementedException();
        }

        public Font GetRegular(int fontSize)
        {
            Font font;
            // A fallback style gets its own Font object even when it shares a file with Regular,
            // because each style has its own cache.
            if (!fontRegular.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathRegular, fontSize, thisId);
                fontRegular.Add(fontSize, font);
            }
            else
            {
                font = fontRegular[fontSize];
            }
            return font;
        }

        public Font GetRegularItalic(int fontSize)
        {
            Font font;
            if (!fontRegularItalic.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathRegularItalic, fontSize, thisId);
                fontRegularItalic.Add(fontSize, font);
            }
            else
            {
                font = fontRegularItalic[fontSize];
            }
            return font;
        }

        public Font GetBold(int fontSize)
        {
            Font font;
            if (!fontBold.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathBold, fontSize, thisId);
                fontBold.Add(fontSize, font);
            }
            else
            {
                font = fontBold[fontSize];
            }
            return font;
        }

        public Font GetBoldItalic(int fontSize)
        {
            Font font;
            if (!fontBoldItalic.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathBoldItalic, fontSize, thisId);
                fontBoldItalic.Add(fontSize, font);
            }
            else
            {
                font = fontBoldItalic[fontSize];
            }
            return font;
        }

        /// <summary>
        /// Preloads all four styles at one size, so later Get calls for that size return cached
        /// fonts.
        /// </summary>
        public void Load(int fontSize)
        {
            GetRegular(fontSize);
            GetRegularItalic(fontSize);
            GetBold(fontSize);
            GetBoldItalic(fontSize);
        }

        protected override void shutdown()
        {
            // Cached fonts are freed before base.shutdown runs.
            Clear();
            base.shutdown();
        }
    }
}

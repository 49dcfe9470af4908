/*
 * Loads, holds and releases the shared shaders, images, fonts, font families and tilesets of a
 * sandbox, each kept in a dictionary with a lowercase name as key. The constructor only creates
 * empty dictionaries. LoadResources fills them through the sandbox's ObjectFactory and passes each
 * stored object to ObjectPool.Copy. The Get methods look entries up by lowercased key, and
 * FreeResources passes every stored object to ObjectPool.Free and drops the dictionaries. The
 * public Load*Tileset methods build a new tileset on every call and keep nothing. The calls are
 * meant to run in the order: construct, LoadResources, lookups, then FreeResources last.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public partial class ResourceManager
    {
        /// <summary>
        /// Supplies both halves of every resource's life: ObjectFactory creates each asset under a
        /// parent id, and ObjectPool receives Copy after loading and Free on release.
        /// </summary>
        private readonly Sandbox sandbox;
        /// <summary>
        /// The five dictionaries share one life. They are created empty in the constructor, filled
        /// by LoadResources, and set to null by FreeResources, after which any member that touches
        /// them throws NullReferenceException. Every key written in this file is lowercase, which
        /// the Get methods depend on because they lowercase the requested key before looking it up.
        /// </summary>
        private Dictionary<string, Shader> shaders;
        private Dictionary<string, Image> images;
        private Dictionary<string, Font> fonts;
        private Dictionary<string, FontFamily> fontFamilies;
        private Dictionary<string, Tileset> tilesets;

        /// <summary>
        /// Loads nothing itself, so every Get call throws KeyNotFoundException until LoadResources
        /// has run.
        /// </summary>
        public ResourceManager(Sandbox sandbox)
        {
            this.sandbox = sandbox;
            shaders = new Dictionary<string, Shader>();
            images = new Dictionary<string, Image>();
            fonts = new Dictionary<string, Font>();
            fontFamilies = new Dictionary<string, FontFamily>();
            tilesets = new Dictionary<string, Tileset>();
        }

        /// <summary>
        /// Each wrapper builds a fresh tileset with thisId as the parent id on every call. The
        /// result is not stored in tilesets, so FreeResources never releases it and the caller
        /// holds the only reference.
        /// </summary>
        public Tileset LoadIcons(int thisId) { return loadIcons(thisId); }
        public Tileset LoadBasicTileset(int thisId) { return loadBasicTileset(thisId); }
        public Tileset LoadC64Tileset(int thisId) { return loadC64Tileset(thisId); }
        public Tileset LoadNESTileset(int thisId) { return loadNESTileset(thisId); }
        public Tileset LoadMSDOSTileset(int thisId) { return loadMSDOSTileset(thisId); }
        public Tileset LoadRetroTileset(int thisId) { return loadRetroTileset(thisId); }

        /// <summary>
        /// Loads the icon sheet, turns it into a white sheet whose alpha follows the original
        /// brightness, builds a tileset from it, and then releases the intermediate image.
        /// </summary>
        private Tileset loadIcons(int parentId)
        {
            Image iconset = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "Images/IconSet-2.png", parentId);
            // Iterates over every pixel of Data. Each pixel is read as a packed uint with blue in
            // the lowest byte, green in the next byte and red in the byte above that.
            for (int i = 0; i < iconset.Size; i++)
            {
                uint pixel = iconset.Data[i];
                uint b = pixel & 255;
                uint g = (pixel >> 8) & 255;
                uint r = (pixel >> 16) & 255;
                // The integer mean of the three channels becomes the alpha byte, and the RGB part
                // is forced to white. For example, r=90, g=60, b=30 gives a mean of 60 (0x3C), so
                // the pixel becomes 0x3CFFFFFF. Any pixel whose channel sum is below 3, pure black
                // included, has a mean of 0 and becomes 0, fully transparent. The original alpha
                // is discarded.
                uint a = (((b + g + r) / 3) != 0 ? (uint)0xFFFFFF | (((b + g + r) / 3) << 24) : 0);
                pixel = a;
                iconset.Data[i] = pixel;
            }
            // The image is marked as modified and not yet refreshed before SwapBuffers(true), so
            // that the rewritten Data is flagged as changed when the buffers swap and before
            // NewTileset reads the image.
            iconset.IsModified = true;
            iconset.IsRefreshed = false;
            iconset.SwapBuffers(true);

            // The tileset is built from the recolored image object rather than from a file path.
            // The four numbers are passed to the factory exactly as written.
            Tileset icons = sandbox.ObjectFactory.NewTileset(iconset, 31, 41, 31, 41, parentId);
            // Only the tileset leaves this method; the recolored source image is handed to
            // ObjectPool.Free as soon as the tileset exists.
            sandbox.ObjectPool.Free(iconset);
            iconset = null;
            return icons;
        }

        /// <summary>
        /// Unlike loadIcons, each character-set loader opens a ready-made .lts file directly and
        /// does no pixel processing of its own.
        /// </summary>
        private Tileset loadBasicTileset(int parentId)
        {
            return sandbox.ObjectFactory.NewTileset(Program.AssetsPath + "CharacterSets/BasicCharset.lts", parentId);
        }

        private Tileset loadC64Tileset(int parentId)
        {
            return sandbox.ObjectFactory.NewTileset(Program.AssetsPath + "CharacterSets/C64.lts", parentId);
        }

        private Tileset loadNESTileset(int parentId)
        {
            return sandbox.ObjectFactory.NewTileset(Program.AssetsPath + "CharacterSets/NES.lts", parentId);
        }

        private Tileset loadMSDOSTileset(int parentId)
        {
            return sandbox.ObjectFactory.NewTileset(Program.AssetsPath + "CharacterSets/MS-DOS.lts", parentId);
        }

        private Tileset loadRetroTileset(int parentId)
        {
            return sandbox.ObjectFactory.NewTileset(Program.AssetsPath + "CharacterSets/Retro.lts", parentId);
        }

        /// <summary>
        /// Creates every stored resource under parentId, which defaults to 0. The steps run in a
        /// fixed order: shaders, then images with an invert pass placed in the middle, then fonts,
        /// font families and tilesets. Each group is passed to ObjectPool.Copy once it is complete.
        /// If this runs after FreeResources, the first dictionary write throws
        /// NullReferenceException, because the dictionaries are then null.
        /// </summary>
        public void LoadResources(int parentId = 0)
        {
            string assetsLocation = Program.AssetsPath;

            // All four shader programs share the Sprite.vs vertex stage; only the fragment shader
            // differs between them.
            shaders["default"] = sandbox.ObjectFactory.NewShader(assetsLocation + "Shaders/Sprite.vs", assetsLocation + "Shaders/Sprite.fs", parentId);
            shaders["inverse"] = sandbox.ObjectFactory.NewShader(assetsLocation + "Shaders/Sprite.vs", assetsLocation + "Shaders/Inverse.fs", parentId);
            shaders["grayscale"] = sandbox.ObjectFactory.NewShader(assetsLocation + "Shaders/Sprite.vs", assetsLocation + "Shaders/Grayscale.fs", parentId);
            shaders["sepia"] = sandbox.ObjectFactory.NewShader(assetsLocation + "Shaders/Sprite.vs", assetsLocation + "Shaders/Sepia.fs", parentId);

            // Runs after all four shaders exist, so each dictionary entry is passed to
            // ObjectPool.Copy exactly once.
            foreach (KeyValuePair<string, Shader> res in shaders)
            {
                Shader shader = res.Value;
                sandbox.ObjectPool.Copy(shader);
            }

            // The Material Design icons are loaded first on purpose: the invert pass below covers
            // only the entries that exist at that point. The numeric argument is passed to
            // NewImage as written.
            images["left"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Left.png", 20, parentId);
            images["right"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Right.png", 20, parentId);
            images["up"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Up.png", 20, parentId);
            images["down"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Down.png", 20, parentId);
            images["add"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Add.png", 20, parentId);
            images["addcircle"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/AddCircle.png", 20, parentId);
            images["noteadd"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/NoteAdd.png", 20, parentId);
            images["remove"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Remove.png", 20, parentId);
            images["removecircle"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/RemoveCircle.png", 20, parentId);
            images["create"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/InsertDriveFile.png", 20, parentId);
            images["open"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/FileOpen.png", 20, parentId);
            images["save"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Save.png", 20, parentId);
            images["rename"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Rename.png", 20, parentId);
            images["delete"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Delete.png", 20, parentId);
            images["deleteforever"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/DeleteForever.png", 20, parentId);
            images["coronavirus"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Coronavirus.png", 20, parentId);
            images["close"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Close.png", 20, parentId);
            images["fliptoback"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/FlipToBack.png", 20, parentId);
            images["fliptofront"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/FlipToFront.png", 20, parentId);
            images["switcher"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/MoreVertical.png", 20, parentId);
            images["launch"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Launch.png", 20, parentId);
            images["open"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Folder.png", 20, parentId);
            images["shell"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Computer.png", 20, parentId);
            images["chat"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Psychology.png", 20, parentId);
            images["code"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Games.png", 20, parentId);
            images["home"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Home.png", 20, parentId);
            images["project"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/WYSIWYG.png", 20, parentId);
            images["creator"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/LightBulb.png", 20, parentId);
            images["schema"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Schema.png", 20, parentId);
            images["trainer"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Workspaces.png", 20, parentId);
            images["bold"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Bold.png", 20, parentId);
            images["italic"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Italic.png", 20, parentId);
            images["underline"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Underline.png", 20, parentId);
            images["textdecrease"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/TextDecrease.png", 20, parentId);
            images["textincrease"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/TextIncrease.png", 20, parentId);
            images["insertpicture"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/InsertPicture.png", 20, parentId);
            images["selectall"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/SelectAll.png", 20, parentId);
            images["contentcut"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/ContentCut.png", 20, parentId);
            images["contentcopy"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/ContentCopy.png", 20, parentId);
            images["contentpaste"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/ContentPaste.png", 20, parentId);
            images["search"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Search.png", 20, parentId);
            images["undo"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Undo.png", 20, parentId);
            images["redo"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Redo.png", 20, parentId);
            images["zoomin"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/ZoomIn.png", 20, parentId);
            images["zoomout"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/ZoomOut.png", 20, parentId);
            images["compile"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Settings.png", 20, parentId);
            images["build"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Build.png", 20, parentId);
            images["publish"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Publish.png", 20, parentId);
            images["play"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Play.png", 20, parentId);
            images["pause"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Pause.png", 20, parentId);
            images["stop"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Stop.png", 20, parentId);
            images["restart"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Restart.png", 20, parentId);
            images["bug"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Bug.png", 20, parentId);
            images["security"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/Security.png", 20, parentId);
            // The four circle icons omit the numeric argument that the icons above pass, but they
            // are still loaded before the invert pass and so are inverted too.
            images["playcircle"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/PlayCircle.png", parentId);
            images["pausecircle"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/PauseCircle.png", parentId);
            images["slowmotioncircle"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/SlowMotionCircle.png", parentId);
            images["stopcircle"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/MaterialDesign/StopCircle.png", parentId);

            // Inverts only the images already in the dictionary, which are the Material Design
            // set. The GUI icons and the images from the Images folder are added afterwards and
            // keep their original colors. Moving a load line across this loop changes which images
            // get inverted. Each filter is freed straight away, while the image it changed stays
            // in the dictionary.
            foreach (KeyValuePair<string, Image> res in images)
            {
                ImageFilter filter = sandbox.ObjectFactory.NewImageFilter(res.Value, parentId);
                filter.Invert();
                sandbox.ObjectPool.Free(filter);
                filter = null;
            }

            // Loaded after the invert pass, so this group and every image added below it keep
            // their colors as stored on disk.
            images["checkmark"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Checkmark.png", parentId);
            images["checkbox1"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Checkbox-1.png", parentId);
            images["checkbox2"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Checkbox-2.png", parentId);

            images["radiobutton1"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/RadioButton-1.png", parentId);
            images["radiobutton2"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/RadioButton-2.png", parentId);

            images["arrowleft"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Arrow-Left.png", parentId);
            images["arrowright"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Arrow-Right.png", parentId);
            images["arrowup"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Arrow-Up.png", parentId);
            images["arrowdown"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Arrow-Down.png", parentId);
            images["windowclose"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Close.png", parentId);
            images["windowclose-hover"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Close-hover.png", parentId);
            images["windowmaximize"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Maximize.png", parentId);
            images["windowmaximize-hover"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Maximize-hover.png", parentId);
            images["windowminimize"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Minimize.png", parentId);
            images["windowminimize-hover"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Minimize-hover.png", parentId);
            images["windowresize"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-Resize.png", parentId);
            images["windowrestoredown"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-RestoreDown.png", parentId);
            images["windowrestoredown-hover"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Window-RestoreDown-hover.png", parentId);

            images["error"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Error.png", parentId);
            images["info"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Info.png", parentId);
            images["question"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Question.png", parentId);
            images["warning"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Icons/GUI/Warning.png", parentId);
            // The bitmap is loaded through the same NewImage call as the PNG files.
            images["shader"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Shader.bmp", parentId);

            images["brushes"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Brushes.png", parentId);

            // These images pass a larger numeric argument than the Material Design icons; the
            // values go to NewImage unchanged.
            images["basicplay"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Symbol Player Play.png", 40, parentId);
            images["basicpause"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Symbol Player Pause.png", 40, parentId);
            images["basicslow"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Symbol Player Slow.png", 40, parentId);
            images["basicstop"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Symbol Player Stop.png", 40, parentId);
            images["basicsound"] = sandbox.ObjectFactory.NewImage(assetsLocation + "Images/Sound.png", 128, parentId);

            // Placed after the last image load, so every stored image, whether inverted or not, is
            // passed to ObjectPool.Copy once.
            foreach (KeyValuePair<string, Image> res in images)
            {
                Image image = res.Value;
                sandbox.ObjectPool.Copy(image);
            }

            // Only one standalone font is stored, loaded from a single .ttf file with the argument
            // 40.
            fonts["twenties"] = sandbox.ObjectFactory.NewFont(assetsLocation + "Fonts/MBPictureHouseOne-Regular.ttf", 40, parentId);

            foreach (KeyValuePair<string, Font> res in fonts)
            {
                Font font = res.Value;
                sandbox.ObjectPool.Copy(font);
            }

            // Each family's dictionary key equals the first argument passed to NewFontFamily. The
            // path and extension arguments are passed separately rather than as one file name.
            fontFamilies["sans"] = sandbox.ObjectFactory.NewFontFamily("sans", "Source Sans Pro", assetsLocation + "Fonts/SourceSansPro", ".otf", parentId);
            fontFamilies["code"] = sandbox.ObjectFactory.NewFontFamily("code", "Source Code Pro", assetsLocation + "Fonts/SourceCodePro", ".otf", parentId);
            fontFamilies["barlow"] = sandbox.ObjectFactory.NewFontFamily("barlow", "Barlow Condensed", assetsLocation + "Fonts/BarlowCondensed", ".ttf", parentId);
            fontFamilies["metropolis"] = sandbox.ObjectFactory.NewFontFamily("metropolis", "Metropolis", assetsLocation + "Fonts/Metropolis", ".otf", parentId);

            foreach (KeyValuePair<string, FontFamily> res in fontFamilies)
            {
                FontFamily fontFamily = res.Value;
                sandbox.ObjectPool.Copy(fontFamily);
            }

            // Only these two tilesets are stored and later freed by FreeResources. The NES,
            // MS-DOS, Retro and basic character sets are reachable only through the public Load
            // methods.
            tilesets["c64"] = loadC64Tileset(parentId);
            // This goes through loadIcons, so the stored icon tileset is the recolored
            // white-with-alpha version, and its intermediate image has already been freed.
            tilesets["icons"] = loadIcons(parentId);

            // At this point the dictionary holds exactly the two entries above, so each is passed
            // to Copy once.
            foreach (KeyValuePair<string, Tileset> res in tilesets)
            {
                Tileset tileset = res.Value;
                sandbox.ObjectPool.Copy(tileset);
            }
        }

        /// <summary>
        /// These checks do not lowercase the key, unlike the Get methods. HasShader("Default")
        /// therefore returns false, while GetShader("Default") finds the "default" entry.
        /// </summary>
        public bool HasShader(string key) { return shaders.ContainsKey(key); }
        public bool HasFont(string key) { return fonts.ContainsKey(key); }
        public bool HasFontFamily(string key) { return fontFamilies.ContainsKey(key); }

        /// <summary>
        /// Lowercases the key with ToLower and then uses the dictionary indexer. For example,
        /// "Sepia" becomes "sepia" and is found. A name that was never loaded throws
        /// KeyNotFoundException, and a null key throws NullReferenceException from the ToLower
        /// call.
        /// </summary>
        public Shader GetShader(string key)
        {
            key = key.ToLower();
            return shaders[key];
        }

        /// <summary>
        /// Resolves mixed-case names the same way: "WindowClose-Hover" becomes "windowclose-hover".
        /// For images this is the only lookup method.
        /// </summary>
        public Image GetImage(string key)
        {
            key = key.ToLower();
            return images[key];
        }

        public Font GetFont(string key)
        {
            key = key.ToLower();
            return fonts[key];
        }

        /// <summary>
        /// Returns the keys of fontFamilies, not of fonts; after LoadResources these are sans,
        /// code, barlow and metropolis. A new list is built on every call, so changing it leaves
        /// the manager untouched.
        /// </summary>
        public List<string> GetFontList()
        {
            List<string> keys = new List<string>();
            foreach (var key in fontFamilies) keys.Add(key.Key);
            return keys;
        }

        /// <summary>
        /// Expects one of the family keys that GetFontList returns; any other key throws
        /// KeyNotFoundException.
        /// </summary>
        public FontFamily GetFontFamily(string key)
        {
            key = key.ToLower();
            return fontFamilies[key];
        }

        /// <summary>
        /// After LoadResources only "c64" and "icons" resolve; any other name throws
        /// KeyNotFoundException.
        /// </summary>
        public Tileset GetTileset(string key)
        {
            key = key.ToLower();
            return tilesets[key];
        }

        /// <summary>
        /// Passes every stored object to ObjectPool.Free, one resource type at a time, then clears
        /// each dictionary and sets it to null. Only the stored entries are released; tilesets
        /// handed out by the public Load methods are not touched. A second call, or any later Get,
        /// Has, GetFontList or LoadResources call, throws NullReferenceException because the
        /// dictionaries are null.
        /// </summary>
        public void FreeResources()
        {
            foreach (KeyValuePair<string, Shader> res in shaders)
            {
                Shader shader = res.Value;
                sandbox.ObjectPool.Free(shader);
                shader = null;
            }
            // Clear runs only after the loop has finished, because modifying a Dictionary while a
            // foreach is enumerating it throws InvalidOperationException.
            shaders.Clear();
            shaders = null;

            foreach (KeyValuePair<string, Image> res in images)
            {
                Image image = res.Value;
                sandbox.ObjectPool.Free(image);
                image = null;
            }
            images.Clear();
            images = null;

            foreach (KeyValuePair<string, Font> res in fonts)
            {
                Font font = res.Value;
                sandbox.ObjectPool.Free(font);
                font = null;
            }
            fonts.Clear();
            fonts = null;

            foreach (KeyValuePair<string, FontFamily> res in fontFamilies)
            {
                FontFamily fontFamily = res.Value;
                sandbox.ObjectPool.Free(fontFamily);
                fontFamily = null;
            }
            fontFamilies.Clear();
            fontFamilies = null;

            // Tilesets are released last. The icon tileset's source image was already freed inside
            // loadIcons, so only the tileset itself is passed to Free here.
            foreach (KeyValuePair<string, Tileset> res in tilesets)
            {
                Tileset tileset = res.Value;
                sandbox.ObjectPool.Free(tileset);
                tileset = null;
            }
            tilesets.Clear();
            tilesets = null;
        }
    }
}

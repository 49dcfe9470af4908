/*
 * Implements the drawing surface behind a BASIC interpreter view: numbered slot tables of bitmaps,
 * fonts, tilesets, tilemaps, shaders, sounds and sprites, a screen that holds one bitmap or one
 * tilemap, and a text console drawn above them. Graphic commands take no target argument; they act
 * on renderTarget, which the Target*, Screen* and replace* methods set through setRenderTarget,
 * pushing the view's ink, mask, brush, font and tileset into it. Resource commands act on the slot
 * picked by the matching *Select call, and replace* and *Free re-point dependents before freeing
 * and broadcast events carrying the slot number, 0 meaning the screen.
 */
using System;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;
using System.IO;
using Tuple = System.Tuple<int, int>;
using System.Linq;
using OpenAI_API.Models;

namespace BrivoZo.Liquid {

    /// <summary>
    /// Public commands check slot ids and the kind of renderTarget before acting, and report
    /// failure by throwing BasicException with a BasicError code instead of returning a status, so
    /// callers see one error path for bad ids, empty slots and wrong target kinds.
    /// </summary>
    public class BasicView : View {

        /// <summary>
        /// How ScreenBitmap and ScreenTilemap size the screen sprite against the view: Stretch uses
        /// each axis ratio on its own, Fill uses the larger ratio on both axes, Fit the smaller,
        /// Tile keeps scale 1 and changes texture coordinates instead, while Center and XYSize keep
        /// the xSize and ySize the caller passed. None reaches the default case in those switches
        /// and throws IllegalQuantity.
        /// </summary>
        public enum Fit { None, Center, Stretch, Fill, Fit, Tile, XYSize };
        /// <summary>
        /// What a screen or sprite slot currently holds. None marks an empty slot, and the sprite
        /// getters and sprite commands test Mode, not the object fields, to decide whether a sprite
        /// exists.
        /// </summary>
        public enum Mode { None, Bitmap, Tilemap };

        /// <summary>
        /// Each Fat* struct wraps one resource reference so a table is an array of value types in
        /// which a null reference marks a free slot; the Free* searches and the clear* loops rely
        /// on exactly that null test.
        /// </summary>
        public struct FatBitmap {
            public Bitmap Bitmap { get; set; }
        }

        public struct FatFont {
            public Font Font { get; set; }
        }

        public struct FatTileset {
            public Tileset Tileset { get; set; }
        }

        public struct FatTilemap {
            public Tilemap Tilemap { get; set; }
        }

        public struct FatShader {
            public Shader Shader { get; set; }
        }

        public struct FatSound {
            public Sound Sound { get; set; }
        }


        /// <summary>
        /// Screen state. In Bitmap mode FatBitmap and Sprite are set; in Tilemap mode FatTilemap
        /// and TilemapSprite are set and Sprite holds a pool copy of the tilemap sprite. XSize and
        /// YSize record the scale the last ScreenBitmap or ScreenTilemap call applied, and
        /// clearScreen sets them to 0.
        /// </summary>
        public struct FatScreen {
            public Mode Mode { get; set; }
            public FatTilemap FatTilemap { get; set; }
            public FatBitmap FatBitmap { get; set; }
            public TilemapSprite TilemapSprite { get; set; }
            public Sprite Sprite { get; set; }
            public double XSize { get; set; }
            public double YSize { get; set; }
        }

        /// <summary>
        /// One sprite slot. BitmapId, TilemapId and ShaderId remember which table slot is bound, 0
        /// meaning none. XStep and YStep turn BASIC coordinates into pixels by multiplication, so
        /// with XStep 4 a SpriteMove to x 10 lands on pixel 40. XSize and YSize are base scale
        /// factors that SpriteScale multiplies in and the scale getters divide out. Sprite is
        /// filled in both modes, so the generic sprite commands can work through it alone.
        /// </summary>
        public struct FatSprite {
            public Mode Mode { get; set; }
            public int BitmapId { get; set; }
            public Sprite Sprite { get; set; }
            public int TilemapId { get; set; }
            public TilemapSprite TilemapSprite { get; set; }
            public int ShaderId { get; set; }
            public double XStep { get; set; }
            public double YStep { get; set; }
            public double XSize { get; set; }
            public double YSize { get; set; }
        }

        /// <summary>
        /// Allowed capacities for the Reserve* methods. A table gets capacity + 1 entries because
        /// index 0 is never accepted as an id, so ids run from 1 to capacity.
        /// </summary>
        public const int MIN_RESOURCES = 256;
        public const int MAX_RESOURCES = 65536;
        /// <summary>
        /// Default table capacity, used by ClearResources. It also scales priorities: the console
        /// sprite gets BASE * 4 = 16384, and SpritePriority accepts -BASE * 8 to BASE * 8 - 1, that
        /// is -32768 to 32767.
        /// </summary>
        public const int BASE = 4096;
        /// <summary>
        /// The sprite table is allocated with MAX_SPRITES + 1 = 257 entries, giving sprite ids 1 to
        /// 256.
        /// </summary>
        public const int MAX_SPRITES = 256;
        public const int MAX_PRIORITY = 32768;

        /// <summary>
        /// Read-only pass-throughs to the text console and to the view's drawing state. The table
        /// properties hand out the live arrays, so an element changed through them changes this
        /// view's tables too.
        /// </summary>
        public int Columns { get { return textmap.Columns; } }
        public int Rows { get { return textmap.Rows; } }
        public int CursorX { get { return textmap.CursorX; } }
        public int CursorY { get { return textmap.CursorY; } }
        public uint TextmapInk { get { return textmap.Ink; } }
        public uint TextmapHighlight { get { return textmap.Highlight; } }
        public bool IsBlink { get { return textmap.IsBlink; } }
        public bool IsBold { get { return textmap.IsBold; } }
        public bool IsUnderline { get { return textmap.IsUnderline; } }
        public bool[] LogicalLine { get { return textmap.LogicalLine; } }
        public uint Ink { get { return ink; } }
        public uint Highlight { get { return highlight; } }
        public PixelOperator PixelOperator { get { return pixelOperator; } }
        public uint PixelMask { get { return pixelMask; } }
        public uint LineStipple { get { return lineStipple; } }
        public ImageGenerator ImageGenerator { get { return imageGenerator; } }
        public int ImageGeneratorState { get { return imageGenerator.State; } }
        public Tileset DefaultTileset { get { return defaultTileset; } }
        public int SelectedBitmap { get { return selectedBitmap; } }
        public FatBitmap[] Bitmaps { get { return bitmaps; } }
        public FatFont[] Fonts { get { return fonts; } }
        public FatTileset[] Tilesets { get { return tilesets; } }
        public FatTilemap[] Tilemaps { get { return tilemaps; } }
        public FatShader[] Shaders { get { return shaders; } }
        public FatSound[] Sounds { get { return sounds; } }
        public FatScreen Screen { get { return screen; } }
        public FatSprite[] Sprites { get { return sprites; } }
        public Textmap Textmap { get { return textmap; } }
        public TextmapSprite TextmapSprite { get { return textmapSprite; } }
        public bool EditMode { get { return editMode; } }
        public CodeEditor CodeEditor { get { return codeEditor; } }
        public BasicDebuggerView BasicDebuggerView { get { return basicDebuggerView; } }
        public Object TargetedTileset { get { return targetedTileset; } }

        /// <summary>
        /// Border and background colors that ResetBorderBackgroundColors restores; Constructor
        /// derives both from one base color with two darkening amounts.
        /// </summary>
        protected uint defaultBorder;
        protected uint defaultBackground;
        /// <summary>
        /// Border thickness in pixels, limited by ViewBorderSize to 0 to 640; renderChildren draws
        /// the border only when both this and the border color are nonzero.
        /// </summary>
        protected int borderSize;
        /// <summary>
        /// The view's current ink and highlight. ViewInk and ViewHighlight update them and push
        /// them into the console and the current target, and setRenderTarget copies them into every
        /// newly chosen target.
        /// </summary>
        protected uint ink;
        protected uint highlight;
        /// <summary>
        /// A 256-entry color table, all zero after ClearPalette, filled by Palette and handed to
        /// Tileset.CustomTile.
        /// </summary>
        protected uint[] palette;
        protected PixelOperator pixelOperator;
        protected UInt32 pixelMask;
        protected UInt32 lineStipple;
        /// <summary>
        /// The brush the fill commands use, held as a pool copy that setBrush releases before
        /// taking the next one and shutdown releases at the end.
        /// </summary>
        protected Bitmap brush;
        /// <summary>
        /// The built-in brushes at indices 1 to 32; index 0 stays null, and Brush rejects it
        /// through its range check.
        /// </summary>
        protected Bitmap[] brushes;
        /// <summary>
        /// Drawing font and tileset handed to bitmap targets; like brush, each is a pool copy
        /// replaced and released by setFont or setTileset.
        /// </summary>
        protected Font font;
        protected Tileset tileset;
        /// <summary>
        /// Polygon vertices collected by Area and AreaStep, at most 20. areaX and areaY hold the
        /// last vertex so AreaStep can add its offsets to it.
        /// </summary>
        protected Tuple[] areaVertices;
        protected int areaVertexCount;
        protected int areaX;
        protected int areaY;
        /// <summary>
        /// Fallback objects made in loadDefaultResources. When a bitmap, font, tileset, tilemap or
        /// shader slot is freed, the sprites, bitmaps and tilemaps using it are switched to the
        /// matching default before the old object goes back to the pool.
        /// </summary>
        protected Bitmap defaultBitmap;
        protected Font defaultFont;
        protected Tileset defaultTileset;
        protected Tilemap defaultTilemap;
        protected Shader defaultShader;
        protected ImageGenerator imageGenerator;
        /// <summary>
        /// The selected* fields are the slot ids the table commands act on, set by the *Select
        /// methods. The targeted* fields mirror what setRenderTarget last chose; targetedTileset is
        /// the tileset Char and the tile editing commands work on.
        /// </summary>
        protected int selectedBitmap;
        protected Bitmap targetedBitmap;
        protected FatBitmap[] bitmaps;
        protected int selectedFont;
        protected FatFont[] fonts;
        protected int selectedTileset;
        protected Tileset targetedTileset;
        protected FatTileset[] tilesets;
        protected int selectedTilemap;
        protected Tilemap targetedTilemap;
        protected FatTilemap[] tilemaps;
        protected int selectedShader;
        protected FatShader[] shaders;
        protected int selectedSound;
        protected FatSound[] sounds;
        /// <summary>
        /// Text-to-speech voice, replaced by ClearVoice and null after clearVoice, in which case
        /// every Voice* command throws NoVoice.
        /// </summary>
        protected Voice voice;
        /// <summary>
        /// Single screen record; a struct, so its fields are changed in place through this field
        /// and whole FatBitmap or FatTilemap values are reassigned, not edited.
        /// </summary>
        protected FatScreen screen;
        protected int selectedSprite;
        protected FatSprite[] sprites;
        /// <summary>
        /// The console textmap and the sprite that displays it; InitTextScreen replaces both, and
        /// SpriteHit skips the console sprite when searching for collisions.
        /// </summary>
        protected Textmap textmap;
        protected TextmapSprite textmapSprite;
        /// <summary>
        /// Edit-mode objects made by RunEditor and freed by StopEditor. While editMode is set and
        /// both the help textmap sprite and the editor are visible, renderChildren draws only them.
        /// </summary>
        protected bool editMode;
        protected CodeEditor codeEditor;
        protected Textmap editorTextmap;
        protected TextmapSprite editorTextmapSprite;
        /// <summary>
        /// Debugger panel and the divider beside it, created by RunDebugger; showDebugger tracks
        /// whether ShowDebugger or HideDebugger ran last, which ToggleDebugger and UpdateDebugger
        /// read.
        /// </summary>
        protected BasicDebuggerView basicDebuggerView;
        private bool showDebugger;
        protected VerticalDivider verticalDivider;
        /// <summary>
        /// dividerX remembers where the divider stood before collapsing so dividerExpanded can move
        /// it back; the pane widths are snapshots that dividerMove takes and dividerMoved works
        /// from.
        /// </summary>
        protected int dividerX;
        protected int leftPaneWidth;
        protected int leftPaneWidthCollapsed;
        protected int rightPaneWidth;
        /// <summary>
        /// The bitmap or tilemap that graphic commands draw into, or null. The clear* helpers and
        /// the *Free methods compare it by reference with the object being released and reset it
        /// before the release.
        /// </summary>
        protected Object renderTarget;
        /// <summary>
        /// Control-drag state: the sprite grabbed by onMouseDown, its pixel position at grab time
        /// and the mouse position then. interrupt moves the sprite while isSpriteMoving is set, and
        /// onMouseUp clears only the movement part.
        /// </summary>
        private bool isSpriteClicked;
        private Sprite spriteSelected;
        private bool isSpriteMoving;
        private int spriteX;
        private int spriteY;
        private int spriteClickedX;
        private int spriteClickedY;


        /// <summary>
        /// Only links the object to its sandbox and id; Constructor(width, height) does all the
        /// setup.
        /// </summary>
        public BasicView(Sandbox sandbox, int id) : base(sandbox, id) {}


        /// <summary>
        /// Reports the view's size for inspection output.
        /// </summary>
        public override string Inspect() {
            return "BasicView (Size: " + viewWidth + "x" + viewHeight + ")";
        }


        /// <summary>
        /// Order matters here: InitTextScreen runs before ClearAll because ClearAll clears and
        /// styles the textmap; loadBrushes before it because ClearAll selects brushes[1];
        /// loadDefaultResources before it because reserving fonts and tilesets calls resetFont and
        /// resetTileset, which throw NoFont or NoTileset on a null default.
        /// </summary>
        public void Constructor(int width, int height) {
            Constructor(width, height, null);
            acceptDoubleClick = true;
            // The image generator exists only when Program.HasOpenAI is true; GenerateBitmap
            // checks the same flag before touching it.
            if (Program.HasOpenAI) {
                imageGenerator = sandbox.ObjectFactory.NewImageGenerator(thisId);
            }
            // Events the clear*, replace* and *Free helpers broadcast, each with the affected slot
            // id as its parameter, or 0 when the screen is meant.
            RegisterEvent("bitmapInsert");
            RegisterEvent("bitmapRemove");
            RegisterEvent("fontInsert");
            RegisterEvent("fontRemove");
            RegisterEvent("tilesetInsert");
            RegisterEvent("tilesetRemove");
            RegisterEvent("tilemapInsert");
            RegisterEvent("tilemapRemove");
            RegisterEvent("shaderInsert");
            RegisterEvent("shaderRemove");
            RegisterEvent("soundInsert");
            RegisterEvent("soundRemove");

            // Both colors derive from the same base color with two darkening amounts;
            // ResetBorderBackgroundColors reapplies them later.
            defaultBorder = Color.Darken(Color.LiquidBlue, 0.21f);
            defaultBackground = Color.Darken(Color.LiquidBlue, 0.42f);
            borderSize = 0;
            InitTextScreen();
            loadBrushes();
            loadDefaultResources();
            ClearAll();
            voice = sandbox.ObjectFactory.NewVoice(thisId);
            renderTarget = null;
            resetFont();
            resetTileset();
            // Targets the console's tileset so Char and the tile commands work before any Target
            // call. renderTarget stays null, so bitmap and tilemap commands throw until a Target*
            // or Screen* call sets one.
            Tileset current = textmap.Tileset;
            setRenderTarget(current);
            // With isLocked set, renderChildren translates by x1 and y1 only and ignores the
            // scroll offsets.
            isLocked = true;
        }


        /// <summary>
        /// Slot 0 is skipped because ids start at 1. Each occupied slot broadcasts bitmapRemove
        /// with its id, drops the render target if it points at that bitmap, and goes back to the
        /// pool. A null table, as before the first Reserve, makes this a no-op.
        /// </summary>
        private void clearBitmaps() {
            if (bitmaps != null) {
                for (int i = 1; i < bitmaps.Length; i++) {
                    Bitmap bitmap = bitmaps[i].Bitmap;
                    if (bitmap != null) {
                        BroadcastEvent("bitmapRemove", i.ToString());
                        // The target is cleared before the free, so afterwards bitmap commands
                        // throw NoBitmap until a new target is chosen instead of drawing into a
                        // released bitmap.
                        if (renderTarget == bitmap) {
                            setRenderTarget();
                        }
                        sandbox.ObjectPool.Free(bitmap);
                        bitmap = null;
                        bitmaps[i].Bitmap = null;
                    }
                }
            }
        }



        /// <summary>
        /// Same pattern as clearBitmaps without a render-target test, since setRenderTarget never
        /// takes a font.
        /// </summary>
        private void clearFonts() {
            if (fonts != null) {
                for (int i = 1; i < fonts.Length; i++) {
                    Font f = fonts[i].Font;
                    if (f != null) {
                        BroadcastEvent("fontRemove", i.ToString());
                        sandbox.ObjectPool.Free(f);
                        f = null;
                        fonts[i].Font = null;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for tilesets; ReserveTilesets clears targetedTileset itself after calling
        /// this.
        /// </summary>
        private void clearTilesets() {
            if (tilesets != null) {
                for (int i = 1; i < tilesets.Length; i++) {
                    Tileset tileset = tilesets[i].Tileset;
                    if (tileset != null) {
                        BroadcastEvent("tilesetRemove", i.ToString());
                        sandbox.ObjectPool.Free(tileset);
                        tileset = null;
                        tilesets[i].Tileset = null;
                    }
                }
            }
        }


        /// <summary>
        /// Like clearBitmaps, a tilemap that is the current render target is dropped as a target
        /// before it is freed.
        /// </summary>
        private void clearTilemaps() {
            if (tilemaps != null) {
                for (int i = 1; i < tilemaps.Length; i++) {
                    Tilemap tilemap = tilemaps[i].Tilemap;
                    if (tilemap != null){
                        BroadcastEvent("tilemapRemove", i.ToString());
                        if (renderTarget == tilemap) {
                            setRenderTarget();
                        }
                        sandbox.ObjectPool.Free(tilemap);
                        tilemap = null;
                        tilemaps[i].Tilemap = null;
                    }
                }
            }
        }

        /// <summary>
        /// Releases every loaded shader with a shaderRemove event per slot; sprites are not
        /// re-pointed here.
        /// </summary>
        private void clearShaders() {
            if (shaders != null) {
                for (int i = 1; i < shaders.Length; i++) {
                    Shader shader = shaders[i].Shader;
                    if (shader != null){
                        BroadcastEvent("shaderRemove", i.ToString());
                        sandbox.ObjectPool.Free(shader);
                        shader = null;
                        shaders[i].Shader = null;
                    }
                }
            }
        }

        /// <summary>
        /// Releases every loaded sound with a soundRemove event per slot; a null table is a no-op.
        /// </summary>
        private void clearSounds() {
            if (sounds != null) {
                for (int i = 1; i < sounds.Length; i++) {
                    Sound sound = sounds[i].Sound;
                    if (sound != null){
                        BroadcastEvent("soundRemove", i.ToString());
                        sandbox.ObjectPool.Free(sound);
                        sound = null;
                        sounds[i].Sound = null;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the field null, so Voice* commands throw NoVoice until ClearVoice creates another
        /// voice.
        /// </summary>
        public void clearVoice() {
            sandbox.ObjectPool.Free(voice);
            voice = null;
        }

        /// <summary>
        /// Releases whichever image the screen holds, broadcasting removal with id 0, which stands
        /// for the screen in the event stream, then releases the sprite objects and returns the
        /// screen to Mode.None with zero size. On an empty screen only the sprite releases and the
        /// field resets run.
        /// </summary>
        private void clearScreen() {
            Tilemap tilemap = screen.FatTilemap.Tilemap;
            if (tilemap != null){
                BroadcastEvent("tilemapRemove", 0.ToString());
                if (renderTarget == tilemap){
                    setRenderTarget();
                }
                sandbox.ObjectPool.Free(tilemap);
                tilemap = null;
                // A fresh struct is assigned instead of nulling the field because
                // screen.FatTilemap is a property returning a struct copy; setting Tilemap on that
                // copy would not compile.
                screen.FatTilemap = new FatTilemap();
            }
            Bitmap bitmap = screen.FatBitmap.Bitmap;
            if (bitmap != null) {
                BroadcastEvent("bitmapRemove", 0.ToString());
                if (renderTarget == bitmap) {
                    setRenderTarget();
                }
                sandbox.ObjectPool.Free(bitmap);
                bitmap = null;
                screen.FatBitmap = new FatBitmap();
            }
            TilemapSprite tilemapSprite = screen.TilemapSprite;
            Sprite sprite = screen.Sprite;
            // && binds tighter than ||, so each sprite is tested on its own: if the target is the
            // tilemap shown by the tilemap sprite or the image shown by the plain sprite, it is
            // dropped before the sprites are released.
            if (tilemapSprite != null && renderTarget == tilemapSprite.Tilemap || sprite != null && renderTarget == sprite.Image) {
                setRenderTarget();
            }
            sandbox.ObjectPool.Free(tilemapSprite);
            tilemapSprite = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;
            // The reset runs even when nothing was loaded, so after this call every screen getter
            // reports NoScreen.
            screen.Mode = Mode.None;
            screen.TilemapSprite = null;
            screen.Sprite = null;
            screen.XSize = 0;
            screen.YSize = 0;
        }

        /// <summary>
        /// Walks slots 1 upward; a slot whose tilemap or image is the render target drops the
        /// target first, then both sprite objects are released and the slot returns to Mode.None.
        /// </summary>
        private void clearSprites() {
            if (sprites != null) {
                for (int i = 1; i < sprites.Length; i++) {
                    TilemapSprite tilemapSprite = sprites[i].TilemapSprite;
                    Sprite sprite = sprites[i].Sprite;
                    if (tilemapSprite != null && renderTarget == tilemapSprite.Tilemap || sprite != null && renderTarget == sprite.Image) {
                        setRenderTarget();
                    }
                    sandbox.ObjectPool.Free(tilemapSprite);
                    sprites[i].TilemapSprite = null;
                    sandbox.ObjectPool.Free(sprite);
                    sprites[i].Sprite = null;
                    sprites[i].Mode = Mode.None;
                    sprites[i].TilemapSprite = null;
                    sprites[i].Sprite = null;
                }
            }
        }


        /// <summary>
        /// Returns the view to its start state: zero border, background reset, ink, pixel mask and
        /// stipple with all 32 bits set, the first built-in brush, an empty polygon, fresh tables
        /// of BASE capacity, no screen, empty sprite slots, a new voice, and a cleared console with
        /// default attributes and cursor.
        /// </summary>
        public void ClearAll() {
            ViewBorder(0);
            ViewBorderSize(0);
            ViewBackground(0xff000000);
            ink = 0xffffffff;
            highlight = 0;
            ClearPalette();
            pixelOperator = PixelOperator.Write;
            pixelMask = 0xffffffff;
            lineStipple = 0xffffffff;
            // brushes[1] is the brush the fill commands treat as plain: while it is selected they
            // call the non-pattern fill methods.
            setBrush(brushes[01]);
            // A new 20-entry buffer matching the limit Area and AreaStep enforce.
            areaVertices = new Tuple[20];
            areaVertexCount = 0;
            areaX = 0;
            areaY = 0;
            // Reserving BASE slots in every table also frees every loaded resource and resets the
            // drawing font and tileset to the defaults.
            ClearResources();
            ClearScreen();
            ClearSprites();
            ClearVoice();
            // The console tileset is reloaded from the charset file before the console is cleared.
            TextResetTileset();
            textmap.Clear();
            textmap.Ink = 0xffffffff;
            textmap.Highlight = 0;
            textmap.Blink(false);
            textmap.Bold(false);
            textmap.Underline(false);
            // CursorShow 2 is the value TextCursorAuto sets; TextCursorShow uses 1 and
            // TextCursorHide 0.
            textmap.CursorShow = 2;
            textmap.CursorBlink = true;
            textmap.CursorColor = 0xff00ffff;
        }


        /// <summary>
        /// Every table is rebuilt with the same capacity, and each Reserve* call frees that table's
        /// contents first, so all loaded resources are lost. An invalid capacity throws from
        /// ReserveBitmaps before anything is freed.
        /// </summary>
        public void Reserve(int capacity) {
            ReserveBitmaps(capacity);
            ReserveFonts(capacity);
            ReserveTilesets(capacity);
            ReserveTilemaps(capacity);
            ReserveShaders(capacity);
            ReserveSounds(capacity);
        }


        /// <summary>
        /// Capacity 256 to 65536; 4096, for example, gives an array of 4097 entries and ids 1 to
        /// 4096. The old bitmaps are freed with events before the new array replaces the table, and
        /// targetedBitmap is cleared.
        /// </summary>
        public void ReserveBitmaps(int capacity) {
            if (capacity < MIN_RESOURCES || capacity > MAX_RESOURCES) {
                throw new BasicException(BasicError.IllegalQuantity);
            } 
            clearBitmaps();
            bitmaps = null;
            targetedBitmap = null;
            bitmaps = new FatBitmap[capacity + 1];
        }


        /// <summary>
        /// After the old fonts are released, resetFont makes the default font the drawing font
        /// again.
        /// </summary>
        public void ReserveFonts(int capacity) {
            if (capacity < MIN_RESOURCES || capacity > MAX_RESOURCES) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            clearFonts();
            fonts = null;
            fonts = new FatFont[capacity + 1];
            resetFont();
        }

        /// <summary>
        /// After the old tilesets are released, targetedTileset is cleared and resetTileset makes
        /// the default tileset the drawing tileset again.
        /// </summary>
        public void ReserveTilesets(int capacity) {
            if (capacity < MIN_RESOURCES || capacity > MAX_RESOURCES) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            clearTilesets();
            tilesets = null;
            targetedTileset = null;
            tilesets = new FatTileset[capacity + 1];
            resetTileset();
        }

        /// <summary>
        /// targetedTileset is cleared as well because a tilemap target records its own tileset
        /// there, and that tileset belongs to a tilemap being freed.
        /// </summary>
        public void ReserveTilemaps(int capacity) {
            if (capacity < MIN_RESOURCES || capacity > MAX_RESOURCES) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            clearTilemaps();
            tilemaps = null;
            targetedTilemap = null;
            tilemaps = new FatTilemap[capacity + 1];
            targetedTileset = null;
        }

        /// <summary>
        /// Same range check and rebuild as the other tables; sprites keep whatever shader they had
        /// set.
        /// </summary>
        public void ReserveShaders(int capacity) {
            if (capacity < MIN_RESOURCES || capacity > MAX_RESOURCES) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            clearShaders();
            shaders = null;
            shaders = new FatShader[capacity + 1];
        }

        /// <summary>
        /// Sounds are released through clearSounds before the new array replaces the table.
        /// </summary>
        public void ReserveSounds(int capacity) {
            if (capacity < MIN_RESOURCES || capacity > MAX_RESOURCES) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            clearSounds();
            sounds = null;
            sounds = new FatSound[capacity + 1];
        }


        /// <summary>
        /// Replaces the palette with a new 256-entry array of zeros instead of zeroing the old one.
        /// </summary>
        public void ClearPalette() {
            palette = new uint[256];
        }

        /// <summary>
        /// Hides every bound sprite from slot 1 upward; the slots stay bound, so SpriteShow can
        /// show them again.
        /// </summary>
        public void HideSprites() {
            for (int i = 1; i < sprites.Length; i++) {
                Sprite sprite = sprites[i].Sprite;
                if (sprite != null) {
                    sprite.Hide();
                }
            }
        }

        /// <summary>
        /// Stops every loaded sound without releasing it; a null table makes this a no-op.
        /// </summary>
        public void StopSounds() {
            if (sounds != null) {
                for (int i = 1; i < sounds.Length; i++) {
                    Sound sound = sounds[i].Sound;
                    if (sound != null) {
                        sound.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Releases the current voice and immediately creates a new one, so VoiceSelect and
        /// VoiceVolume settings do not survive.
        /// </summary>
        public void ClearVoice() {
            clearVoice();
            voice = sandbox.ObjectFactory.NewVoice(thisId);
        }

        /// <summary>
        /// Reserving BASE = 4096 slots per table is the default state ClearAll starts from.
        /// </summary>
        public void ClearResources() {
            Reserve(BASE);
        }

        /// <summary>
        /// Public wrapper; a screen that is already empty only has its fields reset.
        /// </summary>
        public void ClearScreen() {
            clearScreen();
        }

        /// <summary>
        /// Frees every sprite, then allocates MAX_SPRITES + 1 = 257 empty slots.
        /// </summary>
        public void ClearSprites() {
            clearSprites();
            sprites = null;
            sprites = new FatSprite[MAX_SPRITES + 1];
        }


        /// <summary>
        /// Returns the lowest id whose slot is empty, or 0 when slots 1 to Length - 1 are all used;
        /// 0 is never a valid id, so callers can test for it. With slots 1 and 2 filled and slot 3
        /// empty it returns 3.
        /// </summary>
        public int FreeBitmap() {
            for (int i = 1; i< bitmaps.Length; i++) {
                if (bitmaps[i].Bitmap == null) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same search for fonts: first empty id from 1, or 0 when the table is full.
        /// </summary>
        public int FreeFont() {
            for (int i = 1; i < fonts.Length; i++) {
                if (fonts[i].Font == null) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same search for tilesets: first empty id from 1, or 0 when the table is full.
        /// </summary>
        public int FreeTileset() {
            for (int i = 1; i < tilesets.Length; i++) {
                if (tilesets[i].Tileset == null) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same search for tilemaps: first empty id from 1, or 0 when the table is full.
        /// </summary>
        public int FreeTilemap() {
            for (int i = 1; i < tilemaps.Length; i++) {
                if (tilemaps[i].Tilemap == null) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same search for shaders: first empty id from 1, or 0 when the table is full.
        /// </summary>
        public int FreeShader() {
            for (int i = 1; i < shaders.Length; i++) {
                if (shaders[i].Shader == null) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same search for sounds: first empty id from 1, or 0 when the table is full.
        /// </summary>
        public int FreeSound() {
            for (int i = 1; i < sounds.Length; i++) {
                if (sounds[i].Sound == null) {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Emptiness is judged by Sprite alone; tilemap-mode slots also fill Sprite, with the copy
        /// SpriteBindTilemap makes, so they count as used.
        /// </summary>
        public int FreeSprite() {
            for (int i = 1; i < sprites.Length; i++) {
                if (sprites[i].Sprite == null) {
                    return i;
                }
            }
            return 0;
        }


        /// <summary>
        /// Clears every target at once; bitmap, tilemap and tile commands then throw until a
        /// Target* or Screen* call chooses a new one.
        /// </summary>
        private void setRenderTarget() {
            renderTarget = null;
            targetedBitmap = null;
            targetedTilemap = null;
            targetedTileset = null;
        }

        /// <summary>
        /// Makes the bitmap the target and pushes the view's whole drawing state into it, so
        /// switching targets carries ink, pixel operator, mask, stipple, brush, font and tileset
        /// along. targetedTileset is cleared, so Char and tile edits need TargetTileset afterwards.
        /// </summary>
        private void setRenderTarget(Bitmap bitmap) {
            renderTarget = bitmap;
            bitmap.Ink = ink;
            bitmap.PixelOperator = pixelOperator;
            bitmap.PixelMask = pixelMask;
            bitmap.LineStipple = lineStipple;
            bitmap.SetPattern(brush);
            bitmap.SetFont(font);
            bitmap.SetTileset(tileset);
            targetedBitmap = bitmap;
            targetedTilemap = null;
            targetedTileset = null;
        }


        /// <summary>
        /// Tilemaps receive only ink and highlight. The tilemap's own tileset becomes
        /// targetedTileset, so tile edits after TargetTilemap change the tiles that map draws with.
        /// </summary>
        private void setRenderTarget(Tilemap tilemap) {
            renderTarget = tilemap;
            tilemap.Ink = ink;
            tilemap.Highlight = highlight;
            targetedBitmap = null;
            targetedTilemap = tilemap;
            targetedTileset = tilemap.Tileset;
        }

        /// <summary>
        /// Changes only the tileset the tile commands edit; renderTarget and the other targeted
        /// fields stay as they are.
        /// </summary>
        private void setRenderTarget(Tileset tileset) {
            targetedTileset = tileset;
        }

        /// <summary>
        /// Throws NoBrush on null before releasing anything. Passing the brush already held is a
        /// no-op; otherwise the held pool copy is released, a pool copy of the new brush is kept,
        /// and a bitmap target's pattern is updated.
        /// </summary>
        private void setBrush(Bitmap brush) {
            if (brush == null) {
                throw new BasicException(BasicError.NoBrush);
            }
            if (this.brush != brush) {
                sandbox.ObjectPool.Free(this.brush);
                this.brush = null;
                this.brush = sandbox.ObjectPool.Copy(brush) as Bitmap;
                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.SetPattern(brush);
                }
            }
        }


        /// <summary>
        /// Same steps as setBrush for the drawing font; only a bitmap target is updated, since
        /// tilemaps take no font.
        /// </summary>
        private void setFont(Font font) {
            if (font == null) {
                throw new BasicException(BasicError.NoFont);
            }
            if (this.font != font) {
                sandbox.ObjectPool.Free(this.font);
                this.font = null;
                this.font = sandbox.ObjectPool.Copy(font) as Font;
                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.SetFont(font);
                }
            }
        }

        /// <summary>
        /// Same steps as setBrush for the drawing tileset; only a bitmap target is updated here.
        /// </summary>
        private void setTileset(Tileset tileset) {
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            if (this.tileset != tileset) {
                sandbox.ObjectPool.Free(this.tileset);
                this.tileset = null;
                this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.SetTileset(tileset);
                }
            }
        }


        /// <summary>
        /// Fills indices 1 to 32 and leaves index 0 null: brush 2 is drawn in code, the others are
        /// loaded from Brushes/Brush-N.png under the assets path, so brush 5 comes from
        /// Brush-5.png.
        /// </summary>
        private void loadBrushes() {
            brushes = new Bitmap[33];
            for (int i = 1; i <= 32; i++) {
                Bitmap bitmap;
                if (i == 2) {
                    bitmap = sandbox.ObjectFactory.NewBitmap(32, 32, thisId);
                    int j = 0;
                    // fill toggles at every multiple of 8 in both loops. Four toggles per row
                    // leave it unchanged, so rows 0 to 7 fill pixels 0-7 and 16-23 and rows 8 to
                    // 15 fill 8-15 and 24-31, an 8-pixel checkerboard over 32x32. j is the linear
                    // pixel index k * 32 + h.
                    bool fill = true;
                    for (int k = 0; k < 32; k++) {
                        if ((k % 8) == 0) {
                            fill = !fill;
                        }
                        for (int h = 0; h< 32; h++) {
                            if ((h % 8) == 0) {
                                fill = !fill;
                            }
                            if (fill) {
                                bitmap.FastPoke(j, 0xffffffff);
                            }
                            j++;
                        }
                    }
                }
                else {
                    string fileName = "Brush-" + i + ".png";
                    string path = Program.AssetsPath + @"Brushes/" + fileName;
                    bitmap = sandbox.ObjectFactory.NewBitmap(path, thisId);
                }
                brushes[i] = bitmap;
            }
        }

        /// <summary>
        /// Releases the 32 built-in brushes; shutdown calls it after releasing the held brush copy.
        /// </summary>
        private void clearBrushes() {
            for (int i = 1; i <= 32; i++) {
                Bitmap brush = brushes[i];
                sandbox.ObjectPool.Free(brush);
                brush = null;
                brushes[i] = null;
            }
        }

        /// <summary>
        /// Throws NoFont if the default font failed to load; ReserveFonts and Constructor depend on
        /// this.
        /// </summary>
        private void resetFont() {
            setFont(defaultFont);
        }

        /// <summary>
        /// Throws NoTileset if the default tileset failed to load; ReserveTilesets and Constructor
        /// depend on this.
        /// </summary>
        private void resetTileset() {
            setTileset(defaultTileset);
        }

        /// <summary>
        /// Fallbacks used when freeing: a blank 256x256 bitmap for bitmap sprites, the default font
        /// and tileset for bitmaps and tilemaps, a 40x25 tilemap for tilemap sprites, and the
        /// default shader for sprites.
        /// </summary>
        private void loadDefaultResources() {
            defaultBitmap = sandbox.ObjectFactory.NewBitmap(256, 256, thisId);
            defaultFont = sandbox.GetResourceFont("Sans",15, FontFamily.Style.Regular);
            defaultTileset = sandbox.GetResourceTileset("C64");
            defaultTilemap = sandbox.ObjectFactory.NewTilemap(40, 25, defaultTileset, thisId);
            defaultShader = sandbox.GetResourceShader("Default");
        }


        // == Graphic commands ==

        public void ResetBorderBackgroundColors() {
            // Restores the border and background colors computed in Constructor and removes the
            // border.
            ViewBorder(defaultBorder);
            ViewBorderSize(0);
            ViewBackground(defaultBackground);
        }


        public void ViewBorder(uint ink) {
            SetBorderColor(ink);
        }


        /// <summary>
        /// Util.Max of 1280 and 800 is 1280, so sizes from 0 to 640 are accepted; anything else
        /// throws IllegalQuantity and leaves borderSize unchanged.
        /// </summary>
        public void ViewBorderSize(int size) {
            int largestMaxSize = Util.Max(new int[] { 1280, 800 });
            if (size < 0 || size > largestMaxSize / 2) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            borderSize = size;
        }


        public void ViewBackground(uint ink) {
            SetBackgroundColor(ink);
        }

        
        /// <summary>
        /// Sets ink everywhere at once: the view's default, the console, and the current target.
        /// Tilemap is tested first; renderTarget holds at most one object, so only one branch can
        /// apply.
        /// </summary>
        public void ViewInk(uint ink) {
            this.ink = ink;
            textmap.Ink = ink;
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap != null) {
                tilemap.Ink = ink;
            }
            else {
                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.Ink = ink;
                }
            }
        }

        /// <summary>
        /// Bitmap targets are not given the highlight; only the console and a tilemap target
        /// receive it, besides the view's own field.
        /// </summary>
        public void ViewHighlight(uint highlight) {
            this.highlight = highlight;
            textmap.Highlight = highlight;
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap != null) {
                tilemap.Highlight = highlight;
            }
        }
        /// <summary>
        /// Tells apart no screen at all (NoScreen) from a screen of the other kind (NoBitmap).
        /// </summary>
        private Bitmap getScreenBitmap() {
            if (screen.Mode == Mode.None){
                throw new BasicException(BasicError.NoScreen);
            }
            Bitmap bitmap = screen.FatBitmap.Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap;
        }

        
        /// <summary>
        /// Tells apart no screen at all (NoScreen) from a bitmap screen (NoTilemap).
        /// </summary>
        private Tilemap getScreenTilemap() {
            if (screen.Mode == Mode.None) {
                throw new BasicException(BasicError.NoScreen);
            }
            Tilemap tilemap = screen.FatTilemap.Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            return tilemap;
        }


        /// <summary>
        /// Returns the Mode value as an int: 0 none, 1 bitmap, 2 tilemap.
        /// </summary>
        public int ScreenGetMode() {
            return (int)screen.Mode;
        }

        /// <summary>
        /// Checks the bitmap first and falls back to the tilemap, so it works in both modes; with
        /// neither present it throws NoBitmap.
        /// </summary>
        public int ScreenGetWidth() {
            if (screen.Mode == Mode.None) {
                throw new BasicException(BasicError.NoScreen);
            }
            Bitmap bitmap = screen.FatBitmap.Bitmap;
            if (bitmap != null){
                return bitmap.Width;
            }
            Tilemap tilemap = screen.FatTilemap.Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return tilemap.Width;
        }

        /// <summary>
        /// Same bitmap-then-tilemap lookup as ScreenGetWidth, for the height.
        /// </summary>
        public int ScreenGetHeight() {
            if (screen.Mode == Mode.None) {
                throw new BasicException(BasicError.NoScreen);
            }
            Bitmap bitmap = screen.FatBitmap.Bitmap;
            if (bitmap != null) {
                return bitmap.Height;
            }
            Tilemap tilemap = screen.FatTilemap.Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return tilemap.Height;
        }

        /// <summary>
        /// Columns and rows exist only in tilemap mode; a bitmap screen throws NoTilemap through
        /// getScreenTilemap.
        /// </summary>
        public int ScreenGetColumns() {
            return getScreenTilemap().Columns;
        }

        public int ScreenGetRows() {
            return getScreenTilemap().Rows;
        }

        /// <summary>
        /// Error codes follow the mode: a bitmap-mode screen without a bitmap throws NoBitmap, a
        /// tilemap-mode one NoTilemap. The default branch returns 0 for a value outside the three
        /// Mode members.
        /// </summary>
        public int ScreenGetSize() {
            switch (screen.Mode) {
                case Mode.None:
                    throw new BasicException(BasicError.NoScreen);
                case Mode.Bitmap:
                    Bitmap bitmap = screen.FatBitmap.Bitmap;
                    if (bitmap == null) {
                        throw new BasicException(BasicError.NoBitmap);
                    }
                    return bitmap.Size;
                case Mode.Tilemap:
                    Tilemap tilemap = screen.FatTilemap.Tilemap;
                    if (tilemap == null) {
                        throw new BasicException(BasicError.NoTilemap);
                    }
                    return tilemap.Size;
                default:
                    return 0;
            }

        }

        /// <summary>
        /// Scroll offset of the screen image; error codes follow ScreenGetSize.
        /// </summary>
        public int ScreenGetSCX() {
            switch (screen.Mode) {
                case Mode.None:
                    throw new BasicException(BasicError.NoScreen);
                case Mode.Bitmap:
                    Bitmap bitmap = screen.FatBitmap.Bitmap;
                    if (bitmap == null) {
                        throw new BasicException(BasicError.NoBitmap);
                    }
                    return bitmap.SCX;
                case Mode.Tilemap:
                    Tilemap tilemap = screen.FatTilemap.Tilemap;
                    if (tilemap == null) {
                        throw new BasicException(BasicError.NoTilemap);
                    }
                    return tilemap.SCX;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Scroll offset on the other axis; error codes follow ScreenGetSize.
        /// </summary>
        public int ScreenGetSCY() {
            switch (screen.Mode) {
                case Mode.None:
                    throw new BasicException(BasicError.NoScreen);
                case Mode.Bitmap:
                    Bitmap bitmap = screen.FatBitmap.Bitmap;
                    if (bitmap == null) {
                        throw new BasicException(BasicError.NoBitmap);
                    }
                    return bitmap.SCY;
                case Mode.Tilemap:
                    Tilemap tilemap = screen.FatTilemap.Tilemap;
                    if (tilemap == null) {
                        throw new BasicException(BasicError.NoTilemap);
                    }
                    return tilemap.SCY;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Presets: 0 removes the screen, 1 to 3 create stretched tilemaps of 40x25, 80x50 and
        /// 160x100 cells, 4 to 6 stretched bitmaps of 320x200, 640x400 and 1280x800 pixels; any
        /// other value throws IllegalQuantity.
        /// </summary>
        public void ScreenMode(int mode) {
            switch (mode) {
                case 0:
                    clearScreen();
                    break;
                case 1:
                    ScreenTilemap(40, 25, Fit.Stretch);
                    break;
                case 2:
                    ScreenTilemap(80, 50, Fit.Stretch);
                    break;
                case 3:
                    ScreenTilemap(160, 100, Fit.Stretch);
                    break;
                case 4:
                    ScreenBitmap(320, 200, Fit.Stretch);
                    break;
                case 5:
                    ScreenBitmap(640, 400, Fit.Stretch);
                    break;
                case 6:
                    ScreenBitmap(1280, 800, Fit.Stretch);
                    break;
                default:
                    throw new BasicException(BasicError.IllegalQuantity);
            }
        }

        /// <summary>
        /// The bitmap is stored in the screen and later released by clearScreen. The old screen is
        /// cleared first, a sprite shows the bitmap, the bitmap becomes the render target, and the
        /// scale comes from the view size and fit; xSize and ySize survive only for Center and
        /// XYSize.
        /// </summary>
        public void ScreenBitmap(Bitmap bitmap, Fit fit = Fit.Stretch, double xSize = 1.0, double ySize = 1.0) {
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            FatBitmap fatBitmap = new FatBitmap { Bitmap = bitmap };
            clearScreen();
            Sprite sprite = screen.Sprite;
            if (sprite == null) {
                sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
                sprite.Show();
                screen.Mode = Mode.Bitmap;
                screen.FatTilemap = new FatTilemap();
                screen.FatBitmap = fatBitmap;
                screen.TilemapSprite = null;
                screen.Sprite = sprite;
                screen.XSize = 1.0;
                screen.YSize = 1.0;
            }
            else {
                sprite.SetImage(bitmap);
                screen.FatBitmap = fatBitmap;
            }
            // Drawing commands reach the new screen at once, carrying the current ink, brush and
            // font.
            setRenderTarget(bitmap);
            int imageWidth = bitmap.Width;
            int imageHeight = bitmap.Height;
            // Ratios of view to image size: a 1280x800 view and a 640x200 bitmap give xRatio 2 and
            // yRatio 4, so Stretch scales 2 by 4, Fill 4 by 4 and Fit 2 by 2.
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = imageWidth;
            int textureCoordinateHeight = imageHeight;
            switch (fit) {
                case Fit.Stretch:
                    xSize = xRatio;
                    ySize = yRatio;
                    break;
                case Fit.Fill:
                    xSize = maxRatio;
                    ySize = maxRatio;
                    break;
                case Fit.Fit:
                    xSize = minRatio;
                    ySize = minRatio;
                    break;
                // Tile keeps the sprite size at 1 and passes the ratios and the view size to
                // SetTextureCoordinates instead.
                case Fit.Tile:
                    xScale = (float)xRatio;
                    yScale = (float)yRatio;
                    textureCoordinateWidth = width;
                    textureCoordinateHeight = height;
                    break;
                case Fit.Center:
                case Fit.XYSize:
                    break;
                default:
                    throw new BasicException(BasicError.IllegalQuantity);
            }
            // Placed at the view centre with rotation reset; integer division drops the half pixel
            // on odd sizes, so width 1279 gives x 639.
            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0f, 0f, xScale, yScale, textureCoordinateWidth, textureCoordinateHeight);
            // The applied sizes are recorded so ScreenGetSize-style callers and later code can
            // read the scale the fit produced.
            screen.XSize = xSize;
            screen.YSize = ySize;
            // Id 0 tells listeners the screen, not a table slot, gained a bitmap.
            BroadcastEvent("bitmapInsert", 0.ToString());
        }

        
        /// <summary>
        /// Sizes from 1 up to Graphics.MaxTextureSize on each axis; the new bitmap is handed to
        /// ScreenBitmap(Bitmap), which stores it in the screen.
        /// </summary>
        public void ScreenBitmap(int width, int height, Fit fit = Fit.Stretch, double xSize = 1.0, double ySize = 1.0) {
            if (width < 1 || height < 1) {
                throw new BasicException(BasicError.TooSmall);
            }
            else if (width > Graphics.MaxTextureSize || height > Graphics.MaxTextureSize) {
                throw new BasicException(BasicError.TooBig);
            }
            Bitmap bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
            ScreenBitmap (bitmap, fit , xSize, ySize);
        }

        /// <summary>
        /// Mirrors ScreenBitmap for a tilemap: the screen gets a tilemap sprite, Sprite holds a
        /// pool copy of it, the tilemap becomes the render target, and the scale is computed from
        /// the image the tilemap sprite exposes.
        /// </summary>
        public void ScreenTilemap(Tilemap tilemap, Fit fit = Fit.Stretch, double xSize = 1.0, double ySize = 1.0) {
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            FatTilemap fatTilemap = new FatTilemap { Tilemap = tilemap };
            clearScreen();
            TilemapSprite tilemapSprite = screen.TilemapSprite;
            if (tilemapSprite == null) {
                tilemapSprite = sandbox.ObjectFactory.NewTilemapSprite(tilemap, thisId);
                tilemapSprite.Show();
                screen.Mode = Mode.Tilemap;
                screen.FatTilemap = fatTilemap;
                screen.FatBitmap = new FatBitmap();
                screen.TilemapSprite = tilemapSprite;
                screen.Sprite = sandbox.ObjectPool.Copy(tilemapSprite) as Sprite;
                screen.XSize = 1.0;
                screen.YSize = 1.0;
            }
            else {
                tilemapSprite.SetTilemap(tilemap);
                screen.FatTilemap = fatTilemap;
            }
            setRenderTarget(tilemap);
            // The ratios use the width and height of the tilemap sprite's Image, read here as a
            // Bitmap.
            Bitmap image = (tilemapSprite.Image as Bitmap);
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = imageWidth;
            int textureCoordinateHeight = imageHeight;
            switch (fit) {
                case Fit.Stretch:
                    xSize = xRatio;
                    ySize = yRatio;
                    break;
                case Fit.Fill:
                    xSize = maxRatio;
                    ySize = maxRatio;
                    break;
                case Fit.Fit:
                    xSize = minRatio;
                    ySize = minRatio;
                    break;
                case Fit.Tile:
                    xScale = (float)xRatio;
                    yScale = (float)yRatio;
                    textureCoordinateWidth = width;
                    textureCoordinateHeight = height;
                    break;
                case Fit.Center:
                case Fit.XYSize:
                    break;
                default:
                    throw new BasicException(BasicError.IllegalQuantity);
            }
            tilemapSprite.Move(width / 2, height / 2);
            tilemapSprite.Scale(xSize, ySize);
            tilemapSprite.Rotate(0.0);
            tilemapSprite.SetTextureCoordinates(0f, 0f, xScale, yScale, textureCoordinateWidth, textureCoordinateHeight);
            screen.XSize = xSize;
            screen.YSize = ySize;
            // Id 0 tells listeners the screen, not a table slot, gained a tilemap.
            BroadcastEvent("tilemapInsert", 0.ToString());
        }


        /// <summary>
        /// Up to 256 cells each way. The tileset reference taken from the resource manager is
        /// released once the tilemap has been built and installed.
        /// </summary>
        public void ScreenTilemap(int columns, int rows, Fit fit = Fit.Stretch, double xSize = 1.0, double ySize = 1.0) {
            if (columns < 1 || rows < 1) {
                throw new BasicException(BasicError.TooSmall);
            }
            else if (columns > 256 || rows > 256) {
                throw new BasicException(BasicError.TooBig);
            }
            Tileset tileset = sandbox.ResourceManager.LoadC64Tileset(thisId);
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            Tilemap tilemap = sandbox.ObjectFactory.NewTilemap(columns, rows, tileset, thisId);
            ScreenTilemap(tilemap, fit, xSize, ySize);
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }


        /// <summary>
        /// Like the overload above but uses a loaded tileset slot, whose id must be 1 to Length - 1
        /// and not empty; the slot keeps its tileset.
        /// </summary>
        public void ScreenTilemap(int columns, int rows, int tilesetId, Fit fit = Fit.Stretch, double xSize = 1.0, double ySize = 1.0) {
            if (columns < 1 || rows < 1) {
                throw new BasicException(BasicError.TooSmall);
            }
            else if (columns > 256 || rows > 256) {
                throw new BasicException(BasicError.TooBig);
            }
            else if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset resourceTileset = tilesets[tilesetId].Tileset;
            if (resourceTileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            sandbox.ObjectPool.Copy(resourceTileset);
            Tilemap tilemap = sandbox.ObjectFactory.NewTilemap(columns, rows, resourceTileset, thisId);
            ScreenTilemap(tilemap, fit, xSize, ySize);
            sandbox.ObjectPool.Free(resourceTileset);
            resourceTileset = null;
        }


        /// <summary>
        /// Chooses by extension: a path ending in .ltm (case-sensitive) becomes a tilemap screen;
        /// anything else is read as an image, turned into a bitmap and shown with Fit by default.
        /// The intermediate image is released after the bitmap is made.
        /// </summary>
        public void ScreenLoad(string path, Fit fit = Fit.Fit, double xSize = 1.0, double ySize = 1.0) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            if (path.EndsWith(".ltm")) {
                Tilemap tilemap = sandbox.ObjectFactory.NewTilemap(path, thisId);
                ScreenTilemap(tilemap, fit, xSize, ySize);
                return;
            }
            Image image = sandbox.ObjectFactory.NewImage(path, thisId);
            Bitmap bitmap = sandbox.ObjectFactory.NewBitmap(image, thisId);
            ScreenBitmap(bitmap, fit, xSize, ySize);
            sandbox.ObjectPool.Free(image);
            image = null;
        }

        /// <summary>
        /// Chooses by extension like ScreenLoad: an .ltm name needs a tilemap screen (NoTilemap
        /// otherwise) and any other name needs a bitmap screen (NoBitmap otherwise).
        /// </summary>
        public void ScreenSave(string path) {
            if (path.EndsWith(".ltm")){
                Tilemap tilemap = screen.FatTilemap.Tilemap;
                if (tilemap == null) {
                    throw new BasicException(BasicError.NoTilemap);
                }
                tilemap.SaveFileAs(path);
                return;
            }
            Bitmap bitmap = screen.FatBitmap.Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.SaveFileAs(path);
        }

        /// <summary>
        /// Same as clearScreen; also drops the render target if it belonged to the screen.
        /// </summary>
        public void ScreenFree() {
            clearScreen();
        }


        /// <summary>
        /// Re-targets the screen after drawing elsewhere, pushing the current drawing state into
        /// it; Mode.None throws NoScreen.
        /// </summary>
        public void TargetScreen() {
            Mode mode = screen.Mode;
            switch (mode) {
                case Mode.Bitmap:
                    Bitmap bitmap = screen.FatBitmap.Bitmap;
                    setRenderTarget(bitmap);
                    break;
                case Mode.Tilemap:
                    Tilemap tilemap = screen.FatTilemap.Tilemap;
                    setRenderTarget(tilemap);
                    break;
                default:
                    throw new BasicException(BasicError.NoScreen);
            }
        }


        /// <summary>
        /// Valid ids are 1 to Length - 1 of the current table; an empty slot throws NoBitmap and
        /// leaves the target as it was.
        /// </summary>
        public void TargetBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            setRenderTarget(bitmap);
        }


        /// <summary>
        /// Same checks as TargetBitmap; the tilemap's tileset also becomes the tile-editing target.
        /// </summary>
        public void TargetTilemap(int tilemapId) {
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tilemap tilemap = tilemaps[tilemapId].Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            setRenderTarget(tilemap);
        }

        /// <summary>
        /// Id 0 is accepted here as the console's tileset, unlike the other Target* commands, which
        /// reject 0.
        /// </summary>
        public void TargetTileset(int tilesetId) {
            if (tilesetId == 0){
                TargetTextmapTileset();
                return;
            }
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            setRenderTarget(tileset);
        }


        /// <summary>
        /// Only targetedTileset changes, so the current bitmap or tilemap target stays in place for
        /// drawing.
        /// </summary>
        public void TargetTextmapTileset() {
            Tileset tileset = textmap.Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            setRenderTarget(tileset);
        }


        /// <summary>
        /// Works on either kind of target; with no target it throws NoBitmap.
        /// </summary>
        public void SingleBuffer() {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap != null) {
                tilemap.SingleBuffer();
                return;
            }
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                bitmap.SingleBuffer();
                return;
            }
            throw new BasicException(BasicError.NoBitmap);
        }


        /// <summary>
        /// Works on either kind of target; with no target it throws NoBitmap.
        /// </summary>
        public void DoubleBuffer() {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap != null) {
                tilemap.DoubleBuffer();
                return;
            }
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                bitmap.DoubleBuffer();
                return;
            }
            throw new BasicException(BasicError.NoBitmap);
        }


        /// <summary>
        /// Needs DoubleBuffer on the same target first, otherwise SingleBuffer is thrown;
        /// clearScreen is passed through to the target's swap.
        /// </summary>
        public void SwapBuffers(bool clearScreen = true) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap != null) {
                if (!tilemap.DoubleBuffered) {
                    throw new BasicException(BasicError.SingleBuffer);
                }
                tilemap.SwapBuffers(clearScreen);
                return;
            }
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                if (!bitmap.DoubleBuffered) {
                    throw new BasicException(BasicError.SingleBuffer);
                }
                bitmap.SwapBuffers(clearScreen);
                return;
            }
            throw new BasicException(BasicError.NoBitmap);
        }


        /// <summary>
        /// Clears to 0, not to the ink or the view background.
        /// </summary>
        public void ClearBitmap() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Clear(0);
        }


        public void Clip(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Clip(x1, y1, x2, y2);
        }


        /// <summary>
        /// Needs a bitmap target. The value is also kept in the view, so later
        /// setRenderTarget(Bitmap) calls hand it to other bitmaps; SetPixelMask and SetLineStipple
        /// follow the same rule.
        /// </summary>
        public void SetPixelOperator(PixelOperator pixelOperator) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            this.pixelOperator = pixelOperator;
            bitmap.PixelOperator = pixelOperator;
        }


        public void SetPixelMask(uint pixelMask) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            this.pixelMask = pixelMask;
            bitmap.PixelMask = pixelMask;
        }


        public void SetLineStipple(uint lineStipple) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            this.lineStipple = lineStipple;
            bitmap.LineStipple = lineStipple;
        }


        /// <summary>
        /// The target kind is checked before the id, so with no bitmap target even a valid font id
        /// throws NoBitmap.
        /// </summary>
        public void SetFont(int fontId) {
            if (!(renderTarget is Bitmap)) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Font font = fonts[fontId].Font;
            if (font == null) {
                throw new BasicException(BasicError.NoFont);
            }
            setFont(font);
        }


        /// <summary>
        /// Same order of checks as SetFont; the chosen tileset is the one BlitTile and BlitTiles
        /// stamp from.
        /// </summary>
        public void SetTileset(int tilesetId) {
            if (!(renderTarget is Bitmap)) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            setTileset(tileset);
        }


        /// <summary>
        /// index is a linear pixel index into the target bitmap, as is the one Peek takes.
        /// </summary>
        public void Poke(int index, uint color) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Poke(index, color);
        }


        public uint Peek(int index) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap.Peek(index);
        }


        public void SwapPixels(uint oldColor, uint newColor) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.SwapPixels(oldColor, newColor);
        }


        public void SwapPixels(uint oldColor, uint newColor, int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.SwapPixels(oldColor, newColor, x1, y1, x2, y2);
        }


        public void Plot(int x, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Plot(x, y);
        }


        public uint Point(int x, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap.Point(x, y);
        }


        /// <summary>
        /// Takes fractional coordinates, unlike Point, which takes whole pixels.
        /// </summary>
        public uint Sample(double x, double y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap.Sample(x, y);
        }


        public bool PixelCollision(uint src, uint dst) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap.PixelCollision(src, dst);
        }


        public void HLine(int x1, int x2, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.HLine(x1, x2, y);
        }


        public void VLine(int x, int y1, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.VLine(x, y1, y2);
        }


        public void Line(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Line(x1, y1, x2, y2);
        }


        public void SmoothLine(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.SmoothLine(x1, y1, x2, y2);
        }


        /// <summary>
        /// Ids 1 to 32, the built-in brushes loaded in Constructor; brushes[1] is the one the fills
        /// treat as plain.
        /// </summary>
        public void Brush(int brushId) {
            if (brushId < 1 || brushId >= brushes.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap brush = brushes[brushId];
            if (brush == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            setBrush(brush);
        }


        /// <summary>
        /// Any loaded bitmap can serve as a brush; setBrush keeps its own pool copy of it.
        /// </summary>
        public void BrushBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap brush = bitmaps[bitmapId].Bitmap;
            if (brush == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            setBrush(brush);
        }


        /// <summary>
        /// With the plain brush the bitmap is filled with the color directly. With a pattern brush
        /// the ink is swapped for the color, a pattern fill covers 0,0 to Width-1,Height-1, and the
        /// previous ink is put back.
        /// </summary>
        public void Fill(uint color) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (brush == brushes[1]) {
                bitmap.Fill(color);
                return;
            }
            uint currentInk = bitmap.Ink;
            bitmap.Ink = color;
            bitmap.RectanglePatternFill(0, 0, bitmap.Width - 1, bitmap.Height - 1);
            bitmap.Ink = currentInk;
        }


        /// <summary>
        /// Like Fill but with the target's current ink, so nothing needs restoring afterwards.
        /// </summary>
        public void FillInk() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (brush == brushes[1]) {
                bitmap.Fill(bitmap.Ink);
                return;
            }
            bitmap.RectanglePatternFill(0, 0, bitmap.Width - 1, bitmap.Height - 1);
        }


        /// <summary>
        /// Draws the outline unless filled; filled triangles take the plain or pattern path
        /// depending on the brush, like the other shapes.
        /// </summary>
        public void Strip(int x1, int y1, int x2, int y2, int x3, int y3, bool filled = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (!filled) {
                bitmap.Triangle(x1, y1, x2, y2, x3, y3);
                return;
            }
            if (brush == brushes[1]) {
                bitmap.TriangleFill(x1, y1, x2, y2, x3, y3);
                return;
            }
            bitmap.TrianglePatternFill(x1, y1, x2, y2, x3, y3);
        }


        /// <summary>
        /// Outline by default; a filled rectangle uses the plain or pattern fill depending on
        /// whether brushes[1] is selected.
        /// </summary>
        public void Rect(int x1, int y1, int x2, int y2, bool filled = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (!filled) {
                bitmap.Rectangle(x1, y1, x2, y2);
                return;
            }
            if (brush == brushes[1]) {
                bitmap.RectangleFill(x1, y1, x2, y2);
                return;
            }
            bitmap.RectanglePatternFill(x1, y1, x2, y2);
        }


        /// <summary>
        /// Forgets collected vertices without drawing; the buffer itself is reused.
        /// </summary>
        public void AreaClr() {
            areaVertexCount = 0;
            areaX = 0;
            areaY = 0;
        }


        /// <summary>
        /// Appends an absolute vertex; the 21st call before AreaFill or AreaClr throws
        /// StackOverflow.
        /// </summary>
        public void Area(int x, int y) {
            if (!(renderTarget is Bitmap)) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (areaVertexCount >= 20) {
                throw new BasicException(BasicError.StackOverflow);
            }
            areaVertices[areaVertexCount] = new Tuple(x, y);
            areaVertexCount++;
            areaX = x;
            areaY = y;
        }


        /// <summary>
        /// Appends a vertex relative to the last one: after Area(10,10), AreaStep(5,0) adds (15,10)
        /// and AreaStep(0,5) then adds (15,15). With no earlier vertex the offsets count from
        /// (0,0).
        /// </summary>
        public void AreaStep(int x, int y) {
            if (!(renderTarget is Bitmap)) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (areaVertexCount >= 20) {
                throw new BasicException(BasicError.StackOverflow);
            }
            areaVertices[areaVertexCount] = new Tuple(areaX + x, areaY + y);
            areaVertexCount++;
            areaX += x;
            areaY += y;
        }


        /// <summary>
        /// Fills the polygon formed by the collected vertices with the plain or pattern fill, then
        /// empties the list, so a second AreaFill with no new vertices passes a count of 0.
        /// </summary>
        public void AreaFill() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (brush == brushes[1]) {
                bitmap.PolygonFill(areaVertices, areaVertexCount);
            }
            else {
                bitmap.PolygonPatternFill(areaVertices, areaVertexCount);
            }
            areaVertexCount = 0;
            areaX = 0;
            areaY = 0;
        }


        /// <summary>
        /// Outline unless filled; filled circles follow the same brush rule as Rect.
        /// </summary>
        public void Circle(int cx, int cy, int radius, bool filled = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (!filled) {
                bitmap.Circle(cx, cy, radius);
                return;
            }
            if (brush == brushes[1]) {
                bitmap.CircleFill(cx, cy, radius);
                return;
            }
            bitmap.CirclePatternFill(cx, cy, radius);
        }
        

        /// <summary>
        /// Outline unless filled; filled ellipses follow the same brush rule as Rect.
        /// </summary>
        public void Ellipse(int cx, int cy, int xRadius, int yRadius, bool filled = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (!filled) {
                bitmap.Ellipse(cx, cy, xRadius, yRadius);
                return;
            }
            if (brush == brushes[1]) {
                bitmap.EllipseFill(cx, cy, xRadius, yRadius);
                return;
            }
            bitmap.EllipsePatternFill(cx, cy, xRadius, yRadius);
        }


        /// <summary>
        /// Angles and the interval are passed through unchanged to the bitmap.
        /// </summary>
        public void Arc(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle, double interval) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Arc(cx, cy, xRadius, yRadius, startAngle, endAngle, interval);
        }


        public void RadialLine(int x, int y, int xRadius, int yRadius, double angle) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.RadialLine(x, y, xRadius, yRadius, angle);
        }


        /// <summary>
        /// Outline unless filled; filled slices follow the same brush rule as Rect.
        /// </summary>
        public void Slice(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle, bool filled = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (!filled) {
                bitmap.Slice(cx, cy, xRadius, yRadius, startAngle, endAngle);
                return;
            }
            if (brush == brushes[1]) {
                bitmap.SliceFill(cx, cy, xRadius, yRadius, startAngle, endAngle);
                return;
            }
            bitmap.SlicePatternFill(cx, cy, xRadius, yRadius, startAngle, endAngle);
        }


        public void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.BezierCurve(x0, y0, x1, y1, x2, y2, x3, y3);
        }


        /// <summary>
        /// With the plain brush the region is flooded with ink, otherwise with the pattern.
        /// </summary>
        public void FloodFill(int x, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (brush == brushes[1]) {
                bitmap.FloodFill(x, y);
                return;
            }
            bitmap.FloodPatternFill(x, y);
        }


        /// <summary>
        /// Text is drawn with the font setRenderTarget or SetFont gave the bitmap, aligned to x and
        /// y as requested.
        /// </summary>
        public void Print(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Print(x, y, text, hAlign, vAlign);
        }


        /// <summary>
        /// Returns the region in the string form Bitmap.Copy produces.
        /// </summary>
        public string Copy(int x1, int y1, int x2, int y2){
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap.Copy(x1, y1, x2, y2);
        }


        public void Paste(int x, int y, string data, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Paste(x, y, data, hAlign, vAlign);
        }


        /// <summary>
        /// The local named renderTarget shadows the field and holds it cast to Bitmap; the source
        /// must be a loaded slot.
        /// </summary>
        public void BlitBitmap(int x, int y, int bitmapId, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap renderTarget = this.renderTarget as Bitmap;
            if (renderTarget == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            renderTarget.StampImage(x, y, bitmap, hAlign, vAlign);
        }


        public void BlitBitmap(int x, int y, int bitmapId, int x1, int y1, int x2, int y2, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap renderTarget = this.renderTarget as Bitmap;
            if (renderTarget == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            renderTarget.StampImage(x, y, bitmap, x1, y1, x2, y2, hAlign, vAlign);
        }


        /// <summary>
        /// The name must be a subtexture of the source, as loaded by BitmapLoadSheet; otherwise
        /// SubtextureNotFound carries the name.
        /// </summary>
        public void BlitBitmap(int x, int y, int bitmapId, string name, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap renderTarget = this.renderTarget as Bitmap;
            if (renderTarget == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (!bitmap.HasSubTexture(name)) {
                throw new BasicException(BasicError.SubtextureNotFound, name);
            }
            renderTarget.StampImage(x, y, bitmap, name, hAlign, vAlign);
        }


        /// <summary>
        /// Stamps from the tileset given to the target bitmap by setRenderTarget or SetTileset.
        /// </summary>
        public void BlitTile(int x, int y, int tile, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.StampTile(x, y, tile, hAlign, vAlign);
        }


        public void BlitTiles(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.StampTiles(x, y, text,  hAlign, vAlign);
        }


        /// <summary>
        /// Stamps a whole loaded tilemap onto the bitmap target.
        /// </summary>
        public void BlitTilemap(int x, int y, int tilemapId, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap renderTarget = this.renderTarget as Bitmap;
            if (renderTarget == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tilemap tilemap = tilemaps[tilemapId].Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            renderTarget.StampTilemap(x, y, tilemap, hAlign, vAlign);
        }

        
        /// <summary>
        /// Sets the bitmap's scroll offsets to absolute values.
        /// </summary>
        public void ShiftBitmap(int scx, int scy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Shift(scx, scy);
        }


        /// <summary>
        /// Adds to the current offsets: SCX 10 with dx -3 shifts to 7.
        /// </summary>
        public void ShiftBitmapRelative(int dx, int dy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            int scx = bitmap.SCX + dx;
            int scy = bitmap.SCY + dy;
            bitmap.Shift(scx, scy);
        }


        public void RollBitmap(ScrollDirection scrollDirection, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Roll(scrollDirection, count);
        }


        public void RollBitmap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Roll(scrollDirection, x1, y1, x2, y2, count);
        }


        public void ScrollBitmap(ScrollDirection scrollDirection, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Scroll(scrollDirection, count);
        }


        public void ScrollBitmap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Scroll(scrollDirection, x1, y1, x2, y2, count);
        }


        /// <summary>
        /// The flag is passed to the bitmap's Smooth as the linear-filter choice.
        /// </summary>
        public void SmoothBitmap(bool linearFilter) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Smooth(linearFilter);
        }


        /// <summary>
        /// Looks up the tile for a character code in targetedTileset, which TargetTileset,
        /// TargetTilemap or Constructor set; a bitmap target does not set it.
        /// </summary>
        public int Char(int ch) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return tileset.LookupChar(ch);
        }


        /// <summary>
        /// String form of Char: looks up every character of text in the targeted tileset.
        /// </summary>
        public string Char(string text) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return tileset.LookupChars(text);
        }


        /// <summary>
        /// Indices 0 to 255; the colors stored here are the palette CustomTile receives.
        /// </summary>
        public void Palette(int index, uint color) {
            if (palette == null) {
                throw new BasicException(BasicError.NoPalette);
            }
            if (index < 0 || index > 255) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            palette[index] = color;
        }


        /// <summary>
        /// Works on the targeted tileset, so with a tilemap target it edits the tiles that map
        /// draws.
        /// </summary>
        public void ClearTile(int tile, uint color) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.ClearTile(tile, color);
        }

        public void CopyTile(int tile, int source) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.CopyTile(tile, source);
        }


        /// <summary>
        /// Hands the view palette to the tileset together with the scan-line data.
        /// </summary>
        public void CustomTile(int tile, int scanLine, string data) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.CustomTile(tile, scanLine, data, palette);
        }


        public void RollTile(int tile, ScrollDirection scrollDirection, int count = 1) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.Roll(tile, scrollDirection, count);
        }


        public void ScrollTile(int tile, ScrollDirection scrollDirection, int count = 1) {
            Tileset tileset = targetedTileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.Scroll(tile, scrollDirection, count);
        }


        /// <summary>
        /// Clears with tile -1, whereas TCls lets the caller choose the tile.
        /// </summary>
        public void ClearTilemap() {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Clear(-1);
        }


        /// <summary>
        /// Replaces every oldTile in the target tilemap; the overload below limits it to a
        /// rectangle.
        /// </summary>
        public void SwapTiles(int oldTile, int newTile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.ReplaceTiles(oldTile, newTile);
        }


        public void SwapTiles(int oldTile, int newTile, int x1, int y1, int x2, int y2) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.ReplaceTiles(oldTile, newTile, x1, y1, x2, y2);
        }


        public int GetTile(int x, int y) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            return tilemap.GetTile(x, y);
        }


        public void PutTile(int x, int y, int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PutTile(x, y, tile);
        }


        public void PutTiles(int x, int y, string tiles) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PutTiles(x, y, tiles);
        }


        /// <summary>
        /// A one-row Fill from (x1,y) to (x2,y).
        /// </summary>
        public void PutHLine(int x1, int x2, int y, int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Fill(tile, x1, y, x2, y);
        }


        /// <summary>
        /// A one-column Fill from (x,y1) to (x,y2).
        /// </summary>
        public void PutVLine(int x, int y1, int y2, int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Fill(tile, x, y1, x, y2);
        }


        /// <summary>
        /// Outline from four one-cell-wide fills: top row, bottom row, left column, right column;
        /// the corner cells are written twice with the same tile.
        /// </summary>
        public void PutRect(int x1, int y1, int x2, int y2, int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Fill(tile, x1, y1, x2, y1);
            tilemap.Fill(tile, x1, y2, x2, y2);
            tilemap.Fill(tile, x1, y1, x1, y2);
            tilemap.Fill(tile, x2, y1, x2, y2);
        }


        public void PutRectFill(int x1, int y1, int x2, int y2, int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Fill(tile, x1, y1, x2, y2);
        }


        public void ShiftTilemap(int scx, int scy) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Shift(scx, scy);
        }


        /// <summary>
        /// Adds to the tilemap's current offsets: SCY 4 with dy 2 shifts to 6.
        /// </summary>
        public void ShiftTilemapRelative(int dx, int dy) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            int scx = tilemap.SCX + dx;
            int scy = tilemap.SCY + dy;
            tilemap.Shift(scx, scy);
        }


        public void RollTilemap(ScrollDirection scrollDirection, int count = 1) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Roll(scrollDirection, count);
        }


        public void RollTilemap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Roll(scrollDirection, x1, y1, x2, y2, count);
        }


        public void ScrollTilemap(ScrollDirection scrollDirection, int count = 1) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Scroll(scrollDirection, count);
        }


        public void ScrollTilemap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Scroll(scrollDirection, x1, y1, x2, y2, count);
        }


        public void TBackground(uint color) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Background = color;
        }


        public void TMirror(bool mirror) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Mirror(mirror);
        }


        public void TFlip(bool flip) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Flip(flip);
        }


        public void TRotate(bool rotate) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Rotate(rotate);
        }


        public void TCls(int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Clear(tile);
        }


        public void TLocateX(int x) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            if (x < 0 || x >= textmap.Columns) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            tilemap.LocateX(x);
        }


        public void TLocateY(int y) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            if (y < 0 || y >= textmap.Rows) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            tilemap.LocateY(y);
        }


        public void TSetDefaultInputBuffer(string input) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.DefaultInputBuffer = input;
        }


        /// <summary>
        /// Gives the tilemap keyboard focus before each InputLine call; the boolean is the
        /// tilemap's own InputLine result.
        /// </summary>
        public bool TInput() {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            sandbox.Focus = tilemap;
            return tilemap.InputLine();
        }


        public string TGetInputBuffer() {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            return tilemap.InputBuffer;
        }


        public void TPrint(char ch) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Print(ch);
        }


        public void TPrint(string text) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.Print(text);
        }


        public void TPrintLine() {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PrintLine();
        }


        public void TPrintTab(int tab, bool basic = true) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PrintTab(tab, basic);
        }


        public void TPrintTab(int tabX, int tabY) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PrintTab(tabX, tabY);
        }


        /// <summary>
        /// Moves to the next multiple of zone: with zone 10 and the cursor at 13, add is 7 and the
        /// tab goes to 20; at 20 it goes on to 30. zone must be nonzero, as 0 makes the modulo
        /// throw DivideByZeroException.
        /// </summary>
        public void TPrintComma(int zone) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            int tabX = tilemap.CursorX;
            int add = zone - tabX % zone;
            tilemap.PrintTab(tabX + add);
        }


        /// <summary>
        /// Nullable arguments are passed as given, so the tilemap decides what a missing alignment,
        /// row or color means.
        /// </summary>
        public void TPrintLine(int? align, int? row, string text, uint? ink, uint? highlight) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PrintLine(align, row, text, ink, highlight);
        }


        public void TPokeTile(int index, int tile) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PokeTile(index, tile);
        }


        public void TPokeInk(int index, uint ink) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PokeInk(index, ink);
        }


        public void TPokeHighlight(int index, uint highlight) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PokeHighlight(index, highlight);
        }


        public void TPokeAttributes(int index, int attributes) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PokeAttributes(index, attributes);
        }


        /// <summary>
        /// mode picks what to read at index: 0 tile, 1 ink, 2 highlight, 3 attributes; results
        /// widen to double, so uint colors keep their full value.
        /// </summary>
        public double TPeek(int index, int mode) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            switch (mode) {
                case 0:
                    return tilemap.PeekTile(index);
                case 1:
                    return tilemap.PeekInk(index);
                case 2:
                    return tilemap.PeekHighlight(index);
                case 3:
                    return tilemap.PeekAttributes(index);
                default:
                    throw new BasicException(BasicError.IllegalQuantity);
            }
        }


        /// <summary>
        /// Returns a region of tiles in the string form TPaste accepts as data.
        /// </summary>
        public string TCopy(int x1, int y1, int x2, int y2) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            return tilemap.CopyTiles(x1, y1, x2, y2);
        }


        /// <summary>
        /// mask and the alignments are passed straight to PasteTiles.
        /// </summary>
        public void TPaste(int x, int y, string data, bool mask = false, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Tilemap tilemap = renderTarget as Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.PasteTiles(x, y, data, mask, hAlign, vAlign);
        }


        /// <summary>
        /// The Cel commands forward to the target bitmap's cel methods; each needs a bitmap target
        /// and throws NoBitmap otherwise.
        /// </summary>
        public void CelReset() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.CelReset();
        }


        public void CelTranslate(float ox, float oy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.CelTranslate(ox, oy);
        }


        public void CelScale(float sx, float sy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.CelScale(sx, sy);
        }


        public void CelRotate(float theta) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.CelRotate(theta);
        }


        public void CelShear(float sx, float sy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.CelShear(sx, sy);
        }


        public void CelPasteBitmap(int bitmapId, int xo, int yo) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (bitmapId < 0 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap source = bitmaps[bitmapId].Bitmap;
            if (source == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.CelPasteImage(source, xo, yo);
        }


        /// <summary>
        /// Renders from a loaded source bitmap into the target, given a world position and angle,
        /// near and far distances and half the field of view; the second overload confines output
        /// to a rectangle.
        /// </summary>
        public void ViewFrustum(int sourceId, double worldX, double worldY, double worldA, double near, double far, double fovHalf) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (sourceId < 0 || sourceId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap source = bitmaps[sourceId].Bitmap;
            if (source == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.ViewFrustum(source, worldX, worldY, worldA, near, far, fovHalf);
        }


        public void ViewFrustum(int sourceId, double worldX, double worldY, double worldA, double near, double far, double fovHalf, int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (sourceId < 0 || sourceId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap source = bitmaps[sourceId].Bitmap;
            if (source == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.ViewFrustum(source, worldX, worldY, worldA, near, far, fovHalf, x1, y1, x2, y2);
        }


        /// <summary>
        /// Validates before building anything: command is trimmed and lowercased, arguments come
        /// from Util.SplitText on commas, and each command has a fixed argument count, so twirl
        /// with "0.5,30" gets two. The filter is created on the target bitmap, applied once and
        /// released.
        /// </summary>
        public void FilterBitmap(string command, string argumentList = "") {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            command = command.Trim().ToLower();
            string[] arguments = Util.SplitText(argumentList, ',', '\n', '"').ToArray();
            // -1 marks an unknown command; the switch below sets the count for the known ones.
            int numArgs = -1;
            switch (command) {
                case "blur":
                case "tile":
                case "dilate":
                case "emboss":
                case "invert":
                case "edgehorizontal":
                case "edgevertical":
                case "equalizefull":
                case "equalizestretch":
                case "erode":
                case "sepia":
                case "grayscale":
                case "mediancut":
                case "sculpture":
                case "logpolar":
                case "sharpen": {
                        numArgs = 0;
                        break;
                    }
                case "wood":
                case "tunnel":
                case "kaleidoscope":
                case "maketileable":
                case "motionblur": {
                        numArgs = 1;
                        break;
                    }
                case "move":
                case "pixels":
                case "noise":
                case "twirl": {
                        numArgs = 2;
                        break;
                    }
                case "adjusthsv":
                case "adjustrgb":
                case "scalehsv":
                case "scalergb":
                case "sinergb": {
                        numArgs = 3;
                        break;
                    }
                case "sine": {
                        numArgs = 4;
                        break;
                    }
            }
            if (numArgs == -1) {
                throw new BasicException(BasicError.ValidModifierExpected);
            }
            // Zero-argument commands need argumentList to be exactly empty; even one space throws
            // InvalidNumberOfArguments, because the raw string is tested, not the split result.
            if (numArgs == 0) {
                if (argumentList != "") {
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
                }
            }
            else {
                if (arguments.Length != numArgs) {
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
                }
            }
            // Only reached with a known command and the right argument count, so the second switch
            // needs no default branch.
            ImageFilter imageFilter = sandbox.ObjectFactory.NewImageFilter(bitmap, thisId);
            switch (command) {
                case "adjusthsv": {
                        float hue = Util.Float(arguments[0]);
                        float saturation = Util.Float(arguments[1]);
                        float value = Util.Float(arguments[2]);
                        imageFilter.AdjustHSV(hue, saturation, value);
                        break;
                    }
                case "adjustrgb": {
                        float red = Util.Float(arguments[0]);
                        float green = Util.Float(arguments[1]);
                        float blue = Util.Float(arguments[2]);
                        imageFilter.AdjustRGB(red, green, blue);
                        break;
                    }
                case "blur": {
                        imageFilter.Blur();
                        break;
                    }
                case "dilate": {
                        imageFilter.Dilate();
                        break;
                    }
                case "edgehorizontal": {
                        imageFilter.EdgeHorizontal();
                        break;
                    }
                case "edgevertical": {
                        imageFilter.EdgeVertical();
                        break;
                    }
                case "emboss": {
                        imageFilter.Emboss();
                        break;
                    }
                case "equalizefull": {
                        imageFilter.EqualizeFull();
                        break;
                    }
                case "equalizestretch": {
                        imageFilter.EqualizeStretch();
                        break;
                    }
                case "erode": {
                        imageFilter.Erode();
                        break;
                    }
                case "grayscale": {
                        imageFilter.GrayScale();
                        break;
                    }
                case "invert": {
                        imageFilter.Invert();
                        break;
                    }
                case "kaleidoscope": {
                        int numSides = Util.Int(arguments[0]);
                        imageFilter.Kaleidoscope(numSides);
                        break;
                    }
                case "logpolar": {
                        imageFilter.LogPolar();
                        break;
                    }
                case "maketileable": {
                        int fill = Util.Int(arguments[0]);
                        imageFilter.MakeTileable(fill);
                        break;
                    }
                case "mediancut": {
                        imageFilter.MedianCut();
                        break;
                    }
                case "motionblur": {
                        int direction = Util.Int(arguments[0]);
                        imageFilter.MotionBlur(direction);
                        break;
                    }
                case "move": {
                        int xMove = Util.Int(arguments[0]);
                        int yMove = Util.Int(arguments[1]);
                        imageFilter.MoveDistort(xMove, yMove);
                        break;
                    }
                case "noise": {
                        int noiseDegree = Util.Int(arguments[0]);
                        int seed = Util.Int(arguments[1]);
                        imageFilter.Noise(noiseDegree, seed);
                        break;
                    }
                case "pixels": {
                        uint keepColor = Util.UInt(arguments[0]);
                        int threshold = Util.Int(arguments[1]);
                        imageFilter.Pixels(keepColor, threshold);
                        break;
                    }
                case "scalehsv": {
                        float hue = Util.Float(arguments[0]);
                        float saturation = Util.Float(arguments[1]);
                        float value = Util.Float(arguments[2]);
                        imageFilter.ScaleHSV(hue, saturation, value);
                        break;
                    }
                case "scalergb": {
                        float red = Util.Float(arguments[0]);
                        float green = Util.Float(arguments[1]);
                        float blue = Util.Float(arguments[2]);
                        imageFilter.ScaleRGB(red, green, blue);
                        break;
                    }
                case "sculpture": {
                        imageFilter.Sculpture();
                        break;
                    }
                case "sepia": {
                        imageFilter.Sepia();
                        break;
                    }
                case "sharpen": {
                        imageFilter.Sharpen();
                        break;
                    }
                case "sine": {
                        double hAmp = Util.Double(arguments[0]);
                        double hFreq = Util.Double(arguments[1]);
                        double vAmp = Util.Double(arguments[2]);
                        double vFreq = Util.Double(arguments[3]);
                        imageFilter.SineDistort(hAmp, hFreq, vAmp, vFreq);
                        break;
                    }
                case "sinergb": {
                        float red = Util.Float(arguments[0]);
                        float green = Util.Float(arguments[1]);
                        float blue = Util.Float(arguments[2]);
                        imageFilter.SineRGB(red, green, blue);
                        break;
                    }
                case "tile": {
                        imageFilter.Tile();
                        break;
                    }
                case "tunnel": {
                        double rate = Util.Double(arguments[0]);
                        imageFilter.Tunnel(rate);
                        break;
                    }
                case "twirl": {
                        double twistRate = Util.Double(arguments[0]);
                        double swirlDegree = Util.Double(arguments[1]);
                        imageFilter.Twirl(twistRate, swirlDegree);
                        break;
                    }
                case "wood": {
                        int seed = Util.Int(arguments[0]);
                        imageFilter.Wood(seed);
                        break;
                    }
            }
            sandbox.ObjectPool.Free(imageFilter);
            imageFilter = null;
        }


        /// <summary>
        /// Checks prompt, model, size (1 to 3) and quality (standard or hd, any case, padding
        /// trimmed) only while the generator's State is 0; in other states the call goes straight
        /// to CreateImageFile, and a false result throws UnableToGenerateImage.
        /// </summary>
        public void GenerateBitmap(string path, string prompt = "", Model model = null, int size = 1, string quality = "standard") {
            if (!Program.HasOpenAI) {
                throw new BasicException(BasicError.NoCopilot);
            }
            if (imageGenerator.State == 0) {
                prompt = prompt.Trim();
                // A prompt of only whitespace trims to empty and is rejected.
                if (prompt == "") {
                    throw new BasicException(BasicError.ValidPromptExpected);
                }
                // A null model is replaced by a default model before the request.
                if (model == null) {
                    model = Model.DALLE3;
                }
                if (size < 1 || size > 3) {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
                quality = quality.Trim().ToLower();
                if (quality != "standard" && quality != "hd") {
                    throw new BasicException(BasicError.KeyNotFound);
                }
            }
            if (!imageGenerator.CreateImageFile(path, prompt, model, size, quality)) {
                throw new BasicException(BasicError.UnableToGenerateImage);
            }
        }


        /// <summary>
        /// Builds an empty bitmap and installs it in the selected slot through replaceBitmap,
        /// returning it for further use.
        /// </summary>
        private Bitmap newBitmap(int width, int height) {
            Bitmap currentBitmap = bitmaps[selectedBitmap].Bitmap;
            Bitmap newBitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
            replaceBitmap(currentBitmap, newBitmap);
            return newBitmap;
        }


        /// <summary>
        /// Like newBitmap but installs a Texture, which BitmapTexture then draws into.
        /// </summary>
        private Texture newTexture() {
            Bitmap oldBitmap = bitmaps[selectedBitmap].Bitmap;
            Texture texture = sandbox.ObjectFactory.NewTexture(thisId);
            replaceBitmap(oldBitmap, texture);
            return texture;
        }


        /// <summary>
        /// Installs newBitmap in the selected slot. Bitmap-mode sprites showing the old bitmap
        /// switch to the new one and a render target on the old one moves over with the view's
        /// drawing state, before the old bitmap is freed. When the process has an error raised, the
        /// selected slot is freed instead and nothing is installed.
        /// </summary>
        private void replaceBitmap(Bitmap oldBitmap, Bitmap newBitmap) {
            if (process.IsErrorRaised) {
                BitmapFree();
                return;
            }
            BroadcastEvent("bitmapRemove", selectedBitmap.ToString());
            for (int i = 1; i < sprites.Length; i++) {
                FatSprite fatSprite = sprites[i];
                if (fatSprite.Mode == Mode.Bitmap) {
                    Sprite sprite = fatSprite.Sprite;
                    if (sprite != null && sprite.Image == oldBitmap) {
                        sprite.SetImage(newBitmap);
                    }
                }
            }
            if (renderTarget != null && renderTarget == oldBitmap) {
                setRenderTarget(newBitmap);
            }
            sandbox.ObjectPool.Free(oldBitmap);
            oldBitmap = null;
            bitmaps[selectedBitmap].Bitmap = newBitmap;
            BroadcastEvent("bitmapInsert", selectedBitmap.ToString());
        }


        /// <summary>
        /// Range and emptiness checks shared by the BitmapGet* queries.
        /// </summary>
        private Bitmap getBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            return bitmap;
        }

        public int BitmapGetWidth(int bitmapId) {
            Bitmap bitmap = getBitmap(bitmapId);
            return bitmap.Width;
        }

        public int BitmapGetHeight(int bitmapId) {
            Bitmap bitmap = getBitmap(bitmapId);
            return bitmap.Height;
        }


        public int BitmapGetSize(int bitmapId) {
            Bitmap bitmap = getBitmap(bitmapId);
            return bitmap.Size;
        }

        /// <summary>
        /// Out-of-range ids throw IllegalQuantity rather than returning false.
        /// </summary>
        public bool BitmapExists(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return bitmaps[bitmapId].Bitmap != null;
        }


        public int BitmapGetSCX(int bitmapId) {
            Bitmap bitmap = getBitmap(bitmapId);
            return bitmap.SCX;
        }

        public int BitmapGetSCY(int bitmapId) {
            Bitmap bitmap = getBitmap(bitmapId);
            return bitmap.SCY;
        }


        /// <summary>
        /// Joins subtexture names with commas and drops the trailing one: names a and b give "a,b";
        /// no names give an empty string.
        /// </summary>
        public string BitmapGetSheetNames(int bitmapId) {
            Bitmap bitmap = getBitmap(bitmapId);
            string sheetNames = "";
            var names = bitmap.GetSubTextureNames();
            foreach (var name in names) {
                sheetNames += name + ",";
            }
            sheetNames = sheetNames.TrimEnd(',');
            return sheetNames;
        }


        /// <summary>
        /// Only the id is recorded; the slot may be empty, and the load and new commands fill it.
        /// </summary>
        public void BitmapSelect(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedBitmap = bitmapId;
        }


        /// <summary>
        /// Sizes from 1 to Graphics.MaxTextureSize per axis; the result replaces whatever the
        /// selected slot held.
        /// </summary>
        public void BitmapNew(int width, int height) {
            if (width < 1 || height < 1) {
                throw new BasicException(BasicError.TooSmall);
            }
            if (width > Graphics.MaxTextureSize || height > Graphics.MaxTextureSize) {
                throw new BasicException(BasicError.TooBig);
            }
            newBitmap(width, height);
        }


        /// <summary>
        /// Copying a slot onto itself works, because the new bitmap is built from the source before
        /// replaceBitmap frees the old one.
        /// </summary>
        public void BitmapCopy(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap source = bitmaps[bitmapId].Bitmap;
            if (source == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            Bitmap oldTarget = bitmaps[selectedBitmap].Bitmap;
            Bitmap newTarget = sandbox.ObjectFactory.NewBitmap(source, thisId);
            replaceBitmap(oldTarget, newTarget);
        }


        /// <summary>
        /// Same validation scheme as FilterBitmap, but the result replaces the selected bitmap:
        /// newTexture installs an empty texture in the slot before the generator runs.
        /// </summary>
        public void BitmapTexture(string command, string argumentList = "") {
            command = command.Trim().ToLower();
            string[] arguments = Util.SplitText(argumentList, ',', '\n', '"').ToArray();
            int numArgs = -1;
            switch (command) {
                case "fill":
                case "particle": {
                        numArgs = 1;
                        break;
                    }
                case "cellmachine": {
                        numArgs = 2;
                        break;
                    }
                case "blobs":
                case "sineplasma": {
                        numArgs = 3;
                        break;
                    }
                case "mandelbrot":
                case "checkerboard":
                case "subplasma": {
                        numArgs = 4;
                        break;
                    }
                case "perlinnoise": {
                        numArgs = 6;
                        break;
                    }
            }
            if (numArgs == -1) {
                throw new BasicException(BasicError.ValidModifierExpected);
            }
            if (numArgs == 0) {
                if (argumentList != "") {
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
                }
            }
            else {
                if (arguments.Length != numArgs) {
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
                }
            }
            Texture texture = newTexture();
            switch (command) {
                case "fill": {
                        uint fillColor = Util.UInt(arguments[0]);
                        texture.Clear(fillColor);
                        break;
                    }
                case "blobs": {
                        int seed = Util.Int(arguments[0]);
                        int count = Util.Int(arguments[1]);
                        // Flags arrive as ints; any nonzero value means true.
                        bool antiAlias = Util.Int(arguments[2]) != 0;
                        texture.Blobs(seed, count, antiAlias);
                        break;
                    }
                case "cellmachine": {
                        int count = Util.Int(arguments[0]);
                        int seed = Util.Int(arguments[1]);
                        texture.CellMachine(count, seed);
                        break;
                    }
                case "checkerboard": {
                        int dx = Util.Int(arguments[0]);
                        int dy = Util.Int(arguments[1]);
                        uint color = Util.UInt(arguments[2]);
                        uint color2 = Util.UInt(arguments[3]);
                        texture.Checkerboard(dx, dy, color, color2);
                        break;
                    }
                case "mandelbrot": {
                        double left = Util.Double(arguments[0]);
                        double top = Util.Double(arguments[1]);
                        double right = Util.Double(arguments[2]);
                        double bottom = Util.Double(arguments[3]);
                        // The last argument is fixed at 16.0 and not taken from the argument list.
                        texture.Mandelbrot(left, top, right, bottom, 16.0);
                        break;
                    }
                case "particle": {
                        double density = Util.Double(arguments[0]);
                        texture.Particle(density);
                        break;
                    }
                case "perlinnoise": {
                        int seed = Util.Int(arguments[0]);
                        int alpha = Util.Int(arguments[1]);
                        int beta = Util.Int(arguments[2]);
                        int n = Util.Int(arguments[3]);
                        int z = Util.Int(arguments[4]);
                        bool monochrome = Util.Int(arguments[5]) != 0;
                        texture.PerlinNoise(seed, alpha, beta, n, z, monochrome);
                        break;
                    }
                case "sineplasma": {
                        double hFreq = Util.Double(arguments[0]);
                        double vFreq = Util.Double(arguments[1]);
                        double kFreq = Util.Double(arguments[2]);
                        texture.SinePlasma(hFreq, vFreq, kFreq);
                        break;
                    }
                case "subplasma": {
                        int seed = Util.Int(arguments[0]);
                        int n = Util.Int(arguments[1]);
                        int alpha = Util.Int(arguments[2]);
                        bool monochrome = Util.Int(arguments[3]) != 0;
                        texture.SubPlasma(seed, n, alpha, monochrome);
                        break;
                    }
            }
        }


        /// <summary>
        /// The loaded bitmap is size-checked and released on failure before anything in the slot
        /// changes; only a valid bitmap reaches replaceBitmap.
        /// </summary>
        public void BitmapLoad(string path) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Bitmap current = bitmaps[selectedBitmap].Bitmap;
            Bitmap bitmap = sandbox.ObjectFactory.NewBitmap(path, thisId);
            if (bitmap.Width < 1 || bitmap.Height < 1) {
                sandbox.ObjectPool.Free(bitmap);
                bitmap = null;
                throw new BasicException(BasicError.TooSmall);
            }
            else if (bitmap.Width > Graphics.MaxTextureSize || bitmap.Height > Graphics.MaxTextureSize) {
                sandbox.ObjectPool.Free(bitmap);
                bitmap = null;
                throw new BasicException(BasicError.TooBig);
            }
            replaceBitmap(current, bitmap);
        }


        /// <summary>
        /// Duplicate subtexture names are reported through process.ErrorCode after LoadSheet
        /// returns and are turned into DuplicateSubtexture.
        /// </summary>
        public void BitmapLoadSheet(string path, string stripText = "") {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Bitmap current = bitmaps[selectedBitmap].Bitmap;
            Bitmap bitmap = sandbox.ObjectFactory.NewBitmap(thisId);
            bitmap.LoadSheet(path, stripText);
            if (process.ErrorCode == ErrorCode.DuplicateKey) {
                throw new BasicException(BasicError.DuplicateSubtexture);
            }
            replaceBitmap(current, bitmap);
        }


        /// <summary>
        /// Saves the selected slot in whatever format SaveFileAs picks for the path.
        /// </summary>
        public void BitmapSave(string path) {
            Bitmap bitmap = bitmaps[selectedBitmap].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.SaveFileAs(path);
        }

        public void BitmapRescale(int size) {
            Bitmap bitmap = bitmaps[selectedBitmap].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Rescale(size, false);
        }

        public void BitmapRescale(int width, int height) {
            Bitmap bitmap = bitmaps[selectedBitmap].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap.Rescale(width, height);
        }

        /// <summary>
        /// Frees the selected slot: bitmap-mode sprites showing it fall back to defaultBitmap, a
        /// render target on it is cleared, then it returns to the pool. The removal event goes out
        /// before the re-pointing.
        /// </summary>
        public void BitmapFree() {
            BroadcastEvent("bitmapRemove", selectedBitmap.ToString());
            Bitmap bitmap = bitmaps[selectedBitmap].Bitmap;
            for (int i = 1; i < sprites.Length; i++) {
                FatSprite fatSprite = sprites[i];
                if (fatSprite.Mode == Mode.Bitmap) {
                    Sprite sprite = fatSprite.Sprite;
                    if (sprite != null && sprite.Image == bitmap) {
                        sprite.SetImage(defaultBitmap);
                    }
                }
            }
            if (renderTarget != null && renderTarget == bitmap) {
                setRenderTarget();
            }
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
            bitmaps[selectedBitmap].Bitmap = null;
        }

        
        /// <summary>
        /// Bitmaps whose font is the old one receive the new one before the old font is released;
        /// the view's own font field is not touched. On a raised process error the selected slot is
        /// freed instead.
        /// </summary>
        private void replaceFont(Font oldFont, Font newFont) {
            if (process.IsErrorRaised) {
                FontFree();
                return;
            }
            BroadcastEvent("fontRemove", selectedFont.ToString());
            for (int i = 1; i < bitmaps.Length; i++) {
                FatBitmap fatBitmap = bitmaps[i];
                Bitmap bitmap = fatBitmap.Bitmap;
                if (bitmap != null && bitmap.Font == oldFont) {
                    bitmap.SetFont(newFont);
                }
            }
            sandbox.ObjectPool.Free(oldFont);
            oldFont = null;
            fonts[selectedFont].Font = newFont;
            BroadcastEvent("fontInsert", selectedFont.ToString());
        }


        /// <summary>
        /// Out-of-range ids throw IllegalQuantity rather than returning false.
        /// </summary>
        public bool FontExists(int fontId) {
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return fonts[fontId].Font != null;
        }


        /// <summary>
        /// Measures text in the given font slot; an empty slot throws NoFont.
        /// </summary>
        public int FontWidth(int fontId, string text) {
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Font font = fonts[fontId].Font;
            if (font == null) {
                throw new BasicException(BasicError.NoFont);
            }
            return font.GetWidth(text);
        }


        /// <summary>
        /// Returns the font's full line height as GetFullHeight reports it.
        /// </summary>
        public int FontHeight(int fontId) {
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Font font = fonts[fontId].Font;
            if (font == null) {
                throw new BasicException(BasicError.NoFont);
            }
            return font.GetFullHeight();
        }

        public int FontCount(int fontId) {
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Font font = fonts[fontId].Font;
            if (font == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return font.Count;
        }


        public bool FontIsAvailable(int fontId, int ch) {
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Font font = fonts[fontId].Font;
            if (font == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return font.IsAvailable(ch);
        }


        public void FontSelect(int fontId) {
            if (fontId < 1 || fontId >= fonts.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedFont = fontId;
        }


        /// <summary>
        /// The file must exist before anything is created; fontSize is passed to NewFont, and the
        /// result replaces the selected slot.
        /// </summary>
        public void FontLoad(string path, int fontSize) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Font current = fonts[selectedFont].Font;
            Font font = sandbox.ObjectFactory.NewFont(path, fontSize, thisId);
            replaceFont(current, font);
        }


        /// <summary>
        /// Bitmaps using the freed font fall back to defaultFont before the font is released.
        /// </summary>
        public void FontFree() {
            BroadcastEvent("fontRemove", selectedFont.ToString());
            Font font = fonts[selectedFont].Font;
            for (int i = 1; i < bitmaps.Length; i++) {
                FatBitmap fatBitmap = bitmaps[i];
                Bitmap bitmap = fatBitmap.Bitmap;
                if (bitmap != null && bitmap.Font == font) {
                    bitmap.SetFont(defaultFont);
                }
            }
            sandbox.ObjectPool.Free(font);
            font = null;
            fonts[selectedFont].Font = null;
        }

        /// <summary>
        /// Re-points bitmaps and tilemaps that used the old tileset to the new one, then releases
        /// the old one and fills the selected slot. On a raised process error the selected slot is
        /// freed instead.
        /// </summary>
        private void replaceTileset(Tileset oldTileset, Tileset newTileset) {
            if (process.IsErrorRaised) {
                TilesetFree();
                return;
            }
            BroadcastEvent("tilesetRemove", selectedTileset.ToString());
            for (int i = 1; i < bitmaps.Length; i++) {
                FatBitmap fatBitmap = bitmaps[i];
                Bitmap bitmap = fatBitmap.Bitmap;
                if (bitmap != null && bitmap.Tileset == oldTileset) {
                    bitmap.SetTileset(newTileset);
                }
            }
            for (int i = 1; i < tilemaps.Length; i++) {
                FatTilemap fatTilemap = tilemaps[i];
                Tilemap tilemap = fatTilemap.Tilemap;
                if (tilemap != null && tilemap.Tileset == oldTileset) {
                    tilemap.SetTileset(newTileset);
                }
            }
            sandbox.ObjectPool.Free(oldTileset);
            oldTileset = null;
            tilesets[selectedTileset].Tileset = newTileset;
            BroadcastEvent("tilesetInsert", selectedTileset.ToString());
        }


        public bool TilesetExists(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return tilesets[tilesetId].Tileset != null;
        }

        /// <summary>
        /// Width in pixels of one tile; TilesetHeight gives the height.
        /// </summary>
        public int TilesetWidth(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return tileset.TileWidth;
        }

        public int TilesetHeight(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return tileset.TileHeight;
        }


        /// <summary>
        /// Reports MaxTileCount, the number of tiles the tileset can hold.
        /// </summary>
        public int TilesetCount(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return tileset.MaxTileCount;
        }


        public bool TilesetIsAvailable(int tilesetId, int tile) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            return tileset.IsAvailable(tile);
        }


        public void TilesetSelect(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedTileset = tilesetId;
        }


        /// <summary>
        /// Tiles of 8 to 256 pixels each way; the backing bitmap is 8 tiles by 8 tiles, so 16x16
        /// tiles give a 128x128 bitmap. The local bitmap reference is released after NewTileset has
        /// taken it.
        /// </summary>
        public void TilesetNew(int tileWidth, int tileHeight) {
            if (tileWidth < 8 || tileHeight < 8) {
                throw new BasicException(BasicError.TooSmall);
            }
            else if (tileWidth > 256 || tileHeight > 256) {
                throw new BasicException(BasicError.TooBig);
            }
            Bitmap bitmap = sandbox.ObjectFactory.NewBitmap(tileWidth * 8, tileHeight * 8, thisId);
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            Tileset current = tilesets[selectedTileset].Tileset;
            Tileset tileset = sandbox.ObjectFactory.NewTileset(bitmap, tileWidth, tileHeight, tileWidth, tileHeight, thisId);
            replaceTileset(current, tileset);
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
        }


        /// <summary>
        /// Builds from a copy of a loaded bitmap, using spacing on both axes; the source slot keeps
        /// its bitmap.
        /// </summary>
        public void TilesetNew(int tileWidth, int tileHeight, int bitmapId, int spacing) {
            if (tileWidth < 8 || tileHeight < 8) {
                throw new BasicException(BasicError.TooSmall);
            }
            else if (tileWidth > 256 || tileHeight > 256) {
                throw new BasicException(BasicError.TooBig);
            }
            else if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            bitmap = sandbox.ObjectFactory.NewBitmap(bitmap, thisId);
            Tileset current = tilesets[selectedTileset].Tileset;
            Tileset tileset = sandbox.ObjectFactory.NewTileset(bitmap, tileWidth, tileHeight, tileWidth, tileHeight, spacing, spacing, thisId);
            replaceTileset(current, tileset);
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
        }


        /// <summary>
        /// Keys are matched after trimming and lowercasing; an unknown key throws KeyNotFound with
        /// the key as given.
        /// </summary>
        public void TilesetNew(string key) {
            Tileset tileset;
            switch (key.Trim().ToLower()) {
                case "basic":
                    tileset = sandbox.ResourceManager.LoadBasicTileset(thisId);
                    break;
                case "c64":
                    tileset = sandbox.ResourceManager.LoadC64Tileset(thisId);
                    break;
                case "nes":
                    tileset = sandbox.ResourceManager.LoadNESTileset(thisId);
                    break;
                case "msdos":
                    tileset = sandbox.ResourceManager.LoadMSDOSTileset(thisId);
                    break;
                case "retro":
                    tileset = sandbox.ResourceManager.LoadRetroTileset(thisId);
                    break;
                default:
                    throw new BasicException(BasicError.KeyNotFound, key);
            }
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            Tileset current = tilesets[selectedTileset].Tileset;
            replaceTileset(current, tileset);
        }


        /// <summary>
        /// Copying a slot onto itself works, since the copy is built before replaceTileset frees
        /// the old one.
        /// </summary>
        public void TilesetCopy(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset source = tilesets[tilesetId].Tileset;
            if (source == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            Tileset target = tilesets[selectedTileset].Tileset;
            Tileset copy = sandbox.ObjectFactory.NewTileset(source, thisId);
            replaceTileset(target, copy);
        }


        /// <summary>
        /// The file's tiles must be 8 to 256 pixels each way; a failing tileset is released before
        /// the throw and the slot keeps its old one.
        /// </summary>
        public void TilesetLoad(string path) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Tileset current = tilesets[selectedTileset].Tileset;
            Tileset tileset = sandbox.ObjectFactory.NewTileset(path, thisId);
            if (tileset.TileWidth < 8 || tileset.TileHeight < 8) {
                sandbox.ObjectPool.Free(tileset);
                tileset = null;
                throw new BasicException(BasicError.TooSmall);
            }
            else if (tileset.TileWidth > 256 || tileset.TileHeight > 256) {
                sandbox.ObjectPool.Free(tileset);
                tileset = null;
                throw new BasicException(BasicError.TooBig);
            }
            replaceTileset(current, tileset);
        }

        public void TilesetSave(string path) {
            Tileset tileset = tilesets[selectedTileset].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.SaveFileAs(path);
        }


        /// <summary>
        /// Maps count characters from ch onto tiles from tile in the selected tileset.
        /// </summary>
        public void TilesetMapChar(int ch, int tile, int count) {
            Tileset tileset = tilesets[selectedTileset].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.MapCharacters(ch, tile, count);
        }


        public void TilesetMapChars(string text, int tile) {
            Tileset tileset = tilesets[selectedTileset].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.MapTheseCharacters(text, tile);
        }


        /// <summary>
        /// Maps from character 0 onto tile 0 with a count of MaxTileCount - 1.
        /// </summary>
        public void TilesetMapCharAll() {
            Tileset tileset = tilesets[selectedTileset].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset.MapCharacters(0, 0, tileset.MaxTileCount - 1);
        }


        /// <summary>
        /// Tilemaps using the tileset fall back to defaultTileset, and a matching targetedTileset
        /// is cleared before the release.
        /// </summary>
        public void TilesetFree() {
            BroadcastEvent("tilesetRemove", selectedTileset.ToString());
            Tileset tileset = tilesets[selectedTileset].Tileset;
            for (int i = 1; i < tilemaps.Length; i++) {
                FatTilemap fatTilemap = tilemaps[i];
                Tilemap tilemap = fatTilemap.Tilemap;
                if (tilemap != null && tilemap.Tileset == tileset) {
                    tilemap.SetTileset(defaultTileset);
                }
            }
            if (targetedTileset != null && targetedTileset == tileset) {
                targetedTileset = null;
            }
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
            tilesets[selectedTileset].Tileset = null;
        }

        /// <summary>
        /// Tilemap-mode sprites showing the old map switch to the new one and a render target on it
        /// moves over, before the old tilemap is freed. On a raised process error the selected slot
        /// is freed instead.
        /// </summary>
        private void replaceTilemap(Tilemap oldTilemap, Tilemap newTilemap) {
            if (process.IsErrorRaised) {
                TilemapFree();
                return;
            }
            BroadcastEvent("tilemapRemove", selectedTilemap.ToString());
            for (int i = 1; i < sprites.Length; i++) {
                FatSprite fatSprite = sprites[i];
                if (fatSprite.Mode == Mode.Tilemap) {
                    TilemapSprite sprite = fatSprite.TilemapSprite;
                    if (sprite != null && sprite.Tilemap == oldTilemap) {
                        sprite.SetTilemap(newTilemap);
                    }
                }
            }
            if (renderTarget != null && renderTarget == oldTilemap) {
                setRenderTarget(newTilemap);
            }
            sandbox.ObjectPool.Free(oldTilemap);
            oldTilemap = null;
            tilemaps[selectedTilemap].Tilemap = newTilemap;
            BroadcastEvent("tilemapInsert", selectedTilemap.ToString());
        }

        private Tilemap getTilemap(int tilemapId) {
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tilemap tilemap = tilemaps[tilemapId].Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            return tilemap;
        }


        /// <summary>
        /// Out-of-range ids throw IllegalQuantity rather than returning false.
        /// </summary>
        public bool TilemapExists(int tilemapId) {
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return tilemaps[tilemapId].Tilemap != null;
        }

        public int TilemapGetWidth(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.Width;
        }

        public int TilemapGetHeight(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.Height;
        }


        public int TilemapGetColumns(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.Columns;
        }


        public int TilemapGetRows(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.Rows;
        }


        public int TilemapGetSize(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.Size;
        }


        public int TilemapGetSCX(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.SCX;
        }


        public int TilemapGetSCY(int tilemapId) {
            Tilemap tilemap = getTilemap(tilemapId);
            return tilemap.SCY;
        }


        public void TilemapSelect(int tilemapId) {
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedTilemap = tilemapId;
        }


        /// <summary>
        /// Up to 256 cells each way with a tileset from the resource manager, while the overload
        /// taking a tileset id allows up to 1024.
        /// </summary>
        public void TilemapNew(int columns, int rows) {
            if (columns < 1 || rows < 1) {
                throw new BasicException(BasicError.TooSmall);
            }
            if (columns > 256 || rows > 256) {
                throw new BasicException(BasicError.TooBig);
            }
            Tileset tileset = sandbox.ResourceManager.LoadC64Tileset(thisId);
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            Tilemap currentTilemap = tilemaps[selectedTilemap].Tilemap;
            Tilemap newTilemap = sandbox.ObjectFactory.NewTilemap(columns, rows, tileset, thisId);
            replaceTilemap(currentTilemap, newTilemap);
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }


        /// <summary>
        /// Takes a pool copy of the slot's tileset for the tilemap and releases that copy once the
        /// map is installed.
        /// </summary>
        public void TilemapNew(int columns, int rows, int tilesetId) {
            if (columns < 1 || rows < 1) {
                throw new BasicException(BasicError.TooSmall);
            }
            if (columns > 1024 || rows > 1024) {
                throw new BasicException(BasicError.TooBig);
            }
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
            Tilemap currentTilemap = tilemaps[selectedTilemap].Tilemap;
            Tilemap newTilemap = sandbox.ObjectFactory.NewTilemap(columns, rows, tileset, thisId);
            replaceTilemap(currentTilemap, newTilemap);
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }


        /// <summary>
        /// Changes the selected tilemap in place without going through replaceTilemap, so no events
        /// are sent.
        /// </summary>
        public void TilemapSetTileset(int tilesetId) {
            if (tilesetId < 1 || tilesetId >= tilesets.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tileset tileset = tilesets[tilesetId].Tileset;
            if (tileset == null) {
                throw new BasicException(BasicError.NoTileset);
            }
            Tilemap tilemap = tilemaps[selectedTilemap].Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.SetTileset(tileset);
        }

        /// <summary>
        /// Copying a slot onto itself works, since the copy is built before replaceTilemap frees
        /// the old one.
        /// </summary>
        public void TilemapCopy(int tilemapId) {
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tilemap source = tilemaps[tilemapId].Tilemap;
            if (source == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            Tilemap target = tilemaps[selectedTilemap].Tilemap;
            Tilemap copy = sandbox.ObjectFactory.NewTilemap(source, thisId);
            replaceTilemap(target, copy);
        }

        /// <summary>
        /// Loaded maps must have 1 to 1024 columns and rows; a failing map is released before the
        /// throw and the slot keeps its old map.
        /// </summary>
        public void TilemapLoad(string path) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Tilemap current = tilemaps[selectedTilemap].Tilemap;
            Tilemap tilemap = sandbox.ObjectFactory.NewTilemap(path, thisId);
            if (tilemap.Columns < 1 || tilemap.Rows < 1) {
                sandbox.ObjectPool.Free(tilemap);
                tilemap = null;
                throw new BasicException(BasicError.TooSmall);
            }
            if (tilemap.Columns > 1024 || tilemap.Rows > 1024) {
                sandbox.ObjectPool.Free(tilemap);
                tilemap = null;
                throw new BasicException(BasicError.TooBig);
            }
            replaceTilemap(current, tilemap);
        }

        /// <summary>
        /// Same checks as TilemapLoad, reading the given layer of the file.
        /// </summary>
        public void TilemapLoad(string path, int layer) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Tilemap current = tilemaps[selectedTilemap].Tilemap;
            Tilemap tilemap = sandbox.ObjectFactory.NewTilemap(path, layer, thisId);
            if (tilemap.Columns < 1 || tilemap.Rows < 1) {
                sandbox.ObjectPool.Free(tilemap);
                tilemap = null;
                throw new BasicException(BasicError.TooSmall);
            }
            if (tilemap.Columns > 1024 || tilemap.Rows > 1024) {
                sandbox.ObjectPool.Free(tilemap);
                tilemap = null;
                throw new BasicException(BasicError.TooBig);
            }
            replaceTilemap(current, tilemap);
        }

        public void TilemapSave(string path) {
            Tilemap tilemap = tilemaps[selectedTilemap].Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            tilemap.SaveFileAs(path);
        }

        /// <summary>
        /// Tilemap sprites showing the map fall back to defaultTilemap and a render target on it is
        /// cleared before the release.
        /// </summary>
        public void TilemapFree() {
            BroadcastEvent("tilemapRemove", selectedTilemap.ToString());
            Tilemap tilemap = tilemaps[selectedTilemap].Tilemap;
            for (int i = 1; i < sprites.Length; i++) {
                FatSprite fatSprite = sprites[i];
                if (fatSprite.Mode == Mode.Tilemap) {
                    TilemapSprite sprite = sprites[i].TilemapSprite;
                    if (sprite != null && sprite.Tilemap == tilemap) {
                        sprite.SetTilemap(defaultTilemap);
                    }
                }
            }
            if (renderTarget != null && renderTarget == tilemap) {
                setRenderTarget();
            }
            sandbox.ObjectPool.Free(tilemap);
            tilemap = null;
            tilemaps[selectedTilemap].Tilemap = null;
        }


        /// <summary>
        /// Sprites in either mode whose Sprite uses the old shader receive the new one before the
        /// old shader is released. On a raised process error the selected slot is freed instead.
        /// </summary>
        private void replaceShader(Shader oldShader, Shader newShader) {
            if (process.IsErrorRaised) {
                ShaderFree();
                return;
            }
            BroadcastEvent("shaderRemove", selectedShader.ToString());
            for (int i = 1; i < sprites.Length; i++) {
                FatSprite fatSprite = sprites[i];
                Mode mode = fatSprite.Mode;
                switch (mode) {
                    case Mode.Bitmap:
                    case Mode.Tilemap:
                        Sprite sprite = fatSprite.Sprite;
                        if (sprite != null && sprite.Shader == oldShader) {
                            sprite.SetShader(newShader);
                        }
                        break;
                }
            }
            sandbox.ObjectPool.Free(oldShader);
            oldShader = null;
            shaders[selectedShader].Shader = newShader;
            BroadcastEvent("shaderInsert", selectedShader.ToString());
        }


        /// <summary>
        /// Out-of-range ids throw IllegalQuantity rather than returning false.
        /// </summary>
        public bool ShaderExists(int shaderId) {
            if (shaderId < 1 || shaderId >= shaders.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return shaders[shaderId].Shader != null;
        }


        public void ShaderSelect(int shaderId) {
            if (shaderId < 1 || shaderId >= shaders.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedShader = shaderId;
        }


        /// <summary>
        /// Only a fragment path is taken; the file must exist before the shader is created.
        /// </summary>
        public void ShaderLoad(string fragmentPath) {
            if (!File.Exists(fragmentPath)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName (fragmentPath));
            }
            Shader current = shaders[selectedShader].Shader;
            Shader shader = sandbox.ObjectFactory.NewShader(fragmentPath, thisId);
            replaceShader(current, shader);
        }


        /// <summary>
        /// Sprites using the freed shader fall back to defaultShader before the release.
        /// </summary>
        public void ShaderFree() {
            Shader shader = shaders[selectedShader].Shader;
            BroadcastEvent("shaderRemove", selectedShader.ToString());
            for (int i = 1; i < sprites.Length; i++) {
                FatSprite fatSprite = sprites[i];
                Mode mode = fatSprite.Mode;
                switch (mode) {
                    case Mode.Bitmap:
                    case Mode.Tilemap:
                        Sprite sprite = fatSprite.Sprite;
                        if (sprite != null && sprite.Shader == shader) {
                            sprite.SetShader(defaultShader);
                        }
                        break;
                }
            }
            sandbox.ObjectPool.Free(shader);
            shader = null;
            shaders[selectedShader].Shader = null;
        }


        /// <summary>
        /// Sounds have no dependents here, so only the slot and the events change. On a raised
        /// process error the selected slot is freed instead.
        /// </summary>
        private void replaceSound(Sound oldSound, Sound newSound) {
            if (process.IsErrorRaised) {
                SoundFree();
                return;
            }
            BroadcastEvent("soundRemove", selectedSound.ToString());
            sandbox.ObjectPool.Free(oldSound);
            oldSound = null;
            sounds[selectedSound].Sound = newSound;
            BroadcastEvent("soundInsert", selectedSound.ToString());
        }


        /// <summary>
        /// Out-of-range ids throw IllegalQuantity rather than returning false.
        /// </summary>
        public bool SoundExists(int soundId) {
            if (soundId < 1 || soundId >= sounds.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return sounds[soundId].Sound != null;
        }


        public bool SoundIsPlaying (int soundId) {
            if (soundId < 1 || soundId >= sounds.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Sound sound = sounds[soundId].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            return sound.IsPlaying;
        }


        /// <summary>
        /// Returns the value the sound's GetTotalTime reports; SoundPosition returns GetCurrentTime
        /// in the same units.
        /// </summary>
        public double SoundLength(int soundId) {
            if (soundId < 1 || soundId >= sounds.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Sound sound = sounds[soundId].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            return sound.GetTotalTime();
        }


        public double SoundPosition(int soundId) {
            if (soundId < 1 || soundId >= sounds.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Sound sound = sounds[soundId].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            return sound.GetCurrentTime();
        }


        public void SoundSelect(int soundId) {
            if (soundId < 1 || soundId >= sounds.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedSound = soundId;
        }


        /// <summary>
        /// The file must exist; the new sound replaces the selected slot's sound.
        /// </summary>
        public void SoundLoad(string path) {
            if (!File.Exists(path)) {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            Sound current = sounds[selectedSound].Sound;
            Sound sound = sandbox.ObjectFactory.NewSound(path, thisId);
            replaceSound(current, sound);
        }


        /// <summary>
        /// The playback commands act on the selected slot and throw NoSound when it is empty.
        /// </summary>
        public void SoundPlay() {
            Sound sound = sounds[selectedSound].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            sound.Play();
        }


        public void SoundPause() {
            Sound sound = sounds[selectedSound].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            sound.Pause();
        }


        public void SoundResume() {
            Sound sound = sounds[selectedSound].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            sound.Resume();
        }


        public void SoundStop() {
            Sound sound = sounds[selectedSound].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            sound.Stop();
        }


        public void SoundVolume(int volume) {
            Sound sound = sounds[selectedSound].Sound;
            if (sound == null) {
                throw new BasicException(BasicError.NoSound);
            }
            sound.Volume(volume);
        }


        public void SoundFree() {
            Sound sound = sounds[selectedSound].Sound;
            BroadcastEvent("soundRemove", selectedSound.ToString());
            sandbox.ObjectPool.Free(sound);
            sound = null;
            sounds[selectedSound].Sound = null;
        }


        /// <summary>
        /// Joins voice names with commas and drops the trailing one; no voices give an empty
        /// string.
        /// </summary>
        public string VoiceGetInstalledVoices() {
            if (voice == null) {
                throw new BasicException(BasicError.NoVoice);
            }
            string voices = "";
            var names = voice.GetInstalledVoices();
            foreach (var name in names) {
                voices += name + ",";
            }
            voices = voices.TrimEnd(',');
            return voices;
        }


        public void VoiceSelect(string name) {
            if (voice == null) {
                throw new BasicException(BasicError.NoVoice);
            }
            voice.SelectVoice(name);
        }


        /// <summary>
        /// A leading c= in any case is replaced by a fixed word followed by the rest of the text
        /// before speaking.
        /// </summary>
        public void VoiceSay(string textToSpeak) {
            if (voice == null) {
                throw new BasicException(BasicError.NoVoice);
            }
            if (textToSpeak.ToLower().StartsWith("c=")) {
                textToSpeak = "Commodore " + textToSpeak.Substring(2);
            }
            voice.Speak(textToSpeak);
        }


        /// <summary>
        /// Same prefix rewrite as VoiceSay, then SpeakAsync instead of Speak.
        /// </summary>
        public void VoiceSayAsync(string textToSpeak) {
            if (voice == null) {
                throw new BasicException(BasicError.NoVoice);
            }
            if (textToSpeak.ToLower().StartsWith("c=")) {
                textToSpeak = "Commodore " + textToSpeak.Substring(2);
            }
            voice.SpeakAsync(textToSpeak);
        }


        /// <summary>
        /// Volume 0 to 100; values outside throw IllegalQuantity before the voice is changed.
        /// </summary>
        public void VoiceVolume(int volume) {
            if (voice == null) {
                throw new BasicException(BasicError.NoVoice);
            }
            if (volume < 0 || volume > 100) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            voice.Volume(volume);
        }

        
        /// <summary>
        /// Range and Mode checks shared by the sprite getters; a slot in Mode.None throws NoSprite
        /// even if its id is valid.
        /// </summary>
        private Sprite getSprite(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[spriteId].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            return sprites[spriteId].Sprite;
        }

        /// <summary>
        /// Returns the slot struct by value, so callers read XStep, XSize and the other scaling
        /// fields without touching the table.
        /// </summary>
        private FatSprite getFatSprite(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[spriteId].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            return sprites[spriteId];
        }
    
        /// <summary>
        /// Tests the Sprite field directly, without the Mode check the getters use.
        /// </summary>
        public bool SpriteExists(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return sprites[spriteId].Sprite != null;
        }

        /// <summary>
        /// Size of the whole image the sprite shows, not of a selected subtexture.
        /// </summary>
        public int SpriteGetWidth(int spriteId) {
            Sprite sprite = getFatSprite(spriteId).Sprite;
            return sprite.Image.Width;
        }

        public int SpriteGetHeight(int spriteId) {
            Sprite sprite = getFatSprite(spriteId).Sprite;
            return sprite.Image.Height;
        }


        public bool SpriteIsVisible(int spriteId) {
            Sprite sprite = getSprite(spriteId);
            return sprite.IsVisible;
        }


        public int SpriteGetPriority(int spriteId) {
            Sprite sprite = getSprite(spriteId);
            return sprite.Priority;
        }


        /// <summary>
        /// Joins the sprite's tags with commas and drops the trailing one.
        /// </summary>
        public string SpriteGetTags(int spriteId) {
            Sprite sprite = getSprite(spriteId);
            string tags = "";
            var names = sprite.Tags;
            foreach (var name in names) {
                tags += name + ",";
            }
            tags = tags.TrimEnd(',');
            return tags;
        }


        /// <summary>
        /// Converts pixels back to BASIC units: x-position 96 with XStep 4 gives 24; the division
        /// is in double and the cast truncates toward zero.
        /// </summary>
        public int SpriteGetX(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            Sprite sprite = fatSprite.Sprite;
            return (int)(sprite.GetAttribute("x-position").CastToInt() / fatSprite.XStep);
        }


        public int SpriteGetY(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            Sprite sprite = fatSprite.Sprite;
            return (int)(sprite.GetAttribute("y-position").CastToInt() / fatSprite.YStep);
        }


        public double SpriteGetXStep(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            return fatSprite.XStep;
        }

        public double SpriteGetYStep(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            return fatSprite.YStep;
        }


        /// <summary>
        /// Divides out the base size: x-scale 6 with XSize 2 reports 3, the factor SpriteScale
        /// would have been given.
        /// </summary>
        public double SpriteGetXScale(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            Sprite sprite = fatSprite.Sprite;
            return sprite.GetAttribute("x-scale").CastToDouble() / fatSprite.XSize;
        }
    
                
        public double SpriteGetYScale(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            Sprite sprite = fatSprite.Sprite;
            return sprite.GetAttribute("y-scale").CastToDouble() / fatSprite.YSize;
        }

        public double SpriteGetXSize(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            return fatSprite.XSize;
        }

        public double SpriteGetYSize(int spriteId) {
            FatSprite fatSprite = getFatSprite(spriteId);
            return fatSprite.YSize;
        }


        public double SpriteGetRotation(int spriteId) {
            Sprite sprite = getSprite(spriteId);
            return sprite.GetAttribute("z-rotate").CastToDouble();
        }


        public uint SpriteGetTint(int spriteId) {
            Sprite sprite = getSprite(spriteId);
            return sprite.GetAttribute("tint").CastToColor();
        }


        public void SpriteSelect(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            selectedSprite = spriteId;
        }


        /// <summary>
        /// A slot in another mode is freed first, then a new sprite is made: centred on the view,
        /// priority equal to the slot id, double clicks on, step and size 1. A slot already in
        /// bitmap mode keeps its sprite, position and scale and only swaps the image and resets the
        /// shader.
        /// </summary>
        public void SpriteBindBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId >= bitmaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) {
                throw new BasicException(BasicError.NoBitmap);
            }
            if (sprites[selectedSprite].Mode != Mode.Bitmap) {
                SpriteFree();
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (sprite == null) {
                sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
                sprite.Priority = selectedSprite;
                sprite.AcceptDoubleClick = true;
                sprite.Move(width / 2, height / 2);
                sprites[selectedSprite].Mode = Mode.Bitmap;
                sprites[selectedSprite].BitmapId = bitmapId;
                sprites[selectedSprite].Sprite = sprite;
                sprites[selectedSprite].TilemapId = 0;
                sprites[selectedSprite].TilemapSprite = null;
                sprites[selectedSprite].ShaderId = 0;
                sprites[selectedSprite].XStep = 1.0;
                sprites[selectedSprite].YStep = 1.0;
                sprites[selectedSprite].XSize = 1.0;
                sprites[selectedSprite].YSize = 1.0;
            }
            else {
                sprite.SetImage(bitmap);
                sprite.SetShader(defaultShader);
                sprites[selectedSprite].BitmapId = bitmapId;
                sprites[selectedSprite].ShaderId = 0;
            }
        }


        /// <summary>
        /// Same flow as SpriteBindBitmap for tilemaps. A new slot also gets a pool copy of the
        /// tilemap sprite in Sprite, so the generic sprite commands act on it.
        /// </summary>
        public void SpriteBindTilemap(int tilemapId) {
            if (tilemapId < 1 || tilemapId >= tilemaps.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Tilemap tilemap = tilemaps[tilemapId].Tilemap;
            if (tilemap == null) {
                throw new BasicException(BasicError.NoTilemap);
            }
            if (sprites[selectedSprite].Mode != Mode.Tilemap) {
                SpriteFree();
            }
            TilemapSprite tilemapSprite = sprites[selectedSprite].TilemapSprite;
            if (tilemapSprite == null) {
                tilemapSprite = sandbox.ObjectFactory.NewTilemapSprite(tilemap, thisId);
                tilemapSprite.Priority = selectedSprite;
                tilemapSprite.AcceptDoubleClick = true;
                tilemapSprite.Move(width / 2, height / 2);
                sprites[selectedSprite].Mode = Mode.Tilemap;
                sprites[selectedSprite].BitmapId = 0;
                sprites[selectedSprite].Sprite = (sandbox.ObjectPool.Copy(tilemapSprite) as Sprite);
                sprites[selectedSprite].TilemapId = tilemapId;
                sprites[selectedSprite].TilemapSprite = tilemapSprite;
                sprites[selectedSprite].ShaderId = 0;
                sprites[selectedSprite].XStep = 1.0;
                sprites[selectedSprite].YStep = 1.0;
                sprites[selectedSprite].XSize = 1.0;
                sprites[selectedSprite].YSize = 1.0;
            }
            else {
                tilemapSprite.SetTilemap(tilemap);
                tilemapSprite.SetShader(defaultShader);
                sprites[selectedSprite].TilemapId = tilemapId;
                sprites[selectedSprite].ShaderId = 0;
            }
        }


        /// <summary>
        /// The shader id is checked before the slot's mode, so an empty sprite slot with a bad
        /// shader id reports the shader error.
        /// </summary>
        public void SpriteSetShader(int shaderId) {
            if (shaderId < 1 || shaderId >= shaders.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            Shader shader = shaders[shaderId].Shader;
            if (shader == null) {
                throw new BasicException(BasicError.NoShader);
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.SetShader(shader);
            sprites[selectedSprite].ShaderId = shaderId;
        }


        /// <summary>
        /// Returns the sprite to the default shader and records ShaderId 0.
        /// </summary>
        public void SpriteSetShaderOff() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.SetShader(defaultShader);
            sprites[selectedSprite].ShaderId = 0;
        }


        /// <summary>
        /// Subtextures exist only for bitmap sprites; SpriteSelectAll goes back to the full image.
        /// </summary>
        public void SpriteSelectSub(string name) {
            if (sprites[selectedSprite].Mode != Mode.Bitmap) {
                throw new BasicException(BasicError.NoBitmap);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (!sprite.HasSubTexture(name)) {
                throw new BasicException(BasicError.SubtextureNotFound, name);
            }
            sprite.SelectSubTexture (name);
        }


        public void SpriteSelectAll() {
            if (sprites[selectedSprite].Mode != Mode.Bitmap) {
                throw new BasicException(BasicError.NoBitmap);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.SelectSubTextureFull();
        }

        public void SpriteShow() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.Show();
        }


        public void SpriteHide() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.Hide();
        }


        /// <summary>
        /// BASE * 8 is 32768, so priorities run from -32768 to 32767.
        /// </summary>
        public void SpritePriority(int priority) {
            if (priority < -BASE * 8 || priority >= BASE * 8) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.Priority = priority;
        }


        /// <summary>
        /// Adds a tag that SpriteGetTags lists and the tag form of SpriteHit filters on.
        /// </summary>
        public void SpriteTag(string tag) {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.Tag(tag);
        }


        /// <summary>
        /// Shows the image unscaled at the view centre with rotation reset and step and size back
        /// to 1. The sizing reads the whole Image, so a sprite with a selected subtexture throws
        /// ModifierNotForSubtextures.
        /// </summary>
        public void SpriteCenter() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (sprite.SubTexture != null) {
                throw new BasicException(BasicError.ModifierNotForSubtextures);
            }
            Bitmap bitmap = sprite.Image as Bitmap;
            int imageWidth = bitmap.Width;
            int imageHeight = bitmap.Height;
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            double xSize = 1.0;
            double ySize = 1.0;
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = imageWidth;
            int textureCoordinateHeight = imageHeight;
            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0f, 0f, xScale, yScale, textureCoordinateWidth, textureCoordinateHeight);
            sprites[selectedSprite].XStep = 1.0;
            sprites[selectedSprite].YStep = 1.0;
            sprites[selectedSprite].XSize = xSize;
            sprites[selectedSprite].YSize = ySize;
        }


        /// <summary>
        /// Scales each axis by view over image: a 640x200 image in a 1280x800 view gets 2 by 4, and
        /// XSize and YSize record those factors so later SpriteScale calls multiply on top.
        /// </summary>
        public void SpriteStretch() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (sprite.SubTexture != null) {
                throw new BasicException(BasicError.ModifierNotForSubtextures);
            }
            Bitmap bitmap = sprite.Image as Bitmap;
            int imageWidth = bitmap.Width;
            int imageHeight = bitmap.Height;
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            double xSize = xRatio;
            double ySize = yRatio;
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = imageWidth;
            int textureCoordinateHeight = imageHeight;
            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0f, 0f, xScale, yScale, textureCoordinateWidth, textureCoordinateHeight);
            sprites[selectedSprite].XStep = 1.0;
            sprites[selectedSprite].YStep = 1.0;
            sprites[selectedSprite].XSize = xSize;
            sprites[selectedSprite].YSize = ySize;
        }


        /// <summary>
        /// Uses the larger ratio on both axes: the 640x200 image in a 1280x800 view gets 4 by 4 and
        /// covers the view.
        /// </summary>
        public void SpriteFill() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (sprite.SubTexture != null) {
                throw new BasicException(BasicError.ModifierNotForSubtextures);
            }
            Bitmap bitmap = sprite.Image as Bitmap;
            int imageWidth = bitmap.Width;
            int imageHeight = bitmap.Height;
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            double xSize = maxRatio;
            double ySize = maxRatio;
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = imageWidth;
            int textureCoordinateHeight = imageHeight;
            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0f, 0f, xScale, yScale, textureCoordinateWidth, textureCoordinateHeight);
            sprites[selectedSprite].XStep = 1.0;
            sprites[selectedSprite].YStep = 1.0;
            sprites[selectedSprite].XSize = xSize;
            sprites[selectedSprite].YSize = ySize;
        }


        /// <summary>
        /// Uses the smaller ratio on both axes: the 640x200 image in a 1280x800 view gets 2 by 2
        /// and stays wholly visible.
        /// </summary>
        public void SpriteFit() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (sprite.SubTexture != null) {
                throw new BasicException(BasicError.ModifierNotForSubtextures);
            }
            Bitmap bitmap = sprite.Image as Bitmap;
            int imageWidth = bitmap.Width;
            int imageHeight = bitmap.Height;
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            double xSize = System.Math.Min(xRatio, yRatio);
            double ySize = System.Math.Min(xRatio, yRatio);
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = imageWidth;
            int textureCoordinateHeight = imageHeight;
            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0f, 0f, xScale, yScale, textureCoordinateWidth, textureCoordinateHeight);
            sprites[selectedSprite].XStep = 1.0;
            sprites[selectedSprite].YStep = 1.0;
            sprites[selectedSprite].XSize = xSize;
            sprites[selectedSprite].YSize = ySize;
        }


        /// <summary>
        /// Keeps scale 1 and passes the ratios and the view size to SetTextureCoordinates instead,
        /// recording size 1.
        /// </summary>
        public void SpriteTile() {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (sprite.SubTexture != null) {
                throw new BasicException(BasicError.ModifierNotForSubtextures);
            }
            Bitmap bitmap = sprite.Image as Bitmap;
            int imageWidth = bitmap.Width;
            int imageHeight = bitmap.Height;
            double xRatio = ((double)width / (double)imageWidth);
            double yRatio = ((double)height / (double)imageHeight);
            double maxRatio = System.Math.Max(xRatio, yRatio);
            double minRatio = System.Math.Min(xRatio, yRatio);
            double xSize = 1;
            double ySize = 1;
            float xScale = 1;
            float yScale = 1;
            int textureCoordinateWidth = width;
            int textureCoordinateHeight = height;
            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0f, 0f, (float)xRatio, (float)yRatio, textureCoordinateWidth, textureCoordinateHeight);
            sprites[selectedSprite].XStep = 1.0;
            sprites[selectedSprite].YStep = 1.0;
            sprites[selectedSprite].XSize = 1;
            sprites[selectedSprite].YSize = 1;
        }


        /// <summary>
        /// Anchors are fractions of the sprite from 0 to 1 on each axis; values outside throw
        /// IllegalQuantity.
        /// </summary>
        public void SpriteAnchor(float anchorX, float anchorY) {
            if (anchorX < 0.0f || anchorX > 1.0f || anchorY < 0.0f || anchorY > 1.0f) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.AnchorX = anchorX;
            sprite.AnchorY = anchorY;
        }


        /// <summary>
        /// Changes the base size while keeping the user scale: x-scale 6 with XSize 2 means user
        /// scale 3, so a new XSize of 4 rescales to 12. Sizes are 1 to 16.
        /// </summary>
        public void SpriteXYSize(double xSize, double ySize) {
            if (xSize < 1.0 || xSize > 16.0 || ySize < 1.0 || ySize > 16.0) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            double xScale = sprite.GetAttribute("x-scale").CastToDouble() / sprites[selectedSprite].XSize;
            double yScale = sprite.GetAttribute("y-scale").CastToDouble() / sprites[selectedSprite].YSize;
            sprite.Scale(xSize * xScale, ySize * yScale);
            sprites[selectedSprite].XSize = xSize;
            sprites[selectedSprite].YSize = ySize;
        }


        /// <summary>
        /// Keeps the sprite at the same BASIC coordinates under the new step: pixel 96 with step 4
        /// is 24, and a new step 2 moves it to pixel 48. Steps are 1 to 16.
        /// </summary>
        public void SpriteXYStep(double xStep, double yStep) {
            if (xStep < 1.0 || xStep > 16.0 || yStep < 1.0 || yStep > 16.0) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            double xPosition = sprite.GetAttribute("x-position").CastToDouble() / sprites[selectedSprite].XStep;
            double yPosition = sprite.GetAttribute("y-position").CastToDouble() / sprites[selectedSprite].YStep;
            sprite.Move((int)System.Math.Round(xStep * xPosition), (int)System.Math.Round(yStep * yPosition));
            sprites[selectedSprite].XStep = xStep;
            sprites[selectedSprite].YStep = yStep;
        }


        /// <summary>
        /// Coordinates are BASIC units in the 16-bit signed range, multiplied by the step and
        /// rounded. Duration 0 moves at once; otherwise 25 to 1000000 is passed to MoveTo with
        /// enqueue.
        /// </summary>
        public void SpriteMove(int xPosition, int yPosition, int duration = 0, bool enqueue = true) {
            if (xPosition < -32768 || xPosition > 32767 || yPosition < -32768 || yPosition > 32767) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (duration != 0) {
                if (duration < 25 || duration > 1000000) {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            double xStep = sprites[selectedSprite].XStep;
            double yStep = sprites[selectedSprite].YStep;
            if (duration == 0) {
                sprite.Move((int)System.Math.Round(xStep * xPosition), (int)System.Math.Round(yStep * yPosition));
            }
            else {
                sprite.MoveTo((int)System.Math.Round(xStep * xPosition), (int)System.Math.Round(yStep * yPosition), duration, enqueue);
            }
        }


        /// <summary>
        /// Same scaling by step as SpriteMove, applied to an offset from the current position.
        /// </summary>
        public void SpriteMoveRelative(int xPosition, int yPosition, int duration = 0, bool enqueue = true) {
            if (xPosition < -32768 || xPosition > 32767 || yPosition < -32768 || yPosition > 32767) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            double xStep = sprites[selectedSprite].XStep;
            double yStep = sprites[selectedSprite].YStep;
            if (duration == 0) {
                sprite.MoveRelative((int)System.Math.Round(xStep * xPosition), (int)System.Math.Round(yStep * yPosition));
            }
            else {
                sprite.MoveRelativeTo((int)System.Math.Round(xStep * xPosition), (int)System.Math.Round(yStep * yPosition), duration, enqueue);
            }
        }


        /// <summary>
        /// Scales from 0 to 65535 are multiplied by the base size: XSize 2 with xScale 1.5 gives 3.
        /// Duration follows the same rule as SpriteMove.
        /// </summary>
        public void SpriteScale(double xScale, double yScale, int duration = 0, bool enqueue = true) {
            if (xScale < 0.0 || xScale > 65535.0 || yScale < 0.0 || yScale > 65535.0) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (duration != 0) {
                if (duration < 25 || duration > 1000000) {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            double xSize = sprites[selectedSprite].XSize;
            double ySize = sprites[selectedSprite].YSize;
            if (duration == 0) {
                sprite.Scale(xSize * xScale, ySize * yScale);
            }
            else {
                sprite.ScaleTo(xSize * xScale, ySize * yScale, duration, enqueue);
            }
        }


        /// <summary>
        /// Degrees from -36000 to 36000; duration follows the same rule as SpriteMove.
        /// </summary>
        public void SpriteRotate(double degrees, int duration = 0, bool enqueue = true) {
            if (degrees < -36000.0 || degrees > 36000.0) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (duration != 0) {
                if (duration < 25 || duration > 1000000) {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (duration == 0) {
                sprite.Rotate(degrees);
            }
            else {
                sprite.RotateTo(degrees, duration, enqueue);
            }
        }


        /// <summary>
        /// Duration follows the same rule as SpriteMove; the color itself is not range-checked.
        /// </summary>
        public void SpriteTint(uint color, int duration = 0, bool enqueue = true) {
            if (duration != 0) {
                if (duration < 25 || duration > 1000000) {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
            }
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            if (duration == 0) {
                sprite.Tint(color);
            }
            else {
                sprite.TintTo(color, duration, enqueue);
            }
        }


        /// <summary>
        /// Mirroring is the horizontal flag; SpriteFlip sets the vertical one.
        /// </summary>
        public void SpriteMirror(bool mirror) {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.MirrorX = mirror;
        }


        public void SpriteFlip(bool flip) {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.MirrorY = flip;
        }


        public void SpriteBorder(uint color) {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.Border = color;
        }


        public void SpriteCollisionCircle(int radius) {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.CollisionCircle = radius;
        }


        public void SpriteCollisionCircleColor(uint color) {
            if (sprites[selectedSprite].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[selectedSprite].Sprite;
            sprite.CollisionCircleColor = color;
        }


        /// <summary>
        /// Releases both objects, then resets the selected slot to its empty defaults: Mode.None,
        /// ids 0, step and size 1. If the released sprite was being dragged, the drag state is
        /// cleared as well.
        /// </summary>
        public void SpriteFree() {
            Sprite sprite = sprites[selectedSprite].Sprite;
            sandbox.ObjectPool.Free(sprite);
            TilemapSprite tilemapSprite = sprites[selectedSprite].TilemapSprite;
            sandbox.ObjectPool.Free(tilemapSprite);
            tilemapSprite = null;
            sprites[selectedSprite].Mode = Mode.None;
            sprites[selectedSprite].BitmapId = 0;
            sprites[selectedSprite].Sprite = null;
            sprites[selectedSprite].TilemapId = 0;
            sprites[selectedSprite].TilemapSprite = null;
            sprites[selectedSprite].ShaderId = 0;
            sprites[selectedSprite].XStep = 1.0;
            sprites[selectedSprite].YStep = 1.0;
            sprites[selectedSprite].XSize = 1.0;
            sprites[selectedSprite].YSize = 1.0;
            if (isSpriteClicked && spriteSelected == sprite) {
                ResetSpriteClicked();
            }
        }


        /// <summary>
        /// Reports the sprite's own hover flag for any bound slot, not only the selected one.
        /// </summary>
        public bool SpriteMouseOver(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[spriteId].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[spriteId].Sprite;
            return sprite.IsHover;
        }


        public bool SpriteClicked(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[spriteId].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[spriteId].Sprite;
            return sprite.IsClicked;
        }


        /// <summary>
        /// Reading a double click consumes it: the flag is cleared, so the next call returns false
        /// until another double click.
        /// </summary>
        public bool SpriteDoubleClicked(int spriteId) {
            if (spriteId < 1 || spriteId >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[spriteId].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite sprite = sprites[spriteId].Sprite;
            bool doubleClicked = sprite.IsDoubleClicked;
            if (doubleClicked) {
                sprite.IsDoubleClicked = false;
            }
            return doubleClicked;
        }


        /// <summary>
        /// Tests against every visible render child of this view except the console sprite and
        /// itself, returning the first positive Hit result or 0; an invisible sprite returns 0
        /// without testing.
        /// </summary>
        public int SpriteHit(int id) {
            if (id < 1 || id >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[id].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            int hit = 0;
            Sprite sprite = sprites[id].Sprite;
            if (!sprite.IsVisible) {
                return 0;
            }
            var views = sandbox.ObjectTrees.GetRenderChildren(thisId);
            foreach (var view in views) {
                if (view != textmapSprite && sprite != view) {
                    if (view.IsVisible) {
                        Sprite sprite2 = view as Sprite;
                        hit = sprite.Hit(sprite2);
                        if (hit > 0) {
                            break;
                        }
                    }
                }
            }
            return hit;
        }


        /// <summary>
        /// Both ids must be bound; if either sprite is hidden the result is 0 without a test.
        /// </summary>
        public int SpriteHit(int a, int b) {
            if (a < 1 || a >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (b < 1 || b >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[a].Mode == Mode.None || sprites[b].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            Sprite A = sprites[a].Sprite;
            if (!A.IsVisible) {
                return 0;
            }
            Sprite B = sprites[b].Sprite;
            if (!B.IsVisible) {
                return 0;
            }
            return A.Hit(B);
        }


        /// <summary>
        /// Like SpriteHit(id) but only children carrying the tag are tested.
        /// </summary>
        public int SpriteHit(int id, string tag) {
            if (id < 1 || id >= sprites.Length) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[id].Mode == Mode.None) {
                throw new BasicException(BasicError.NoSprite);
            }
            int hit = 0;
            Sprite sprite = sprites[id].Sprite;
            if (!sprite.IsVisible) {
                return 0;
            }
            var views = sandbox.ObjectTrees.GetRenderChildren(thisId);
            foreach (var view in views) {
                if (view != textmapSprite && sprite != view) {
                    if (view.IsVisible) {
                        Sprite sprite2 = view as Sprite;
                        if (sprite2.Tags.Contains(tag)) {
                            hit = sprite.Hit(sprite2);
                            if (hit > 0) {
                                break;
                            }
                        }
                    }
                }
            }
            return hit;
        }


        /// <summary>
        /// Rebuilds the console to fill the view: columns and rows are view size over tile size, so
        /// 1280x800 with 8x8 tiles gives 160x100. Keyboard focus moves to the new textmap only if
        /// the old one had it, and the console sprite gets priority BASE * 4 = 16384.
        /// </summary>
        public void InitTextScreen() {
            bool focus = sandbox.Focus == textmap;
            sandbox.ObjectPool.Free(textmap);
            textmap = null;
            sandbox.ObjectPool.Free(textmapSprite);
            textmapSprite = null;
            Tileset tileset = sandbox.ObjectFactory.NewTileset(Program.AssetsPath + @"CharacterSets/BasicCharset.lts", thisId);
            int tileWidth = tileset.TileWidth;
            int tileHeight = tileset.TileHeight;
            int columns = width / tileWidth;
            int rows = height / tileHeight;
            textmap = sandbox.ObjectFactory.NewTextmap(columns, rows, tileset, thisId);
            textmapSprite = sandbox.ObjectFactory.NewTextmapSprite(textmap, thisId);
            textmapSprite.Priority = BASE * 4;
            textmapSprite.Show();
            textmapSprite.Center();
            if (focus) {
                sandbox.Focus = textmap;
            }
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }


        /// <summary>
        /// Loads the charset file again and hands it to the console; the local reference is
        /// released once the textmap has it.
        /// </summary>
        public void TextResetTileset() {
            Tileset tileset = sandbox.ObjectFactory.NewTileset(Program.AssetsPath + @"CharacterSets/BasicCharset.lts", thisId);
            textmap.SetTileset(tileset);
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }


        public void TextCls() {
            textmap.Clear();
        }


        public void TextHome() {
            textmap.Locate(0, 0);
        }


        public void TextAutoScroll(bool state) {
            textmap.AutoScroll = state;
        }


        public void TextInk(uint ink) {
            textmap.Ink = ink;
        }


        public void TextHighlight(uint highlight) {
            textmap.Highlight = highlight;
        }


        public void TextBlink(bool blink) {
            textmap.Blink(blink);
        }


        public void TextBold(bool bold) {
            textmap.Bold(bold);
        }


        public void TextUnderline(bool underline) {
            textmap.Underline(underline);
        }


        /// <summary>
        /// Both coordinates are checked against the console's columns and rows before reading.
        /// </summary>
        public int TextGetChar(int x, int y) {
            if (x < 0 || x >= textmap.Columns || y < 0 || y >= textmap.Rows) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return textmap.GetChar(x, y);
        }


        public void TextLocateX(int x) {
            if (x < 0 || x >= textmap.Columns) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            textmap.LocateX(x);
        }


        public void TextLocateY(int y) {
            if (y < 0 || y >= textmap.Rows) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            textmap.LocateY(y);
        }

        /// <summary>
        /// Forwards to the console; TextCursorReset instead restores the cursor display settings.
        /// </summary>
        public void TextResetCursor() {
            textmap.ResetCursor();
        }


        public void TextCursor(int x, int y) {
            if (x < 0 || x >= textmap.Columns || y < 0 || y >= textmap.Rows) {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            textmap.Locate(x, y);
        }


        /// <summary>
        /// CursorShow takes 1 for shown, 0 for hidden and 2 for the automatic mode.
        /// </summary>
        public void TextCursorShow() {
            textmap.CursorShow = 1;
        }


        public void TextCursorHide() {
            textmap.CursorShow = 0;
        }

        public void TextCursorAuto() {
            textmap.CursorShow = 2;
        }


        public void TextCursorBlink(bool blink) {
            textmap.CursorBlink = blink;
        }


        public void TextCursorTint(uint color) {
            textmap.CursorColor = color;
        }


        /// <summary>
        /// Restores the same cursor settings ClearAll applies.
        /// </summary>
        public void TextCursorReset() {
            textmap.CursorShow = 2;
            textmap.CursorBlink = true;
            textmap.CursorColor = 0xff00ffff;
        }


        public void TextResetInputState() {
            textmap.ResetInputState();
        }


        public void TextSetDefaultInputBuffer(string input) {
            textmap.DefaultInputBuffer = input;
        }


        /// <summary>
        /// Moves focus from the console sprite to the textmap so typed keys reach the input line;
        /// other focus holders keep focus.
        /// </summary>
        public bool TextInputLine() {
            if (sandbox.Focus == textmapSprite) {
                sandbox.Focus = textmap;
            }
            return textmap.InputLine();
        }


        /// <summary>
        /// Same focus hand-over as TextInputLine, then the console's BASIC line input.
        /// </summary>
        public bool TextInputBasicLine() {
            if (sandbox.Focus == textmapSprite) {
                sandbox.Focus = textmap;
            }
            return textmap.InputBasicLine();
        }


        public string TextGetInputBuffer() {
            return textmap.InputBuffer;
        }


        /// <summary>
        /// Ends the line only when the cursor is not at column 0, so repeated calls do not add
        /// blank lines.
        /// </summary>
        public void TextNewLine() {
            if (textmap.CursorX != 0) {
                textmap.PrintLine();
            }
        }


        public void TextPrint(char ch, bool logicalLines = false) {
            textmap.Print(ch, logicalLines);
        }


        public void TextPrint(string text, bool logicalLines = false) {
            textmap.Print(text, logicalLines);
        }


        public void TextPrintLine() {
            textmap.PrintLine();
        }


        public void TextPrintLine(string text, bool logicalLines = false) {
            textmap.PrintLine(text, logicalLines);
        }


        public void TextPrintTab(int tab) {
            textmap.PrintTab(tab, true);
        }


        public void TextPrintTab(int tabX, int tabY) {
            textmap.PrintTab(tabX, tabY);
        }


        /// <summary>
        /// Same zone arithmetic as TPrintComma, on the console cursor; zone 0 throws
        /// DivideByZeroException.
        /// </summary>
        public void TextPrintComma(int zone) {
            int tabX = textmap.CursorX;
            int add = zone - tabX % zone;
            textmap.PrintTab(tabX + add);
        }


        public void TextPrintCenter(string text) {
            textmap.Center(text);
        }


        public void TextPrintCenter(string text, uint highlight) {
            textmap.Center(text, highlight);
        }


        public void TextPrintLine(int? align, int? row, string text, uint? ink, uint? highlight) {
            textmap.PrintLine(align, row, text, ink, highlight);
        }


        public void TextPrintWordWrap(string text) {
            textmap.WordWrap(text);
        }

        
        /// <summary>
        /// Prints each newline-separated line of error in a fixed ink with no highlight or style,
        /// starting on a fresh line, then restores the previous ink, highlight and styles; "a\nb"
        /// prints two lines.
        /// </summary>
        public void TextPrintError(string error) {
            uint prevInk = textmap.Ink;
            uint prevHighlight = textmap.Highlight;
            bool prevBlink = textmap.IsBlink;
            bool prevBold = textmap.IsBold;
            bool prevUnderline = textmap.IsUnderline;
            if (textmap.CursorX != 0) {
                textmap.PrintLine();
            }
            textmap.Ink = 0xff0000ff;
            textmap.Highlight = 0;
            textmap.Blink(false);
            textmap.Bold(false);
            textmap.Underline(false);
            string[] lines = error.Split('\n');
            foreach (var line in lines) {
                textmap.PrintLine(line);
            }
            textmap.Ink = prevInk;
            textmap.Highlight = prevHighlight;
            textmap.Blink(prevBlink);
            textmap.Bold(prevBold);
            textmap.Underline(prevUnderline);
        }


        /// <summary>
        /// Builds an edit screen: a textmap with a title on row 0 and a key-help bar padded to full
        /// width on the last row, plus a code editor two tile rows shorter than the view, 800 - 2 *
        /// 16 = 768 with 16-pixel tiles. Both stay out of the render tree at maximum priority, and
        /// renderChildren draws them while editMode is set.
        /// </summary>
        public void RunEditor(Code code) {
            Tileset tileset = sandbox.ResourceManager.LoadBasicTileset(thisId);
            int tileWidth = tileset.TileWidth;
            int tileHeight = tileset.TileHeight;
            int columns = width / tileWidth;
            int rows = height / tileHeight;
            editorTextmap = sandbox.ObjectFactory.NewTextmap(columns, rows, tileset, thisId);
            editorTextmap.AutoScroll = false;
            editorTextmap.Center("EDIT MODE", 0xff0000ff);
            editorTextmap.PrintLine();
            editorTextmap.Locate(0, rows - 1);
            editorTextmap.Highlight = 0xffff0000;
            // Padding to the column count makes the highlight span the whole bottom row.
            editorTextmap.Print(" Press F5 to run, F6 to debug, F8 to toggle screens, ESC to quit edit mode".PadRight(columns), false);
            editorTextmapSprite = sandbox.ObjectFactory.NewTextmapSprite(editorTextmap, thisId);
            editorTextmapSprite.IncludeInRenderTree = false;
            editorTextmapSprite.Priority = Int32.MaxValue;
            editorTextmapSprite.Show();
            editorTextmapSprite.Center();
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
            codeEditor = sandbox.ObjectFactory.NewCodeEditor(width, height - tileHeight * 2, code, true, false, false, thisId);
            codeEditor.IncludeInRenderTree = false;
            codeEditor.Priority = Int32.MaxValue;
            codeEditor.Show();
            codeEditor.Move(width / 2, height / 2);
            editMode = true;
        }


        /// <summary>
        /// Both parts must be visible for renderChildren to draw the editor instead of the
        /// program's sprites.
        /// </summary>
        public void ShowEditor() {
            editorTextmapSprite.Show();
            codeEditor.Show();
        }


        public void HideEditor() {
            editorTextmapSprite.Hide();
            codeEditor.Hide();
        }


        /// <summary>
        /// Releases all three edit-mode objects and leaves edit mode, so renderChildren draws the
        /// program's sprites again.
        /// </summary>
        public void StopEditor() {
            sandbox.ObjectPool.Free(codeEditor);
            codeEditor = null;
            sandbox.ObjectPool.Free(editorTextmap);
            editorTextmap = null;
            sandbox.ObjectPool.Free(editorTextmapSprite);
            editorTextmapSprite = null;
            editMode = false;
        }


        /// <summary>
        /// Replaces any earlier debugger view with a new fixed-size one anchored at the right edge,
        /// and adds a divider beside it. Both stay out of the render tree and are drawn by
        /// renderChildren when visible; the divider's four events are handled in eventHandler.
        /// </summary>
        public void RunDebugger() {
            BasicInterpreter basicInterpreter = process as BasicInterpreter;
            sandbox.ObjectPool.Free(basicDebuggerView);
            basicDebuggerView = null;
            basicDebuggerView = sandbox.ObjectFactory.NewBasicDebuggerView(426, 800, basicInterpreter, thisId);
            basicDebuggerView.IncludeInRenderTree = false;
            basicDebuggerView.Priority = Int32.MaxValue;
            basicDebuggerView.Move(1280, 0);
            basicDebuggerView.HAlign(HorizontalAlignment.Right);
            basicDebuggerView.VAlign(VerticalAlignment.Top);
            verticalDivider = sandbox.ObjectFactory.NewVerticalDivider(802, 6, thisId);
            verticalDivider.IncludeInRenderTree = false;
            verticalDivider.Priority = Int32.MaxValue;
            verticalDivider.Move(847, -1);
            SubscribeEvent(verticalDivider, "dividerMove");
            SubscribeEvent(verticalDivider, "dividerMoved");
            SubscribeEvent(verticalDivider, "dividerCollapsed");
            SubscribeEvent(verticalDivider, "dividerExpanded");
        }


        public void ShowDebugger() {
            basicDebuggerView.Show();
            verticalDivider.Show();
            showDebugger = true;
        }


        public void HideDebugger() {
            basicDebuggerView.Hide();
            verticalDivider.Hide();
            showDebugger = false;
        }


        /// <summary>
        /// Uses showDebugger, which only ShowDebugger and HideDebugger change.
        /// </summary>
        public void ToggleDebugger() {
            if (!showDebugger) {
                ShowDebugger();
            }
            else {
                HideDebugger();
            }
        }


        public void PauseDebugging() {
            basicDebuggerView.PauseDebugging();
        }


        /// <summary>
        /// Shows the debugger before stepping so the step is visible.
        /// </summary>
        public void SingleStepDebugging() {
            ShowDebugger();
            basicDebuggerView.SingleStepDebugging();
        }


        /// <summary>
        /// A breakpoint on the line opens the debugger in single-step mode; the position display
        /// updates only while the debugger is shown.
        /// </summary>
        public void UpdateDebugger(int lineNumber, int linePosition) {
            if (basicDebuggerView.IsBreakpoint(lineNumber)) {
                SingleStepDebugging();
            }
            if (showDebugger) {
                basicDebuggerView.UpdateLine(lineNumber, linePosition);
            }
        }


        /// <summary>
        /// Releases the debugger view and divider and leaves both fields null.
        /// </summary>
        public void FreeDebugger() {
            sandbox.ObjectPool.Free(basicDebuggerView);
            basicDebuggerView = null;
            sandbox.ObjectPool.Free(verticalDivider);
            verticalDivider = null;
        }


        /// <summary>
        /// Clears the whole Control-drag state, including the selected sprite that Control-wheel
        /// scales.
        /// </summary>
        public void ResetSpriteClicked() {
            isSpriteClicked = false;
            spriteSelected = null;
            isSpriteMoving = false;
            spriteX = 0;
            spriteY = 0;
            spriteClickedX = 0;
            spriteClickedY = 0;
        }


        /// <summary>
        /// While no program runs, a Control-click on a bound sprite starts a drag: its pixel
        /// position and the mouse position are recorded and the event is consumed. A click without
        /// Control cancels any selection. Otherwise the base view handles the event.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region) {
            BasicInterpreter basicInterpreter = process as BasicInterpreter;
            if (!basicInterpreter.IsProgramRunning) {
                if (Input.ControlKey) {
                    for (int i = 0; i < sprites.Length; i++) {
                        Sprite sprite = sprites[i].Sprite;
                        if (sprite != null && to == sprite) {
                            isSpriteClicked = true;
                            spriteSelected = sprite;
                            isSpriteMoving = true;
                            spriteX = sprite.GetAttribute("x-position").CastToInt();
                            spriteY = sprite.GetAttribute("y-position").CastToInt();
                            spriteClickedX = Input.MouseXPosition;
                            spriteClickedY = Input.MouseYPosition;
                            return;
                        }
                    }
                }
                else {
                    ResetSpriteClicked();
                }
            }
            base.onMouseDown(from, to, region);
        }


        /// <summary>
        /// Ends a drag on the selected sprite and consumes the event; the selection stays, so
        /// Control-wheel can still scale that sprite.
        /// </summary>
        public override void onMouseUp(Object from, Object to, int region) {
            for (int i = 0; i < sprites.Length; i++) {
                Sprite sprite = sprites[i].Sprite;
                if (sprite != null) {
                    if (isSpriteClicked && spriteSelected == sprite) {
                        if (isSpriteMoving) {
                            isSpriteMoving = false;
                            spriteX = 0;
                            spriteY = 0;
                            spriteClickedX = 0;
                            spriteClickedY = 0;
                            return;
                        }
                    }
                }
            }
            base.onMouseUp(from, to, region);
        }

       
        /// <summary>
        /// Control-double-click raises the clicked sprite above all others: the highest priority
        /// among bound sprites, floored at 0, plus one, so priorities 3, 7 and 5 give 8. The event
        /// always reaches the base view as well.
        /// </summary>
        public override void onDoubleClicked(Object from, Object to, int region) {
            BasicInterpreter basicInterpreter = process as BasicInterpreter;
            if (!basicInterpreter.IsProgramRunning) {
                if (Input.ControlKey) {
                    int priority = 0;
                    for (int i = 0; i < sprites.Length; i++) {
                        Sprite sprite = sprites[i].Sprite;
                        if (sprite != null) {
                            int spritePriority = sprite.Priority;
                            if (spritePriority > priority) {
                                priority = spritePriority;
                            }
                        }
                    }
                    for (int i = 0; i < sprites.Length; i++) {
                        Sprite sprite = sprites[i].Sprite;
                        if (sprite != null) {
                            if (to == sprite) {
                                sprite.Priority = priority + 1;
                            }
                        }
                    }
                }
                else {
                    ResetSpriteClicked();
                }
            }
            base.onDoubleClicked(from, to, region);
        }


        /// <summary>
        /// Control-wheel scales the selected sprite by 10% of its current scale per notch: 2.0 with
        /// delta 1 becomes 2.2. Results outside 0.1 to 10 on either axis are ignored, and the event
        /// is consumed whenever a sprite is selected.
        /// </summary>
        public override void onMouseWheel(Object from, Object to, int delta) {
            BasicInterpreter basicInterpreter = process as BasicInterpreter;
            if (!basicInterpreter.IsProgramRunning) {
                if (Input.ControlKey) {
                    if (isSpriteClicked) {
                        Sprite sprite = spriteSelected;
                        if (sprite != null){
                            double xScale = sprite.GetAttribute("x-scale").CastToDouble();
                            double yScale = sprite.GetAttribute("y-scale").CastToDouble();
                            double adj = 0.1;
                            double xAdj = xScale + xScale * adj * delta;
                            double yAdj = yScale + yScale * adj * delta;
                            if (xAdj >= 0.1 && xAdj <= 10.0 && yAdj >= 0.1 && yAdj <= 10.0) {
                                sprite.Scale(xAdj, yAdj);
                            }
                            return;
                        }
                    }
                }
                else {
                    ResetSpriteClicked();
                }
            }
            base.onMouseWheel(from, to, delta);
        }


        /// <summary>
        /// Each tick of a drag, the mouse is clamped into the game window and the sprite moved by
        /// the mouse's offset from the grab point: grabbed at sprite x 100 with mouse x 500, mouse
        /// at 530 puts it at 130.
        /// </summary>
        protected override void interrupt(int deltaTime) {
            base.interrupt(deltaTime);
            if (isSpriteMoving) {
                int screenWidth = System.Math.Max(System.Math.Min(Input.MouseXPosition, Program.GameWindow.Width), 0);
                int screenHeight = System.Math.Max(System.Math.Min(Input.MouseYPosition, Program.GameWindow.Height), 0);
                int xAdj = screenWidth - spriteClickedX;
                int yAdj = screenHeight - spriteClickedY;
                spriteSelected.Move(spriteX + xAdj, spriteY + yAdj);
            }
        }


        /// <summary>
        /// Reacts only to events from the current divider; everything else is left to the base
        /// handler, which runs first.
        /// </summary>
        protected override void eventHandler(Event evt) {
            base.eventHandler(evt);
            if (verticalDivider != null && evt.From == verticalDivider) {
                switch (evt.Type) {
                    // dividerMove snapshots the pane widths at the start of a drag; dividerMoved
                    // then works relative to them.
                    case "dividerMove": {
                            leftPaneWidth = width - basicDebuggerView.Width;
                            rightPaneWidth = basicDebuggerView.Width;
                            break;
                        }
                    // Clamps the drag: the left pane stays at least the divider thickness and,
                    // unless collapsed, the right pane at least 426. With left 854, right 426 and
                    // delta 50, the right would shrink to 376, so delta becomes 0. The clamped
                    // delta goes back to the divider and the debugger is resized.
                    case "dividerMoved": {
                            int delta = Util.Int(evt.Parameters);
                            int newLeftPaneWidth = leftPaneWidth + delta;
                            int newRightPaneWidth = rightPaneWidth - delta;
                            int dividerWidth = verticalDivider.Thickness;
                            if (newLeftPaneWidth < dividerWidth) {
                                // Pushing left past the minimum: with thickness 6 and delta -900
                                // from left 854, newLeft is -46, so delta becomes -848, the left
                                // pane 6 and the right 1274.
                                delta = delta + dividerWidth - newLeftPaneWidth;
                                newLeftPaneWidth = dividerWidth;
                                newRightPaneWidth = rightPaneWidth - delta;
                            }
                            else if (newRightPaneWidth < 426 && !verticalDivider.IsCollapsed) {
                                delta = delta - (426 - newRightPaneWidth);
                                newLeftPaneWidth = leftPaneWidth + delta;
                                newRightPaneWidth = 426;
                            }
                            verticalDivider.ReturnMove(delta);
                            basicDebuggerView.Resize(newRightPaneWidth, basicDebuggerView.Height);
                            break;
                        }
                    // Remembers where the divider stood, then slides the divider to the right edge
                    // and the debugger out past it over 500 time units.
                    case "dividerCollapsed": {
                            dividerX = verticalDivider.GetAttribute("x-position").CastToInt();
                            leftPaneWidthCollapsed = 1280;
                            verticalDivider.ForceMoveTo(1280 - verticalDivider.Thickness, 500);
                            basicDebuggerView.MoveTo(1280 + basicDebuggerView.Width, 0, 500, false);
                            break;
                        }
                    // Slides the divider back to its remembered position and the debugger back to
                    // its anchor.
                    case "dividerExpanded": {
                            verticalDivider.ForceMoveTo(dividerX, 500);
                            basicDebuggerView.MoveTo(1280, 0, 500, false);
                            break;
                        }
                }
            }
        }


        /// <summary>
        /// Draws in view coordinates, dropping the scroll offset while isLocked is set. In edit
        /// mode with both parts visible only the editor is drawn; otherwise the sprite tree, then
        /// the border strips, then the debugger and divider on top.
        /// </summary>
        protected override void renderChildren(Ortho gl) {
            gl.PushMatrix();
            if (!isLocked) {
                gl.Translate(x1 - xOffset, y1 - yOffset);
            }
            else {
                gl.Translate(x1, y1);
            }
            if (editMode && editorTextmapSprite.IsVisible && codeEditor.IsVisible) {
                editorTextmapSprite.VRender(editorTextmapSprite.LiquidClass, gl);
                codeEditor.VRender(codeEditor.LiquidClass, gl);
            }
            else {
                sandbox.ObjectTrees.RenderChildren(thisId, gl);
                uint border = GetAttribute("border-color").CastToColor();
                // The border is four filled strips along the edges of a fixed 1280 by 800 area,
                // drawn over the sprites, each borderSize pixels thick.
                if (border != 0) {
                    if (borderSize != 0) {
                        int viewWidth = 1280;
                        int viewHeight = 800;
                        gl.Ink = border;
                        gl.RectangleFill(0, 0, viewWidth - 1, borderSize - 1);
                        gl.RectangleFill(0, viewHeight - (borderSize - 1), viewWidth - 1, viewHeight - 1);
                        gl.RectangleFill(0, borderSize, borderSize - 1, viewHeight - borderSize);
                        gl.RectangleFill(viewWidth - (borderSize - 1), borderSize, viewWidth - 1, viewHeight - borderSize);
                    }
                }
                if (basicDebuggerView.IsVisible) {
                    basicDebuggerView.VRender(basicDebuggerView.LiquidClass, gl);
                }
                if (verticalDivider.IsVisible) {
                    verticalDivider.VRender(verticalDivider.LiquidClass, gl);
                }
            }
            gl.PopMatrix();
        }


        /// <summary>
        /// Releases every pooled object the view owns before base.shutdown, then drops the table
        /// arrays and resets the screen struct. The clear* helpers broadcast remove events for each
        /// occupied slot and the screen on the way.
        /// </summary>
        protected override void shutdown() {
            sandbox.ObjectPool.Free(brush);
            brush = null;
            clearBrushes();
            sandbox.ObjectPool.Free(font);
            font = null;
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
            sandbox.ObjectPool.Free(defaultBitmap);
            defaultBitmap = null;
            sandbox.ObjectPool.Free(defaultFont);
            defaultFont = null;
            sandbox.ObjectPool.Free(defaultTileset);
            defaultTileset = null;
            sandbox.ObjectPool.Free(defaultTilemap);
            defaultTilemap = null;
            sandbox.ObjectPool.Free(defaultShader);
            defaultShader = null;
            sandbox.ObjectPool.Free(imageGenerator);
            imageGenerator = null;
            clearBitmaps();
            clearFonts();
            clearTilesets();
            clearTilemaps();
            clearShaders();
            clearSounds();
            clearScreen();
            clearSprites();
            sandbox.ObjectPool.Free(voice);
            voice = null;
            sandbox.ObjectPool.Free(textmap);
            textmap = null;
            sandbox.ObjectPool.Free(textmapSprite);
            textmapSprite = null;
            sandbox.ObjectPool.Free(codeEditor);
            codeEditor = null;
            sandbox.ObjectPool.Free(editorTextmap);
            editorTextmap = null;
            sandbox.ObjectPool.Free(editorTextmapSprite);
            editorTextmapSprite = null;
            sandbox.ObjectPool.Free(basicDebuggerView);
            basicDebuggerView = null;
            sandbox.ObjectPool.Free(verticalDivider);
            verticalDivider = null;
            base.shutdown();
            palette = null;
            areaVertices = null;
            bitmaps = null;
            fonts = null;
            tilesets = null;
            tilemaps = null;
            shaders = null;
            sounds = null;
            screen = new FatScreen();
            sprites = null;
            renderTarget = null;
        }

    }

}

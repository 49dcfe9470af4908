using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BrivoZo.Sprockets;
using static BrivoZo.Spriteforge.SpriteForge;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        #region Kernal
        /// <summary>
        /// Builds the dispatch table from each statement code to its handler. It must run before
        /// any statement is dispatched, because the table is allocated fresh here.
        /// </summary>
        private void initKernal()
        {
            // The table has one slot per enum name, so indexing by (int)Command only fits if the
            // Command values run without gaps from zero. A value at or above the count would throw
            // IndexOutOfRangeException on assignment.
            int numberOfCommands = Enum.GetNames(typeof(Command)).Length;
            // Any code not assigned below keeps a null entry in the new array.
            commands = new command[numberOfCommands];

            // SYS
            commands[(int)Command.ASSERT] = cmdAssert;
            commands[(int)Command.TRACE] = cmdTrace;
            commands[(int)Command.TRACK] = cmdTrack;
            commands[(int)Command.TRACK_OFF] = cmdTrackOff;
            commands[(int)Command.BREAKPOINT] = cmdBreakpoint;
            commands[(int)Command.BREAK] = cmdBreak;

            commands[(int)Command.CLR] = cmdClr;
            commands[(int)Command.SWAP] = cmdSwap;
            commands[(int)Command.SORT] = cmdSort;
            commands[(int)Command.STRING_SORT] = cmdSortString;

            commands[(int)Command.BEEP] = cmdBeep;
            commands[(int)Command.PAUSE] = cmdPause;
            commands[(int)Command.SLEEP] = cmdSleep;
            commands[(int)Command.RANDOMIZE] = cmdRandomize;

            commands[(int)Command.STOP] = cmdStop;
            commands[(int)Command.END] = cmdEnd;
            commands[(int)Command.ON_GOTO] = cmdOnGoto;

            // TEXT
            commands[(int)Command.CLS] = cmdCls;
            commands[(int)Command.AUTO_SCROLL] = cmdAutoScroll;
            commands[(int)Command.LOCATE_X] = cmdLocateXLegacy;
            commands[(int)Command.LOCATE_Y] = cmdLocateYLegacy;

            commands[(int)Command.GET_REAL] = cmdGetReal;
            commands[(int)Command.GET_STRING] = cmdGetString;
            commands[(int)Command.GET_KEY] = cmdGetKey;
            commands[(int)Command.INPUT] = cmdInput;
            commands[(int)Command.LINE_INPUT] = cmdLineInput;

            commands[(int)Command.PRINT] = cmdPrint;
            commands[(int)Command.PRINT_REAL] = cmdPrintRealLegacy;
            commands[(int)Command.PRINT_COMMA] = cmdPrintComma;
            commands[(int)Command.PRINT_SPC] = cmdPrintSpc;
            commands[(int)Command.PRINT_TAB] = cmdPrintTab;
            commands[(int)Command.PRINT_TAB_XY] = cmdPrintTabXY;
            commands[(int)Command.PRINT_ENTER] = cmdPrintEnter;
            commands[(int)Command.PRINT_LINE] = cmdPrintLine;
            commands[(int)Command.PRINT_CODE] = cmdPrintCode;
            commands[(int)Command.PRINT_SET_WORDWRAP] = cmdPrintWordWrap;

            commands[(int)Command.ZONE] = cmdZone;
            commands[(int)Command.BORDER] = cmdBorder;
            commands[(int)Command.BORDER_SIZE] = cmdBorderSize;
            commands[(int)Command.BACKGROUND] = cmdBackground;
            commands[(int)Command.INK] = cmdInk;
            commands[(int)Command.HIGHLIGHT] = cmdHighlight;
            commands[(int)Command.BLINK] = cmdBlink;
            commands[(int)Command.BOLD] = cmdBold;
            commands[(int)Command.UNDERLINE] = cmdUnderline;

            commands[(int)Command.CURSOR_RESET] = cmdCursorReset;
            commands[(int)Command.CURSOR_MOVE] = cmdCursorMove;
            commands[(int)Command.CURSOR_SHOW] = cmdCursorShow;
            commands[(int)Command.CURSOR_HIDE] = cmdCursorHide;
            commands[(int)Command.CURSOR_AUTO] = cmdCursorAuto;
            commands[(int)Command.CURSOR_BLINK] = cmdCursorBlink;
            commands[(int)Command.CURSOR_TINT] = cmdCursorTint;

            // ARRAY
            commands[(int)Command.ARRAY_ASSIGNMENT] = cmdArrayAssignment;
            commands[(int)Command.ARRAY_ASSIGNMENT_SET] = cmdArrayAssignmentSet;

            commands[(int)Command.ARRAY_ADD] = cmdArrayAdd;
            commands[(int)Command.ARRAY_ADD_SINGLE] = cmdArrayAddScalar;
            commands[(int)Command.ARRAY_ADD_SINGLE_SWAP] = cmdArrayAddScalarSwap;
            commands[(int)Command.ARRAY_SUBTRACT] = cmdArraySubtract;
            commands[(int)Command.ARRAY_SUBTRACT_SINGLE] = cmdArraySubtractScalar;
            commands[(int)Command.ARRAY_SUBTRACT_SINGLE_SWAP] = cmdArraySubtractScalarSwap;
            commands[(int)Command.ARRAY_MULTIPLY] = cmdArrayMultiply;
            commands[(int)Command.ARRAY_MULTIPLY_SINGLE] = cmdArrayMultiplyScalar;
            commands[(int)Command.ARRAY_MULTIPLY_SINGLE_SWAP] = cmdArrayMultiplyScalarSwap;
            commands[(int)Command.ARRAY_DIVIDE] = cmdArrayDivide;
            commands[(int)Command.ARRAY_DIVIDE_SINGLE] = cmdArrayDivideScalar;
            commands[(int)Command.ARRAY_DIVIDE_SINGLE_SWAP] = cmdArrayDivideScalarSwap;

            commands[(int)Command.ARRAY_FILL] = cmdArrayFill;
            commands[(int)Command.ARRAY_FILL_SLICE] = cmdArrayFillSlice;
            commands[(int)Command.ARRAY_COPY] = cmdArrayCopy;
            commands[(int)Command.ARRAY_COPY_FOR] = cmdArrayCopyFor;
            commands[(int)Command.ARRAY_FIND] = cmdArrayFind;
            commands[(int)Command.ARRAY_FIND_SLICE] = cmdArrayFindSlice;
            commands[(int)Command.ARRAY_DELETE] = cmdArrayDelete;
            commands[(int)Command.ARRAY_INSERT] = cmdArrayInsert;
            commands[(int)Command.ARRAY_REVERSE] = cmdArrayReverse;
            commands[(int)Command.ARRAY_REVERSE_SLICE] = cmdArrayReverseSlice;
            commands[(int)Command.ARRAY_SHUFFLE] = cmdArrayShuffle;
            commands[(int)Command.ARRAY_SHUFFLE_SLICE] = cmdArrayShuffleSlice;
            commands[(int)Command.ARRAY_SORT] = cmdArraySort;
            commands[(int)Command.ARRAY_SORT_SLICE] = cmdArraySortSlice;
            commands[(int)Command.ARRAY_LOAD] = cmdArrayLoad;
            commands[(int)Command.ARRAY_LOAD_FILE] = cmdArrayLoadFile;
            commands[(int)Command.ARRAY_SAVE] = cmdArraySave;
            commands[(int)Command.ARRAY_SAVE_FILE] = cmdArraySaveFile;

            commands[(int)Command.MAT_ZER] = cmdMatZer;
            commands[(int)Command.MAT_CON] = cmdMatCon;
            commands[(int)Command.MAT_IDN] = cmdMatIdn;
            commands[(int)Command.MAT_INV] = cmdMatInv;
            commands[(int)Command.MAT_TRN] = cmdMatTrn;
            commands[(int)Command.MAT_COPY] = cmdMatAssignment;
            commands[(int)Command.MAT_ADD] = cmdMatAdd;
            commands[(int)Command.MAT_SUBTRACT] = cmdMatSubtract;
            commands[(int)Command.MAT_MULTIPLY] = cmdMatMultiply;
            commands[(int)Command.MAT_MULTIPLY_SINGLE] = cmdMatMultiplyScalar;
            commands[(int)Command.MAT_PRINT] = cmdMatPrint;

            // EVENT
            commands[(int)Command.WHEN_TIMER] = cmdWhenTimer;
            commands[(int)Command.WHEN_TIMER_DONE] = cmdWhenTimerDone;
            commands[(int)Command.TIMER_SELECT] = cmdTimerSelect;
            commands[(int)Command.TIMER_EVERY] = cmdTimerEvery;
            commands[(int)Command.TIMER_ON] = cmdTimerOn;
            commands[(int)Command.TIMER_OFF] = cmdTimerOff;

            // FILE
            commands[(int)Command.FILE_OPEN] = cmdFileOpen;
            commands[(int)Command.FILE_SEEK] = cmdFileSeek;
            commands[(int)Command.FILE_GET] = cmdFileGet;
            commands[(int)Command.FILE_PUT] = cmdFilePut;
            commands[(int)Command.FILE_READ] = cmdFileRead;
            commands[(int)Command.FILE_READ_STRING] = cmdFileReadString;
            commands[(int)Command.FILE_WRITE] = cmdFileWrite;
            commands[(int)Command.FILE_WRITE_STRING] = cmdFileWriteString;
            commands[(int)Command.FILE_INPUT] = cmdFileInput;
            commands[(int)Command.FILE_LINE_INPUT] = cmdFileLineInput;
            commands[(int)Command.FILE_PRINT] = cmdFilePrint;
            commands[(int)Command.FILE_CLOSE] = cmdFileClose;
            commands[(int)Command.FILE_CLOSE_ALL] = cmdFileCloseAll;

            commands[(int)Command.FILE_RENAME] = cmdFileRename;
            commands[(int)Command.FILE_MOVE] = cmdFileMove;
            commands[(int)Command.FILE_COPY] = cmdFileCopy;
            commands[(int)Command.FILE_DELETE] = cmdFileDelete;

            commands[(int)Command.FILE_CHDIR] = cmdChDir;
            commands[(int)Command.FILE_MKDIR] = cmdMkDir;
            commands[(int)Command.FILE_RMDIR] = cmdRmDir;

            // DATABASE
            commands[(int)Command.DB_SELECT] = cmdDbSelect;
            commands[(int)Command.DB_NEW] = cmdDbNew;
            commands[(int)Command.DB_OPEN] = cmdDbOpen;
            commands[(int)Command.DB_LOGON] = cmdDbLogOn;
            commands[(int)Command.DB_LOGOFF] = cmdDbLogOff;
            commands[(int)Command.DB_GET] = cmdDbGet;
            commands[(int)Command.DB_QUERY] = cmdDbQuery;
            commands[(int)Command.DB_READ_NEXT] = cmdDbReadNext;
            commands[(int)Command.DB_WRITE] = cmdDbWrite;
            commands[(int)Command.DB_CLOSE] = cmdDbClose;

            // AGENT
            commands[(int)Command.CHAT] = cmdChat;
            commands[(int)Command.CHAT_EX] = cmdChatEx;
            commands[(int)Command.CHAT_MODEL] = cmdChatModel;
            commands[(int)Command.CHATBOT_NEW] = cmdChatbotNew;
            commands[(int)Command.CHATBOT_INSTRUCT] = cmdChatbotInstruct;
            commands[(int)Command.CHATBOT_INPUT] = cmdChatbotInput;
            commands[(int)Command.CHATBOT_EXAMPLE_OUTPUT] = cmdChatbotExampleOutput;
            commands[(int)Command.CHATBOT_RESPONSE] = cmdChatbotResponse;
            commands[(int)Command.CHATBOT_MODEL] = cmdChatbotModel;

            commands[(int)Command.CODE] = cmdCode;
            commands[(int)Command.CODE_EX] = cmdCodeEx;
            commands[(int)Command.CODE_TO] = cmdCodeTo;
            commands[(int)Command.CODE_EX_TO] = cmdCodeExTo;
            commands[(int)Command.CODE_MODEL] = cmdCodeModel;

            // VIDEO
            commands[(int)Command.DRAW] = cmdDraw;

            commands[(int)Command.DRAW_BITMAP] = cmdDrawBitmap;
            commands[(int)Command.CLEAR_ALL] = cmdClearAll;

            commands[(int)Command.SCREEN] = cmdScreen;
            commands[(int)Command.SCREEN_BITMAP] = cmdScreenBitmap;
            commands[(int)Command.SCREEN_TILEMAP] = cmdScreenTilemap;
            commands[(int)Command.SCREEN_TILEMAP_EX] = cmdScreenTilemapEx;
            commands[(int)Command.SCREEN_LOAD] = cmdScreenLoad;
            commands[(int)Command.SCREEN_SAVE] = cmdScreenSave;
            commands[(int)Command.SCREEN_FREE] = cmdScreenFree;

            commands[(int)Command.TARGET_SCREEN] = cmdTargetScreen;
            commands[(int)Command.TARGET_BITMAP] = cmdTargetBitmap;
            commands[(int)Command.TARGET_TILEMAP] = cmdTargetTilemap;
            commands[(int)Command.TARGET_TILESET] = cmdTargetTileset;

            commands[(int)Command.SINGLE_BUFFER] = cmdSingleBuffer;
            commands[(int)Command.DOUBLE_BUFFER] = cmdDoubleBuffer;
            commands[(int)Command.SWAP_BUFFERS] = cmdSwapBuffers;

            commands[(int)Command.CLEAR_BITMAP] = cmdClearBitmap;
            commands[(int)Command.CLIP] = cmdClip;

            commands[(int)Command.PIXEL_OPERATOR] = cmdPixelOperator;
            commands[(int)Command.PIXEL_MASK] = cmdPixelMask;

            commands[(int)Command.SET_FONT] = cmdSetFont;
            commands[(int)Command.SET_TILESET] = cmdSetTileset;

            commands[(int)Command.POKE] = cmdPoke;
            commands[(int)Command.SWAP_PIXELS] = cmdSwapPixels;
            commands[(int)Command.SWAP_PIXELS_WINDOW] = cmdSwapPixelsWindow;

            commands[(int)Command.PLOT] = cmdPlot;
            commands[(int)Command.HLINE] = cmdHLine;
            commands[(int)Command.VLINE] = cmdVLine;
            commands[(int)Command.LINE] = cmdLine;
            commands[(int)Command.LINE_TO] = cmdLineTo;
            commands[(int)Command.LINE_STIPPLE] = cmdLineStipple;
            commands[(int)Command.SMOOTH_LINE] = cmdSmoothLine;
            commands[(int)Command.SMOOTH_LINE_TO] = cmdSmoothLineTo;

            commands[(int)Command.BRUSH] = cmdBrush;
            commands[(int)Command.BRUSH_BITMAP] = cmdBrushBitmap;

            commands[(int)Command.FILL] = cmdFill;
            commands[(int)Command.FILL_INK] = cmdFillInk;
            commands[(int)Command.STRIP] = cmdStrip;
            commands[(int)Command.STRIP_FILL] = cmdStripFill;
            commands[(int)Command.RECT] = cmdRect;
            commands[(int)Command.RECT_FILL] = cmdRectFill;
            commands[(int)Command.AREA_CLR] = cmdAreaClr;
            commands[(int)Command.AREA] = cmdArea;
            commands[(int)Command.AREA_STEP] = cmdAreaStep;
            commands[(int)Command.AREA_FILL] = cmdAreaFill;

            commands[(int)Command.CIRCLE] = cmdCircle;
            commands[(int)Command.CIRCLE_FILL] = cmdCircleFill;
            commands[(int)Command.ELLIPSE] = cmdEllipse;
            commands[(int)Command.ELLIPSE_FILL] = cmdEllipseFill;
            commands[(int)Command.ARC] = cmdArc;
            commands[(int)Command.RADIAL_LINE] = cmdRadialLine;
            commands[(int)Command.SLICE] = cmdSlice;
            commands[(int)Command.SLICE_FILL] = cmdSliceFill;
            commands[(int)Command.BEZIER_CURVE] = cmdBezierCurve;

            commands[(int)Command.FLOOD_FILL] = cmdFloodFill;

            commands[(int)Command.TEXT] = cmdText;
            commands[(int)Command.PASTE] = cmdPaste;

            commands[(int)Command.BLIT_BITMAP] = cmdBlitBitmap;
            commands[(int)Command.BLIT_BITMAP_WINDOW] = cmdBlitBitmapWindow;
            commands[(int)Command.BLIT_BITMAP_SUBTEXTURE] = cmdBlitBitmapSubtexture;

            commands[(int)Command.BLIT_TILE] = cmdBlitTile;
            commands[(int)Command.BLIT_TILES] = cmdBlitTiles;
            commands[(int)Command.BLIT_TILEMAP] = cmdBlitTilemap;

            commands[(int)Command.SHIFT_BITMAP] = cmdShiftBitmap;
            commands[(int)Command.SHIFT_BITMAP_RELATIVE] = cmdShiftBitmapRelative;
            commands[(int)Command.ROLL_BITMAP] = cmdRollBitmap;
            commands[(int)Command.ROLL_BITMAP_WINDOW] = cmdRollBitmapWindow;
            commands[(int)Command.SCROLL_BITMAP] = cmdScrollBitmap;
            commands[(int)Command.SCROLL_BITMAP_WINDOW] = cmdScrollBitmapWindow;
            commands[(int)Command.SMOOTH_BITMAP] = cmdSmoothBitmap;

            commands[(int)Command.CEL_RESET] = cmdCelReset;
            commands[(int)Command.CEL_TRANSLATE] = cmdCelTranslate;
            commands[(int)Command.CEL_SCALE] = cmdCelScale;
            commands[(int)Command.CEL_ROTATE] = cmdCelRotate;
            commands[(int)Command.CEL_SHEAR] = cmdCelShear;
            commands[(int)Command.CEL_BLIT_BITMAP] = cmdCelBlitBitmap;

            commands[(int)Command.VIEW_FRUSTUM] = cmdViewFrustum;
            commands[(int)Command.VIEW_FRUSTUM_WINDOW] = cmdViewFrustumWindow;

            commands[(int)Command.CLEAR_PALETTE] = cmdClearPalette;
            commands[(int)Command.PALETTE] = cmdPalette;

            commands[(int)Command.CLEAR_TILE] = cmdClearTile;
            commands[(int)Command.COPY_TILE] = cmdCopyTile;
            commands[(int)Command.CUSTOM_TILE] = cmdCustomTile;
            commands[(int)Command.ROLL_TILE] = cmdRollTile;
            commands[(int)Command.SCROLL_TILE] = cmdScrollTile;

            commands[(int)Command.CLEAR_TILEMAP] = cmdClearTilemap;
            commands[(int)Command.SWAP_TILES] = cmdSwapTiles;
            commands[(int)Command.SWAP_TILES_WINDOW] = cmdSwapTilesWindow;
            commands[(int)Command.PUT_TILE] = cmdPutTile;
            commands[(int)Command.PUT_TILES] = cmdPutTiles;
            commands[(int)Command.PUT_HLINE] = cmdPutHLine;
            commands[(int)Command.PUT_VLINE] = cmdPutVLine;
            commands[(int)Command.PUT_RECT] = cmdPutRect;
            commands[(int)Command.PUT_RECT_FILL] = cmdPutRectFill;
            commands[(int)Command.SHIFT_TILEMAP] = cmdShiftTilemap;
            commands[(int)Command.SHIFT_TILEMAP_RELATIVE] = cmdShiftTilemapRelative;
            commands[(int)Command.ROLL_TILEMAP] = cmdRollTilemap;
            commands[(int)Command.ROLL_TILEMAP_WINDOW] = cmdRollTilemapWindow;
            commands[(int)Command.SCROLL_TILEMAP] = cmdScrollTilemap;
            commands[(int)Command.SCROLL_TILEMAP_WINDOW] = cmdScrollTilemapWindow;

            // TEXTGRID
            commands[(int)Command.TGRID_BACKGROUND] = cmdTBackground;
            commands[(int)Command.TGRID_MIRROR] = cmdTMirror;
            commands[(int)Command.TGRID_FLIP] = cmdTFlip;
            commands[(int)Command.TGRID_ROTATE] = cmdTRotate;

            commands[(int)Command.TGRID_CLS] = cmdTCls;
            commands[(int)Command.TGRID_LOCATE_X] = cmdTLocateXLegacy;
            commands[(int)Command.TGRID_LOCATE_Y] = cmdTLocateYLegacy;

            commands[(int)Command.TGRID_INPUT] = cmdTInput;
            commands[(int)Command.TGRID_PRINT] = cmdTPrint;
            commands[(int)Command.TGRID_PRINT_REAL] = cmdTPrintRealLegacy;
            commands[(int)Command.TGRID_PRINT_COMMA] = cmdTPrintComma;
            commands[(int)Command.TGRID_PRINT_SPC] = cmdTPrintSpc;
            commands[(int)Command.TGRID_PRINT_TAB] = cmdTPrintTab;
            commands[(int)Command.TGRID_PRINT_TAB_XY] = cmdTPrintTabXY;
            commands[(int)Command.TGRID_PRINT_ENTER] = cmdTPrintEnter;
            commands[(int)Command.TGRID_PRINT_LINE] = cmdTPrintLine;
            commands[(int)Command.TGRID_PRINT_CODE] = cmdTPrintCode;

            commands[(int)Command.TGRID_POKE_TILE] = cmdTPokeTile;
            commands[(int)Command.TGRID_POKE_INK] = cmdTPokeInk;
            commands[(int)Command.TGRID_POKE_HIGHLIGHT] = cmdTPokeHighlight;
            commands[(int)Command.TGRID_POKE_ATTRIB] = cmdTPokeAttributes;

            commands[(int)Command.TGRID_PASTE] = cmdTPaste;

            commands[(int)Command.FILTER_BITMAP] = cmdFilterBitmap;
            commands[(int)Command.BITMAP_SELECT] = cmdBitmapSelect;
            commands[(int)Command.BITMAP_NEW] = cmdBitmapNew;
            commands[(int)Command.BITMAP_TEXTURE] = cmdBitmapTexture;
            commands[(int)Command.BITMAP_COPY_BITMAP] = cmdBitmapCopyBitmap;

            commands[(int)Command.BITMAP_LOAD] = cmdBitmapLoad;
            commands[(int)Command.BITMAP_LOAD_SHEET] = cmdBitmapLoadSheet;
            commands[(int)Command.BITMAP_LOAD_SHEET_STRIP] = cmdBitmapLoadSheetStrip;
            commands[(int)Command.BITMAP_SAVE] = cmdBitmapSave;
            commands[(int)Command.BITMAP_RESCALE] = cmdBitmapRescale;
            commands[(int)Command.BITMAP_RESCALE_BOTH] = cmdBitmapRescaleBoth;
            commands[(int)Command.BITMAP_FREE] = cmdBitmapFree;

            commands[(int)Command.FONT_SELECT] = cmdFontSelect;
            commands[(int)Command.FONT_LOAD] = cmdFontLoad;
            commands[(int)Command.FONT_FREE] = cmdFontFree;

            commands[(int)Command.TILESET_SELECT] = cmdTilesetSelect;
            commands[(int)Command.TILESET_NEW] = cmdTilesetNew;
            commands[(int)Command.TILESET_NEW_EXT] = cmdTilesetNewExt;
            commands[(int)Command.TILESET_NEW_KEY] = cmdTilesetNewKey;
            commands[(int)Command.TILESET_COPY_TILESET] = cmdTilesetCopyTileset;
            commands[(int)Command.TILESET_LOAD] = cmdTilesetLoad;
            commands[(int)Command.TILESET_SAVE] = cmdTilesetSave;
            commands[(int)Command.TILESET_MAP_CHAR] = cmdTilesetMapChar;
            commands[(int)Command.TILESET_MAP_CHARS] = cmdTilesetMapChars;
            commands[(int)Command.TILESET_MAP_ALL] = cmdTilesetMapAll;
            commands[(int)Command.TILESET_FREE] = cmdTilesetFree;

            commands[(int)Command.TILEMAP_SELECT] = cmdTilemapSelect;
            commands[(int)Command.TILEMAP_NEW] = cmdTilemapNew;
            commands[(int)Command.TILEMAP_NEW_EXT] = cmdTilemapNewExt;
            commands[(int)Command.TILEMAP_SET_TILESET] = cmdTilemapSetTileset;
            commands[(int)Command.TILEMAP_COPY_TILEMAP] = cmdTilemapCopyTilemap;
            commands[(int)Command.TILEMAP_LOAD] = cmdTilemapLoad;
            commands[(int)Command.TILEMAP_LOAD_EXT] = cmdTilemapLoadExt;
            commands[(int)Command.TILEMAP_SAVE] = cmdTilemapSave;
            commands[(int)Command.TILEMAP_FREE] = cmdTilemapFree;

            commands[(int)Command.SHADER_SELECT] = cmdShaderSelect;
            commands[(int)Command.SHADER_LOAD] = cmdShaderLoad;
            commands[(int)Command.SHADER_FREE] = cmdShaderFree;

            commands[(int)Command.SOUND_SELECT] = cmdSoundSelect;
            commands[(int)Command.SOUND_LOAD] = cmdSoundLoad;
            commands[(int)Command.SOUND_PLAY] = cmdSoundPlay;
            commands[(int)Command.SOUND_PAUSE] = cmdSoundPause;
            commands[(int)Command.SOUND_RESUME] = cmdSoundResume;
            commands[(int)Command.SOUND_STOP] = cmdSoundStop;
            commands[(int)Command.SOUND_VOLUME] = cmdSoundVolume;
            commands[(int)Command.SOUND_FREE] = cmdSoundFree;

            commands[(int)Command.VOICE_SELECT] = cmdVoiceSelect;
            commands[(int)Command.VOICE_SAY] = cmdVoiceSay;
            commands[(int)Command.VOICE_SAY_ASYNC] = cmdVoiceSayAsync;
            commands[(int)Command.VOICE_VOLUME] = cmdVoiceVolume;

            commands[(int)Command.SPRITE_SELECT] = cmdSpriteSelect;
            commands[(int)Command.SPRITE_BIND_BITMAP] = cmdSpriteBindBitmap;
            commands[(int)Command.SPRITE_BIND_TILEMAP] = cmdSpriteBindTilemap;
            commands[(int)Command.SPRITE_SET_SHADER] = cmdSpriteSetShader;
            commands[(int)Command.SPRITE_SET_SHADER_OFF] = cmdSpriteSetShaderOff;
            commands[(int)Command.SPRITE_SELECT_SUB] = cmdSpriteSelectSub;
            commands[(int)Command.SPRITE_SELECT_ALL] = cmdSpriteSelectAll;
            commands[(int)Command.SPRITE_SHOW] = cmdSpriteShow;
            commands[(int)Command.SPRITE_HIDE] = cmdSpriteHide;
            commands[(int)Command.SPRITE_PRIORITY] = cmdSpritePriority;
            commands[(int)Command.SPRITE_TAG] = cmdSpriteTag;
            commands[(int)Command.SPRITE_CENTER] = cmdSpriteCenter;
            commands[(int)Command.SPRITE_STRETCH] = cmdSpriteStretch;
            commands[(int)Command.SPRITE_FILL] = cmdSpriteFill;
            commands[(int)Command.SPRITE_FIT] = cmdSpriteFit;
            commands[(int)Command.SPRITE_TILE] = cmdSpriteTile;
            commands[(int)Command.SPRITE_ANCHOR] = cmdSpriteAnchor;
            commands[(int)Command.SPRITE_XY_SIZE] = cmdSpriteXYSize;
            commands[(int)Command.SPRITE_XY_STEP] = cmdSpriteXYStep;
            commands[(int)Command.SPRITE_MOVE] = cmdSpriteMove;
            commands[(int)Command.SPRITE_MOVE_TO] = cmdSpriteMoveTo;
            commands[(int)Command.SPRITE_MOVE_RELATIVE] = cmdSpriteMoveRelative;
            commands[(int)Command.SPRITE_MOVE_RELATIVE_TO] = cmdSpriteMoveRelativeTo;
            commands[(int)Command.SPRITE_SCALE] = cmdSpriteScale;
            commands[(int)Command.SPRITE_SCALE_TO] = cmdSpriteScaleTo;
            commands[(int)Command.SPRITE_ROTATE] = cmdSpriteRotate;
            commands[(int)Command.SPRITE_ROTATE_TO] = cmdSpriteRotateTo;
            commands[(int)Command.SPRITE_TINT] = cmdSpriteTint;
            commands[(int)Command.SPRITE_TINT_TO] = cmdSpriteTintTo;
            commands[(int)Command.SPRITE_FLIP] = cmdSpriteFlip;
            commands[(int)Command.SPRITE_MIRROR] = cmdSpriteMirror;
            commands[(int)Command.SPRITE_BORDER] = cmdSpriteBorder;

            commands[(int)Command.SPRITE_COLLISION_CIRCLE] = cmdSpriteCollisionCircle;
            commands[(int)Command.SPRITE_COLLISION_CIRCLE_COLOR] = cmdSpriteCollisionCircleColor;

            commands[(int)Command.SPRITE_FREE] = cmdSpriteFree;
        }
        #endregion

        #region Commands

        #region Sys Commands
        /// <summary>
        /// Turns every line break into a lone carriage return.
        /// </summary>
        string cleanText(string text)
        {
            // CRLF must be collapsed before the bare LF pass. Otherwise "a\r\nb" would become
            // "a\r\rb", two breaks instead of one "a\rb".
            text = text.Replace("\r\n", "\r");
            text = text.Replace('\n', '\r');

            return text;
        }

        /// <summary>
        /// Pops one value and fails only on exactly zero. Any nonzero value passes and the
        /// statement completes.
        /// </summary>
        bool cmdAssert()
        {
            Value value = vmStack.Pop();

            if (value.Real == 0)
                throw new BasicException(BasicError.AssertionFailed);
             
            return false;
        }

        bool cmdTrace()
        {
            Value value = vmStack.Pop();

            // Any nonzero value turns tracing on. Only zero turns it off.
            bool status = value.Real == 0 ? false : true;
            
            isTracing = status;
            
            return false;
        }

        /// <summary>
        /// Marks a variable as tracked by name. The lookup reports whether the name was found in
        /// the local or the global table.
        /// </summary>
        bool cmdTrack()
        {
            string identifier = vmStack.Pop().String;

            Variable v;

            // Pass Local Flag
            bool local = varLookup(identifier, out v, false);

            v.IsTracked = true;
            
            // Update the Variable
            if (!local)
                variables[identifier] = v;
            else
                localVariables[identifier] = v;

            return false;
        }

        /// <summary>
        /// Same as cmdTrack but clears the flag, writing back to the same table.
        /// </summary>
        bool cmdTrackOff()
        {
            string identifier = vmStack.Pop().String;

            Variable v;

            // Pass Local Flag
            bool local = varLookup(identifier, out v, false);

            v.IsTracked = false;
            
            // Update the Variable
            if (!local)
                variables[identifier] = v;
            else
                localVariables[identifier] = v;

            return false;
        }

        /// <summary>
        /// When single stepping is already active, the breakpoint is a no-op and does not re-enter
        /// debug mode.
        /// </summary>
        bool cmdBreakpoint()
        {
            if (isSingleStepping == true)
                return false;

            // Enter Debug Mode
            basicView.SingleStepDebugging();
            
            // Returning true, unlike the other handlers here, is what signals the stop after debug
            // mode is entered.
            return true;
        }

        bool cmdBreak()
        {
            Value value = vmStack.Pop();

            // Nonzero enables breaking. That flag is also what lets STOP set ctrlC.
            bool status = value.Real == 0 ? false : true;
            
            breakOn = status;
            
            return false;
        }

        bool cmdClr()
        {
            clearVariables();
            return false;
        }

        /// <summary>
        /// Exchanges two variables through the save path, using the two pointers on the pointer
        /// stack. x is the one pushed last.
        /// </summary>
        bool cmdSwap()
        {
            Pointer x = pointerStack.Pop();
            Pointer y = pointerStack.Pop();

            // A pointer longer than one element is rejected, so only two single targets can be
            // swapped.
            if ((y.Length > 1) || (x.Length > 1))
                throw new BasicException(BasicError.SyntaxError);

            // The two saves run in this order: first with source x and destination y, then with
            // source y and destination x.
            sx = x;
            dx = y;
            vmSave();

            sx = y;
            dx = x;
            vmSave();

            return false;
        }

        /// <summary>
        /// The count is on top of the value stack. Below it are that many values, each paired with
        /// a pointer on the pointer stack, and both are popped in reverse push order. The sorted
        /// values are written back ascending, in source order. For example, A,B,C holding 3,1,2 end
        /// up as 1,2,3.
        /// </summary>
        bool cmdSort()
        {
            // The count is truncated to an int. Zero or a negative count pops nothing and changes
            // nothing.
            int length = (int)vmStack.Pop().Real;

            List<double> valueList = new List<double>();
            List<Pointer> identifierPtrList = new List<Pointer>();

            for (int i = 0; i < length; i++)
            {
                Value value = vmStack.Pop();

                // A type or pointer error thrown partway leaves both stacks partly consumed.
                // Earlier pairs have already been popped.
                if (value.Type != ValueType.Real)
                    throw new BasicException(BasicError.TypeMismatch);

                valueList.Add(value.Real);

                Pointer p = pointerStack.Pop();

                if (p.Length > 1)
                    throw new BasicException(BasicError.SyntaxError);

                identifierPtrList.Add(p);
            }

            // This uses the default double ordering, which places NaN before every other value.
            valueList.Sort();
            // The pointers were collected last-to-first, so reversing them restores source order
            // to match the ascending values.
            identifierPtrList.Reverse();

            // Perform Sort
            for (int i = 0; i < length; i++)
            {
                // The value is pushed so that vmSave can store it into dx for this position.
                Value value = new Value(valueList[i]);
                vmStack.Push(value);

                dx = identifierPtrList[i];
                vmSave();
            }

            return false;
        }

        /// <summary>
        /// Like cmdSort, but for strings, with a comparison flag above the count. A zero flag
        /// selects case-sensitive ordinal ordering and nonzero ignores case.
        /// </summary>
        bool cmdSortString()
        {
            // With ordinal ordering, "b","A","a" sort as "A","a","b" because uppercase code points
            // come first. When case is ignored, "A" and "a" compare equal, and List.Sort does not
            // keep the order of equal items.
            StringComparer c = vmStack.Pop().Real == 0 ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            int length = (int)vmStack.Pop().Real;

            List<string> valueList = new List<string>();
            List<Pointer> identifierPtrList = new List<Pointer>();

            for (int i = 0; i < length; i++)
            {
                Value value = vmStack.Pop();

                if (value.Type != ValueType.String)
                    throw new BasicException(BasicError.TypeMismatch);

                valueList.Add(value.String);

                Pointer p = pointerStack.Pop();

                if (p.Length > 1)
                    throw new BasicException(BasicError.SyntaxError);

                identifierPtrList.Add(p);
            }

            valueList.Sort(c);
            identifierPtrList.Reverse();

            // Perform Sort
            for (int i = 0; i < length; i++)
            {
                Value value = new Value(valueList[i]);
                vmStack.Push(value);

                dx = identifierPtrList[i];
                vmSave();
            }

            return false;
        }

        bool cmdBeep()
        {
            Audio.Beep();
            return false;
        }

        /// <summary>
        /// Re-entrant wait. The first call pops the delay and arms the alarm. Every later call
        /// returns true while the clock is short of it, and false once the alarm is reached.
        /// isSleeping is shared with SLEEP.
        /// </summary>
        bool cmdPause()
        {
            long t = Program.AtomicClock;

            if (!isSleeping)
            {
                // The argument is popped only on the first entry. Later calls must not pop, or
                // they would eat unrelated stack values.
                long delay = (long)vmStack.Pop().Real;
                
                // Only 0 or 15 through 86,400,000 are accepted. Values 1 to 14, negatives and
                // larger values raise IllegalQuantity.
                if (((delay >= 15) && (delay <= 86400000)) || delay == 0)
                { 
                    isSleeping = true;
                    // A delay of 500 sets the alarm to t + 500,000. PAUSE scales by 1000 and SLEEP
                    // by 1,000,000, so PAUSE 2000 and SLEEP 2 arm the same span. A zero delay sets
                    // the alarm to t, so the wait ends on the first recheck.
                    alarm = t + (delay * 1000);

                    return true;
                }
                else
                {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
            }
            else
            {
                if (t < alarm)
                {
                    return true;
                }
                else
                {
                    // Resetting both fields lets the next PAUSE or SLEEP start a fresh wait
                    // instead of resuming this one.
                    isSleeping = false;
                    alarm = 0;
                    
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-entrant wait like cmdPause, counted in larger units. A zero delay waits for a key
        /// press instead of a time.
        /// </summary>
        bool cmdSleep()
        {
            long t = Program.AtomicClock;

            if (!isSleeping)
            {
                long delay = (long)vmStack.Pop().Real;
                
                if (delay == 0)
                {
                    isSleeping = true;
                    // -1 marks a wait for a key rather than a deadline.
                    alarm = -1;

                    // Emptying the buffer first means only a key pressed after SLEEP 0 ends the
                    // wait, not one typed earlier.
                    ClearKeyboardBuffer();

                    return true;
                }

                // Accepted timed delays are 1 through 86,400. SLEEP 2 arms the alarm at the clock
                // plus 2,000,000.
                if ((delay >= 1) && (delay <= 86400))
                {
                    isSleeping = true;
                    alarm = Program.AtomicClock + (delay * 1000 * 1000);

                    return true;
                }
                else
                {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
            }
            else
            {
                // The -1 test must come before the time test. Any clock reading is at least -1, so
                // the time test alone would end a key wait at once.
                if (alarm == -1)
                {
                    // GetKey returning zero means no key yet, so the wait continues. Any other
                    // result ends it.
                    if (GetKey() == 0)
                        return true;
                }
                else if (t < alarm)
                {
                    return true;
                }

                isSleeping = false;
                alarm = 0;

                return false;
            }
        }

        /// <summary>
        /// The seed is truncated to an int. Reseeding with the same value restarts the same
        /// sequence, and the seed is also kept in its own field.
        /// </summary>
        bool cmdRandomize()
        {
            int rngSeed = (int)vmStack.Pop().Real;

            rng = new Random(rngSeed);
            seed = rngSeed;
            
            return false;
        }

        bool cmdStop()
        {
            // ctrlC is set only while a program runs with BREAK enabled. Otherwise an existing
            // ctrlC is returned unchanged.
            if ((isRunning == true) && (breakOn == true))
                ctrlC = true;

            // The return value is the ctrlC flag, so STOP halts only when that flag is set.
            return ctrlC;
        }

        bool cmdEnd()
        {
            // Ending is signalled through endFlag, not the return value, so the statement itself
            // completes normally.
            endFlag = true;
            return false;
        }

        /// <summary>
        /// Only validates the selector. Negative values raise IllegalQuantity, while zero and
        /// positive values pass.
        /// </summary>
        bool cmdOnGoto()
        {
            // Peek, not Pop. The index must stay on the stack after this check.
            Value index = vmStack.Peek();

            if (index.Real < 0)
                throw new BasicException(BasicError.IllegalQuantity);

            return false;
        }
        #endregion

        #region Text Commands
        //
        // Text
        //
        bool cmdCls()
        {
            basicView.TextCls();
            return false;
        }

        bool cmdAutoScroll()
        {
            Value value = vmStack.Pop();
            // Nonzero turns auto scroll on. Only zero turns it off.
            bool status = value.Real == 0 ? false : true;

            basicView.TextAutoScroll(status);

            return false;
        }

        public bool cmdLocateXLegacy()
        {
            int pos = (int)vmStack.Pop().Real;

            // Program positions start at 1 and the view's start at 0, so LOCATE 1 maps to 0. A
            // position of 0 reaches the view as -1.
            basicView.TextLocateX(pos - 1);

            return false;
        }

        public bool cmdLocateYLegacy()
        {
            int pos = (int)vmStack.Pop().Real;

            // Same 1-based to 0-based shift as the column version, so row 1 maps to 0.
            basicView.TextLocateY(pos - 1);

            return false;
        }
        #endregion

        #endregion

    }
}

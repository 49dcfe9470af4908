/*
 * Builds the interpreter's command table and implements the system commands plus a first few text
 * commands. initKernal fills an array of command delegates so that a Command enum value, cast to
 * int, selects its handler. Each handler takes its operands from vmStack (numbers and strings)
 * and, where it writes variables, from pointerStack, and returns a bool. Pause and Sleep keep
 * their progress in the shared isSleeping and alarm fields and return true until their wait is
 * over, so they only finish on a later call. Break sets breakOn, which Stop reads together with
 * isRunning to decide whether to raise ctrlC.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        #region Kernal
        /// <summary>
        /// Must run before any lookup in commands, because it creates the array itself; calling it
        /// again discards the old array and builds a new one with the same mapping.
        /// </summary>
        private void initKernal()
        {
            // The table size is the count of enum names, so the cast index of every Command used
            // below must be smaller than that count; with the enum's default numbering from zero,
            // each value falls in the range 0 to count-1.
            int numberOfCommands = Enum.GetNames(typeof(Command)).Length;
            // A Command with no assignment below keeps the array's default entry, so a new enum
            // member also needs a line here to give it a handler.
            commands = new command[numberOfCommands];

            // SYS
            commands[(int)Command.Assert] = cmdAssert;
            commands[(int)Command.Trace] = cmdTrace;
            commands[(int)Command.Track] = cmdTrack;
            commands[(int)Command.TrackOff] = cmdTrackOff;
            commands[(int)Command.Breakpoint] = cmdBreakpoint;
            commands[(int)Command.Break] = cmdBreak;

            // Of these four variable commands, Swap, Sort and SortString write results through
            // pointerStack entries and vmSave, while Clr resets through clearVariables.
            commands[(int)Command.Clr] = cmdClr;
            commands[(int)Command.Swap] = cmdSwap;
            commands[(int)Command.Sort] = cmdSort;
            commands[(int)Command.SortString] = cmdSortString;

            // Pause and Sleep are the handlers in this group that return true over several calls
            // while they wait.
            commands[(int)Command.Beep] = cmdBeep;
            commands[(int)Command.Pause] = cmdPause;
            commands[(int)Command.Sleep] = cmdSleep;
            commands[(int)Command.Randomize] = cmdRandomize;

            // Stop, End and OnGoto affect control flow, but their handlers below only set a flag
            // or check an operand.
            commands[(int)Command.Stop] = cmdStop;
            commands[(int)Command.End] = cmdEnd;
            commands[(int)Command.OnGoto] = cmdOnGoto;

            // TEXT
            commands[(int)Command.Cls] = cmdCls;
            commands[(int)Command.AutoScroll] = cmdAutoScroll;
            // The legacy locate handlers take one-based positions and shift them down by one
            // before passing them to the view.
            commands[(int)Command.LocateXLegacy] = cmdLocateXLegacy;
            commands[(int)Command.LocateYLegacy] = cmdLocateYLegacy;

            commands[(int)Command.GetReal] = cmdGetReal;
            commands[(int)Command.GetString] = cmdGetString;
            commands[(int)Command.GetKey] = cmdGetKey;
            commands[(int)Command.Input] = cmdInput;
            commands[(int)Command.LineInput] = cmdLineInput;

            commands[(int)Command.Print] = cmdPrint;
            commands[(int)Command.PrintRealLegacy] = cmdPrintRealLegacy;
            commands[(int)Command.PrintComma] = cmdPrintComma;
            commands[(int)Command.PrintSpc] = cmdPrintSpc;
            commands[(int)Command.PrintTab] = cmdPrintTab;
            commands[(int)Command.PrintTabXY] = cmdPrintTabXY;
            commands[(int)Command.PrintEnter] = cmdPrintEnter;
            commands[(int)Command.PrintLine] = cmdPrintLine;
            commands[(int)Command.PrintCode] = cmdPrintCode;
            commands[(int)Command.PrintWordWrap] = cmdPrintWordWrap;

            commands[(int)Command.Zone] = cmdZone;
            commands[(int)Command.Border] = cmdBorder;
            commands[(int)Command.BorderSize] = cmdBorderSize;
            commands[(int)Command.Background] = cmdBackground;
            commands[(int)Command.Ink] = cmdInk;
            commands[(int)Command.Highlight] = cmdHighlight;
            commands[(int)Command.Blink] = cmdBlink;
            commands[(int)Command.Bold] = cmdBold;
            commands[(int)Command.Underline] = cmdUnderline;

            commands[(int)Command.CursorReset] = cmdCursorReset;
            commands[(int)Command.CursorMove] = cmdCursorMove;
            commands[(int)Command.CursorShow] = cmdCursorShow;
            commands[(int)Command.CursorHide] = cmdCursorHide;
            commands[(int)Command.CursorAuto] = cmdCursorAuto;
            commands[(int)Command.CursorBlink] = cmdCursorBlink;
            commands[(int)Command.CursorTint] = cmdCursorTint;

            // ARRAY
            commands[(int)Command.ArrayAssignment] = cmdArrayAssignment;
            commands[(int)Command.ArrayAssignmentSet] = cmdArrayAssignmentSet;

            commands[(int)Command.ArrayAdd] = cmdArrayAdd;
            commands[(int)Command.ArrayAddScalar] = cmdArrayAddScalar;
            commands[(int)Command.ArrayAddScalarSwap] = cmdArrayAddScalarSwap;
            commands[(int)Command.ArraySubtract] = cmdArraySubtract;
            commands[(int)Command.ArraySubtractScalar] = cmdArraySubtractScalar;
            commands[(int)Command.ArraySubtractScalarSwap] = cmdArraySubtractScalarSwap;
            commands[(int)Command.ArrayMultiply] = cmdArrayMultiply;
            commands[(int)Command.ArrayMultiplyScalar] = cmdArrayMultiplyScalar;
            commands[(int)Command.ArrayMultiplyScalarSwap] = cmdArrayMultiplyScalarSwap;
            commands[(int)Command.ArrayDivide] = cmdArrayDivide;
            commands[(int)Command.ArrayDivideScalar] = cmdArrayDivideScalar;
            commands[(int)Command.ArrayDivideScalarSwap] = cmdArrayDivideScalarSwap;

            commands[(int)Command.ArrayFill] = cmdArrayFill;
            commands[(int)Command.ArrayFillSlice] = cmdArrayFillSlice;
            commands[(int)Command.ArrayCopy] = cmdArrayCopy;
            commands[(int)Command.ArrayCopyFor] = cmdArrayCopyFor;
            commands[(int)Command.ArrayFind] = cmdArrayFind;
            commands[(int)Command.ArrayFindSlice] = cmdArrayFindSlice;
            commands[(int)Command.ArrayDelete] = cmdArrayDelete;
            commands[(int)Command.ArrayInsert] = cmdArrayInsert;
            commands[(int)Command.ArrayReverse] = cmdArrayReverse;
            commands[(int)Command.ArrayReverseSlice] = cmdArrayReverseSlice;
            commands[(int)Command.ArrayShuffle] = cmdArrayShuffle;
            commands[(int)Command.ArrayShuffleSlice] = cmdArrayShuffleSlice;
            commands[(int)Command.ArraySort] = cmdArraySort;
            commands[(int)Command.ArraySortSlice] = cmdArraySortSlice;
            commands[(int)Command.ArrayLoad] = cmdArrayLoad;
            commands[(int)Command.ArrayLoadFile] = cmdArrayLoadFile;
            commands[(int)Command.ArraySave] = cmdArraySave;
            commands[(int)Command.ArraySaveFile] = cmdArraySaveFile;

            commands[(int)Command.MatZer] = cmdMatZer;
            commands[(int)Command.MatCon] = cmdMatCon;
            commands[(int)Command.MatIdn] = cmdMatIdn;
            commands[(int)Command.MatInv] = cmdMatInv;
            commands[(int)Command.MatTrn] = cmdMatTrn;
            commands[(int)Command.MatAssignment] = cmdMatAssignment;
            commands[(int)Command.MatAdd] = cmdMatAdd;
            commands[(int)Command.MatSubtract] = cmdMatSubtract;
            commands[(int)Command.MatMultiply] = cmdMatMultiply;
            commands[(int)Command.MatMultiplyScalar] = cmdMatMultiplyScalar;
            commands[(int)Command.MatPrint] = cmdMatPrint;

            // EVENT
            commands[(int)Command.WhenTimer] = cmdWhenTimer;
            commands[(int)Command.WhenTimerDone] = cmdWhenTimerDone;
            commands[(int)Command.TimerSelect] = cmdTimerSelect;
            commands[(int)Command.TimerEvery] = cmdTimerEvery;
            commands[(int)Command.TimerOn] = cmdTimerOn;
            commands[(int)Command.TimerOff] = cmdTimerOff;

            // FILE
            commands[(int)Command.FileOpen] = cmdFileOpen;
            commands[(int)Command.FileSeek] = cmdFileSeek;
            commands[(int)Command.FileGet] = cmdFileGet;
            commands[(int)Command.FilePut] = cmdFilePut;
            commands[(int)Command.FileRead] = cmdFileRead;
            commands[(int)Command.FileReadString] = cmdFileReadString;
            commands[(int)Command.FileWrite] = cmdFileWrite;
            commands[(int)Command.FileWriteString] = cmdFileWriteString;
            commands[(int)Command.FileInput] = cmdFileInput;
            commands[(int)Command.FileLineInput] = cmdFileLineInput;
            commands[(int)Command.FilePrint] = cmdFilePrint;
            commands[(int)Command.FileClose] = cmdFileClose;
            commands[(int)Command.FileCloseAll] = cmdFileCloseAll;

            commands[(int)Command.FileRename] = cmdFileRename;
            commands[(int)Command.FileMove] = cmdFileMove;
            commands[(int)Command.FileCopy] = cmdFileCopy;
            commands[(int)Command.FileDelete] = cmdFileDelete;

            commands[(int)Command.ChDir] = cmdChDir;
            commands[(int)Command.MkDir] = cmdMkDir;
            commands[(int)Command.RmDir] = cmdRmDir;

            // DATABASE
            commands[(int)Command.DBSelect] = cmdDbSelect;
            commands[(int)Command.DBNew] = cmdDbNew;
            commands[(int)Command.DBOpen] = cmdDbOpen;
            commands[(int)Command.DBLogOn] = cmdDbLogOn;
            commands[(int)Command.DBLogOff] = cmdDbLogOff;
            commands[(int)Command.DBGet] = cmdDbGet;
            commands[(int)Command.DBQuery] = cmdDbQuery;
            commands[(int)Command.DBReadNext] = cmdDbReadNext;
            commands[(int)Command.DBWrite] = cmdDbWrite;
            commands[(int)Command.DBClose] = cmdDbClose;

            // AGENT
            commands[(int)Command.Chat] = cmdChat;
            commands[(int)Command.ChatEx] = cmdChatEx;
            commands[(int)Command.ChatModel] = cmdChatModel;
            commands[(int)Command.ChatbotNew] = cmdChatbotNew;
            commands[(int)Command.ChatbotInstruct] = cmdChatbotInstruct;
            commands[(int)Command.ChatbotInput] = cmdChatbotInput;
            commands[(int)Command.ChatbotExampleOutput] = cmdChatbotExampleOutput;
            commands[(int)Command.ChatbotResponse] = cmdChatbotResponse;
            commands[(int)Command.ChatbotModel] = cmdChatbotModel;

            commands[(int)Command.Code] = cmdCode;
            commands[(int)Command.CodeEx] = cmdCodeEx;
            commands[(int)Command.CodeTo] = cmdCodeTo;
            commands[(int)Command.CodeExTo] = cmdCodeExTo;
            commands[(int)Command.CodeModel] = cmdCodeModel;

            // VIDEO
            commands[(int)Command.Draw] = cmdDraw;

            commands[(int)Command.DrawBitmap] = cmdDrawBitmap;
            commands[(int)Command.ClearAll] = cmdClearAll;

            commands[(int)Command.Screen] = cmdScreen;
            commands[(int)Command.ScreenBitmap] = cmdScreenBitmap;
            commands[(int)Command.ScreenTilemap] = cmdScreenTilemap;
            commands[(int)Command.ScreenTilemapEx] = cmdScreenTilemapEx;
            commands[(int)Command.ScreenLoad] = cmdScreenLoad;
            commands[(int)Command.ScreenSave] = cmdScreenSave;
            commands[(int)Command.ScreenFree] = cmdScreenFree;

            commands[(int)Command.TargetScreen] = cmdTargetScreen;
            commands[(int)Command.TargetBitmap] = cmdTargetBitmap;
            commands[(int)Command.TargetTilemap] = cmdTargetTilemap;
            commands[(int)Command.TargetTileset] = cmdTargetTileset;

            commands[(int)Command.SingleBuffer] = cmdSingleBuffer;
            commands[(int)Command.DoubleBuffer] = cmdDoubleBuffer;
            commands[(int)Command.SwapBuffers] = cmdSwapBuffers;

            commands[(int)Command.ClearBitmap] = cmdClearBitmap;
            commands[(int)Command.Clip] = cmdClip;

            commands[(int)Command.PixelOperator] = cmdPixelOperator;
            commands[(int)Command.PixelMask] = cmdPixelMask;

            commands[(int)Command.SetFont] = cmdSetFont;
            commands[(int)Command.SetTileset] = cmdSetTileset;

            commands[(int)Command.Poke] = cmdPoke;
            commands[(int)Command.SwapPixels] = cmdSwapPixels;
            commands[(int)Command.SwapPixelsWindow] = cmdSwapPixelsWindow;

            commands[(int)Command.Plot] = cmdPlot;
            commands[(int)Command.HLine] = cmdHLine;
            commands[(int)Command.VLine] = cmdVLine;
            commands[(int)Command.Line] = cmdLine;
            commands[(int)Command.LineTo] = cmdLineTo;
            commands[(int)Command.LineStipple] = cmdLineStipple;
            commands[(int)Command.SmoothLine] = cmdSmoothLine;
            commands[(int)Command.SmoothLineTo] = cmdSmoothLineTo;

            commands[(int)Command.Brush] = cmdBrush;
            commands[(int)Command.BrushBitmap] = cmdBrushBitmap;

            commands[(int)Command.Fill] = cmdFill;
            commands[(int)Command.FillInk] = cmdFillInk;
            commands[(int)Command.Strip] = cmdStrip;
            commands[(int)Command.StripFill] = cmdStripFill;
            commands[(int)Command.Rect] = cmdRect;
            commands[(int)Command.RectFill] = cmdRectFill;
            commands[(int)Command.AreaClr] = cmdAreaClr;
            commands[(int)Command.Area] = cmdArea;
            commands[(int)Command.AreaStep] = cmdAreaStep;
            commands[(int)Command.AreaFill] = cmdAreaFill;

            commands[(int)Command.Circle] = cmdCircle;
            commands[(int)Command.CircleFill] = cmdCircleFill;
            commands[(int)Command.Ellipse] = cmdEllipse;
            commands[(int)Command.EllipseFill] = cmdEllipseFill;
            commands[(int)Command.Arc] = cmdArc;
            commands[(int)Command.RadialLine] = cmdRadialLine;
            commands[(int)Command.Slice] = cmdSlice;
            commands[(int)Command.SliceFill] = cmdSliceFill;
            commands[(int)Command.BezierCurve] = cmdBezierCurve;

            commands[(int)Command.FloodFill] = cmdFloodFill;

            commands[(int)Command.Text] = cmdText;
            commands[(int)Command.Paste] = cmdPaste;

            commands[(int)Command.BlitBitmap] = cmdBlitBitmap;
            commands[(int)Command.BlitBitmapWindow] = cmdBlitBitmapWindow;
            commands[(int)Command.BlitBitmapSubtexture] = cmdBlitBitmapSubtexture;

            commands[(int)Command.BlitTile] = cmdBlitTile;
            commands[(int)Command.BlitTiles] = cmdBlitTiles;
            commands[(int)Command.BlitTilemap] = cmdBlitTilemap;

            commands[(int)Command.ShiftBitmap] = cmdShiftBitmap;
            commands[(int)Command.ShiftBitmapRelative] = cmdShiftBitmapRelative;
            commands[(int)Command.RollBitmap] = cmdRollBitmap;
            commands[(int)Command.RollBitmapWindow] = cmdRollBitmapWindow;
            commands[(int)Command.ScrollBitmap] = cmdScrollBitmap;
            commands[(int)Command.ScrollBitmapWindow] = cmdScrollBitmapWindow;
            commands[(int)Command.SmoothBitmap] = cmdSmoothBitmap;

            commands[(int)Command.CelReset] = cmdCelReset;
            commands[(int)Command.CelTranslate] = cmdCelTranslate;
            commands[(int)Command.CelScale] = cmdCelScale;
            commands[(int)Command.CelRotate] = cmdCelRotate;
            commands[(int)Command.CelShear] = cmdCelShear;
            commands[(int)Command.CelBlitBitmap] = cmdCelBlitBitmap;

            commands[(int)Command.ViewFrustum] = cmdViewFrustum;
            commands[(int)Command.ViewFrustumWindow] = cmdViewFrustumWindow;

            commands[(int)Command.ClearPalette] = cmdClearPalette;
            commands[(int)Command.Palette] = cmdPalette;

            commands[(int)Command.ClearTile] = cmdClearTile;
            commands[(int)Command.CopyTile] = cmdCopyTile;
            commands[(int)Command.CustomTile] = cmdCustomTile;
            commands[(int)Command.RollTile] = cmdRollTile;
            commands[(int)Command.ScrollTile] = cmdScrollTile;

            commands[(int)Command.ClearTilemap] = cmdClearTilemap;
            commands[(int)Command.SwapTiles] = cmdSwapTiles;
            commands[(int)Command.SwapTilesWindow] = cmdSwapTilesWindow;
            commands[(int)Command.PutTile] = cmdPutTile;
            commands[(int)Command.PutTiles] = cmdPutTiles;
            commands[(int)Command.PutHLine] = cmdPutHLine;
            commands[(int)Command.PutVLine] = cmdPutVLine;
            commands[(int)Command.PutRect] = cmdPutRect;
            commands[(int)Command.PutRectFill] = cmdPutRectFill;
            commands[(int)Command.ShiftTilemap] = cmdShiftTilemap;
            commands[(int)Command.ShiftTilemapRelative] = cmdShiftTilemapRelative;
            commands[(int)Command.RollTilemap] = cmdRollTilemap;
            commands[(int)Command.RollTilemapWindow] = cmdRollTilemapWindow;
            commands[(int)Command.ScrollTilemap] = cmdScrollTilemap;
            commands[(int)Command.ScrollTilemapWindow] = cmdScrollTilemapWindow;

            // TEXTGRID
            commands[(int)Command.TBackground] = cmdTBackground;
            commands[(int)Command.TMirror] = cmdTMirror;
            commands[(int)Command.TFlip] = cmdTFlip;
            commands[(int)Command.TRotate] = cmdTRotate;

            commands[(int)Command.TCls] = cmdTCls;
            commands[(int)Command.TLocateXLegacy] = cmdTLocateXLegacy;
            commands[(int)Command.TLocateYLegacy] = cmdTLocateYLegacy;

            commands[(int)Command.TInput] = cmdTInput;
            commands[(int)Command.TPrint] = cmdTPrint;
            commands[(int)Command.TPrintRealLegacy] = cmdTPrintRealLegacy;
            commands[(int)Command.TPrintComma] = cmdTPrintComma;
            commands[(int)Command.TPrintSpc] = cmdTPrintSpc;
            commands[(int)Command.TPrintTab] = cmdTPrintTab;
            commands[(int)Command.TPrintTabXY] = cmdTPrintTabXY;
            commands[(int)Command.TPrintEnter] = cmdTPrintEnter;
            commands[(int)Command.TPrintLine] = cmdTPrintLine;
            commands[(int)Command.TPrintCode] = cmdTPrintCode;

            commands[(int)Command.TPokeTile] = cmdTPokeTile;
            commands[(int)Command.TPokeInk] = cmdTPokeInk;
            commands[(int)Command.TPokeHighlight] = cmdTPokeHighlight;
            commands[(int)Command.TPokeAttributes] = cmdTPokeAttributes;

            commands[(int)Command.TPaste] = cmdTPaste;

            commands[(int)Command.FilterBitmap] = cmdFilterBitmap;
            commands[(int)Command.BitmapSelect] = cmdBitmapSelect;
            commands[(int)Command.BitmapNew] = cmdBitmapNew;
            commands[(int)Command.BitmapTexture] = cmdBitmapTexture;
            commands[(int)Command.BitmapCopyBitmap] = cmdBitmapCopyBitmap;

            commands[(int)Command.BitmapLoad] = cmdBitmapLoad;
            commands[(int)Command.BitmapLoadSheet] = cmdBitmapLoadSheet;
            commands[(int)Command.BitmapLoadSheetStrip] = cmdBitmapLoadSheetStrip;
            commands[(int)Command.BitmapSave] = cmdBitmapSave;
            commands[(int)Command.BitmapRescale] = cmdBitmapRescale;
            commands[(int)Command.BitmapRescaleBoth] = cmdBitmapRescaleBoth;
            commands[(int)Command.BitmapFree] = cmdBitmapFree;

            commands[(int)Command.FontSelect] = cmdFontSelect;
            commands[(int)Command.FontLoad] = cmdFontLoad;
            commands[(int)Command.FontFree] = cmdFontFree;

            commands[(int)Command.TilesetSelect] = cmdTilesetSelect;
            commands[(int)Command.TilesetNew] = cmdTilesetNew;
            commands[(int)Command.TilesetNewExt] = cmdTilesetNewExt;
            commands[(int)Command.TilesetNewKey] = cmdTilesetNewKey;
            commands[(int)Command.TilesetCopyTileset] = cmdTilesetCopyTileset;
            commands[(int)Command.TilesetLoad] = cmdTilesetLoad;
            commands[(int)Command.TilesetSave] = cmdTilesetSave;
            commands[(int)Command.TilesetMapChar] = cmdTilesetMapChar;
            commands[(int)Command.TilesetMapChars] = cmdTilesetMapChars;
            commands[(int)Command.TilesetMapAll] = cmdTilesetMapAll;
            commands[(int)Command.TilesetFree] = cmdTilesetFree;

            commands[(int)Command.TilemapSelect] = cmdTilemapSelect;
            commands[(int)Command.TilemapNew] = cmdTilemapNew;
            commands[(int)Command.TilemapNewExt] = cmdTilemapNewExt;
            commands[(int)Command.TilemapSetTileset] = cmdTilemapSetTileset;
            commands[(int)Command.TilemapCopyTilemap] = cmdTilemapCopyTilemap;
            commands[(int)Command.TilemapLoad] = cmdTilemapLoad;
            commands[(int)Command.TilemapLoadExt] = cmdTilemapLoadExt;
            commands[(int)Command.TilemapSave] = cmdTilemapSave;
            commands[(int)Command.TilemapFree] = cmdTilemapFree;

            commands[(int)Command.ShaderSelect] = cmdShaderSelect;
            commands[(int)Command.ShaderLoad] = cmdShaderLoad;
            commands[(int)Command.ShaderFree] = cmdShaderFree;

            commands[(int)Command.SoundSelect] = cmdSoundSelect;
            commands[(int)Command.SoundLoad] = cmdSoundLoad;
            commands[(int)Command.SoundPlay] = cmdSoundPlay;
            commands[(int)Command.SoundPause] = cmdSoundPause;
            commands[(int)Command.SoundResume] = cmdSoundResume;
            commands[(int)Command.SoundStop] = cmdSoundStop;
            commands[(int)Command.SoundVolume] = cmdSoundVolume;
            commands[(int)Command.SoundFree] = cmdSoundFree;

            commands[(int)Command.VoiceSelect] = cmdVoiceSelect;
            commands[(int)Command.VoiceSay] = cmdVoiceSay;
            commands[(int)Command.VoiceSayAsync] = cmdVoiceSayAsync;
            commands[(int)Command.VoiceVolume] = cmdVoiceVolume;

            commands[(int)Command.SpriteSelect] = cmdSpriteSelect;
            commands[(int)Command.SpriteBindBitmap] = cmdSpriteBindBitmap;
            commands[(int)Command.SpriteBindTilemap] = cmdSpriteBindTilemap;
            commands[(int)Command.SpriteSetShader] = cmdSpriteSetShader;
            commands[(int)Command.SpriteSetShaderOff] = cmdSpriteSetShaderOff;
            commands[(int)Command.SpriteSelectSub] = cmdSpriteSelectSub;
            commands[(int)Command.SpriteSelectAll] = cmdSpriteSelectAll;
            commands[(int)Command.SpriteShow] = cmdSpriteShow;
            commands[(int)Command.SpriteHide] = cmdSpriteHide;
            commands[(int)Command.SpritePriority] = cmdSpritePriority;
            commands[(int)Command.SpriteTag] = cmdSpriteTag;
            commands[(int)Command.SpriteCenter] = cmdSpriteCenter;
            commands[(int)Command.SpriteStretch] = cmdSpriteStretch;
            commands[(int)Command.SpriteFill] = cmdSpriteFill;
            commands[(int)Command.SpriteFit] = cmdSpriteFit;
            commands[(int)Command.SpriteTile] = cmdSpriteTile;
            commands[(int)Command.SpriteAnchor] = cmdSpriteAnchor;
            commands[(int)Command.SpriteXYSize] = cmdSpriteXYSize;
            commands[(int)Command.SpriteXYStep] = cmdSpriteXYStep;
            commands[(int)Command.SpriteMove] = cmdSpriteMove;
            commands[(int)Command.SpriteMoveTo] = cmdSpriteMoveTo;
            commands[(int)Command.SpriteMoveRelative] = cmdSpriteMoveRelative;
            commands[(int)Command.SpriteMoveRelativeTo] = cmdSpriteMoveRelativeTo;
            commands[(int)Command.SpriteScale] = cmdSpriteScale;
            commands[(int)Command.SpriteScaleTo] = cmdSpriteScaleTo;
            commands[(int)Command.SpriteRotate] = cmdSpriteRotate;
            commands[(int)Command.SpriteRotateTo] = cmdSpriteRotateTo;
            commands[(int)Command.SpriteTint] = cmdSpriteTint;
            commands[(int)Command.SpriteTintTo] = cmdSpriteTintTo;
            commands[(int)Command.SpriteFlip] = cmdSpriteFlip;
            commands[(int)Command.SpriteMirror] = cmdSpriteMirror;
            commands[(int)Command.SpriteBorder] = cmdSpriteBorder;

            // The enum names SpriteCircle and SpriteCircleColor map to handlers whose names
            // include Collision; this pairing, not the names, decides which method runs.
            commands[(int)Command.SpriteCircle] = cmdSpriteCollisionCircle;
            commands[(int)Command.SpriteCircleColor] = cmdSpriteCollisionCircleColor;

            commands[(int)Command.SpriteFree] = cmdSpriteFree;
        }
        #endregion

        #region Commands

        #region Sys Commands
        /// <summary>
        /// Returns the text with every line break written as a single carriage return; text must
        /// not be null, because Replace is called on it directly.
        /// </summary>
        string cleanText(string text)
        {
            // The two-character pair is replaced first: if a lone '\n' were replaced first, "\r\n"
            // would become "\r\r" and one line break would become two. Example: "a\r\nb\nc"
            // becomes "a\rb\rc".
            text = text.Replace("\r\n", "\r");
            text = text.Replace('\n', '\r');

            return text;
        }

        /// <summary>
        /// Pops one value and throws AssertionFailed when its Real part is zero; any nonzero value
        /// passes, negatives included, and the operand is consumed in both cases.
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

            // Any nonzero value turns tracing on and only zero turns it off, so -1 and 0.5 both
            // enable it.
            bool status = value.Real == 0 ? false : true;
            
            isTracing = status;
            
            return false;
        }

        /// <summary>
        /// Marks a variable for tracking by name. The bool that varLookup returns decides where the
        /// updated Variable is stored again, localVariables when true and variables otherwise,
        /// always under the same identifier key it was looked up by.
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
        /// Same steps as cmdTrack but clearing IsTracked; the write-back to the table chosen by
        /// varLookup's result must stay in step with cmdTrack.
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
        /// When single-stepping is already active the breakpoint does nothing and returns false;
        /// otherwise it switches the view into single-step debugging and returns true.
        /// </summary>
        bool cmdBreakpoint()
        {
            if (isSingleStepping == true)
                return false;

            // Enter Debug Mode
            basicView.SingleStepDebugging();
            
            return true;
        }

        /// <summary>
        /// Sets breakOn from a zero or nonzero operand; cmdStop raises ctrlC itself only while
        /// breakOn is true.
        /// </summary>
        bool cmdBreak()
        {
            Value value = vmStack.Pop();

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
        /// Swaps two scalar variables. The top of pointerStack is taken as x and the entry below it
        /// as y, so the operands must have been pushed in that order.
        /// </summary>
        bool cmdSwap()
        {
            Pointer x = pointerStack.Pop();
            Pointer y = pointerStack.Pop();

            // A pointer with Length above 1 raises SyntaxError, so only single-element references
            // are accepted, and the check runs before either vmSave writes anything.
            if ((y.Length > 1) || (x.Length > 1))
                throw new BasicException(BasicError.SyntaxError);

            sx = x;
            dx = y;
            vmSave();

            sx = y;
            dx = x;
            vmSave();

            return false;
        }

        /// <summary>
        /// Sorts numeric variables in place by value. The count comes off vmStack first, then each
        /// value and pointer pair is popped; a non-Real value raises TypeMismatch and a
        /// multi-element pointer raises SyntaxError, and either error happens before any variable
        /// is written.
        /// </summary>
        bool cmdSort()
        {
            // A count of zero or less skips both loops and writes nothing; a fractional count is
            // truncated by the cast, so 2.9 sorts two variables.
            int length = (int)vmStack.Pop().Real;

            List<double> valueList = new List<double>();
            List<Pointer> identifierPtrList = new List<Pointer>();

            for (int i = 0; i < length; i++)
            {
                Value value = vmStack.Pop();

                if (value.Type != ValueType.Real)
                    throw new BasicException(BasicError.TypeMismatch);

                valueList.Add(value.Real);

                Pointer p = pointerStack.Pop();

                if (p.Length > 1)
                    throw new BasicException(BasicError.SyntaxError);

                identifierPtrList.Add(p);
            }

            valueList.Sort();
            // Values are sorted ascending while the pointers are only reversed, undoing the pop
            // order so the deepest pointer gets the smallest value. Example: operands for A=3,
            // B=1, C=2 pushed in that order pop as C, B, A; values [2,1,3] sort to [1,2,3],
            // pointers [C,B,A] reverse to [A,B,C], giving A=1, B=2, C=3.
            identifierPtrList.Reverse();

            // Perform Sort
            for (int i = 0; i < length; i++)
            {
                // Each sorted value is pushed just before vmSave runs with dx set to the matching
                // pointer, so there is one pushed value for each save.
                Value value = new Value(valueList[i]);
                vmStack.Push(value);

                dx = identifierPtrList[i];
                vmSave();
            }

            return false;
        }

        /// <summary>
        /// String counterpart of cmdSort; the case flag lies on top of vmStack above the count, so
        /// it is popped first.
        /// </summary>
        bool cmdSortString()
        {
            // Zero selects Ordinal, which compares character codes, so "B" sorts before "a"; any
            // nonzero flag selects OrdinalIgnoreCase. List.Sort is not stable, so strings that are
            // equal under the comparer, such as "a" and "A" when case is ignored, may end up in
            // either order.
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
            // As in cmdSort, reversing the pointer list restores push order, so the first variable
            // pushed receives the first string in sorted order.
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
        /// Two-phase wait. The first call, with isSleeping false, pops the delay, sets the deadline
        /// and returns true; later calls only compare the clock with alarm, returning true until it
        /// is reached, then clear isSleeping and alarm and return false.
        /// </summary>
        bool cmdPause()
        {
            long t = Program.AtomicClock;

            if (!isSleeping)
            {
                long delay = (long)vmStack.Pop().Real;
                
                // Accepted delays are 0 or 15 through 86400000 after truncation to long; 14.9
                // becomes 14 and is rejected with IllegalQuantity, as are negatives, and the
                // operand has already been popped when that happens. A delay of 0 sets alarm to t,
                // so the next call ends the wait at once.
                if (((delay >= 15) && (delay <= 86400000)) || delay == 0)
                { 
                    isSleeping = true;
                    // Pause scales by 1000 and Sleep by 1000*1000, so one Sleep unit equals 1000
                    // Pause units, and both upper limits give the same longest wait: 86400000*1000
                    // equals 86400*1000000.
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
                    isSleeping = false;
                    alarm = 0;
                    
                    return false;
                }
            }
        }

        /// <summary>
        /// Works like cmdPause and shares isSleeping and alarm with it, but a delay of 0 here means
        /// waiting for a key instead of a time.
        /// </summary>
        bool cmdSleep()
        {
            long t = Program.AtomicClock;

            if (!isSleeping)
            {
                long delay = (long)vmStack.Pop().Real;
                
                // Zero stores alarm as -1, the marker for key-wait mode, and discards buffered
                // keys before the wait starts.
                if (delay == 0)
                {
                    isSleeping = true;
                    alarm = -1;

                    ClearKeyboardBuffer();

                    return true;
                }

                // Nonzero delays must be 1 through 86400 after truncation; 0.5 truncates to 0 and
                // so starts a key wait rather than a timed one, while 86401 or a negative delay
                // raises IllegalQuantity.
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
                // In key-wait mode the method returns true while GetKey returns 0; for a timed
                // sleep it returns true while the clock is before alarm. Falling through resets
                // both fields, so the next Pause or Sleep starts fresh.
                if (alarm == -1)
                {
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
        /// Seeding again with the same integer gives rng the same sequence again; the operand is
        /// truncated to int and also kept in seed.
        /// </summary>
        bool cmdRandomize()
        {
            int rngSeed = (int)vmStack.Pop().Real;

            rng = new Random(rngSeed);
            seed = rngSeed;
            
            return false;
        }

        /// <summary>
        /// Raises ctrlC only when the program is running and breakOn is true, then returns ctrlC;
        /// if ctrlC is already true from elsewhere, Stop returns true even with breakOn false, and
        /// with both false it returns false and changes nothing.
        /// </summary>
        bool cmdStop()
        {
            if ((isRunning == true) && (breakOn == true))
                ctrlC = true;

            return ctrlC;
        }

        /// <summary>
        /// Only sets endFlag and returns false; any halt comes from code that reads the flag, not
        /// from this method.
        /// </summary>
        bool cmdEnd()
        {
            endFlag = true;
            return false;
        }

        /// <summary>
        /// Uses Peek, so the index stays on vmStack for whatever consumes it next; this handler
        /// only rejects negative indexes with IllegalQuantity, so 0 and fractional values pass.
        /// </summary>
        bool cmdOnGoto()
        {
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
            // Zero turns auto-scroll off and any other value turns it on.
            bool status = value.Real == 0 ? false : true;

            basicView.TextAutoScroll(status);

            return false;
        }

        /// <summary>
        /// Converts a one-based column from the program to the zero-based position TextLocateX
        /// receives: 1 gives 0 and 10 gives 9. Fractions are truncated toward zero first, so 2.7
        /// gives 1.
        /// </summary>
        public bool cmdLocateXLegacy()
        {
            int pos = (int)vmStack.Pop().Real;

            basicView.TextLocateX(pos - 1);

            return false;
        }

        /// <summary>
        /// Applies the same shift from one-based to zero-based for the row, so 1 gives 0 and 25
        /// gives 24.
        /// </summary>
        public bool cmdLocateYLegacy()
        {
            int pos = (int)vmStack.Pop().Real;

            basicView.TextLocateY(pos - 1);

            return false;
        }
        #endregion

        #endregion

    }
}

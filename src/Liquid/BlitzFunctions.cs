/*
 * Binds script-visible names to methods of this class on a BasicInterpreter. InstallVariables
 * registers parameterless VariableDelegate methods as reserved variables, and InstallFunctions
 * registers FunctionDelegate methods that receive the evaluated argument list; neither set exists
 * for scripts until its install method has run on the interpreter given to the constructor. Most
 * functions first validate their List<Value> with one of three private checkers, whose key string
 * holds one character per expected argument. They then cast reals to the integer type they need
 * and forward to the interpreter, its BasicView, Util, Color, Input, OpenTK gamepads or System.IO,
 * and wrap the result in a Value. Bad input is reported by throwing BasicException with a
 * BasicError code. The only state kept in this class is the last Rnd result; ElapsedTime also
 * reads and rewrites a field on the interpreter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BrivoZo.Sprockets;
using static BrivoZo.Liquid.BasicInterpreter;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Builtin system variables and functions.
    /// </summary>
    public class BlitzFunctions
    {
        /// <summary>
        /// Shared by every method here: the install methods register into it, and most functions
        /// read its state or its BasicView, or call its blitz* helpers for files, databases and
        /// chat.
        /// </summary>
        private readonly BasicInterpreter basicInterpreter;
        /// <summary>
        /// Last number produced by Rnd. It persists between calls so that rnd(0) can hand back the
        /// previous result, and because it starts at 0, rnd(0) before any other rnd call returns 0.
        /// </summary>
        private double randomNumber;

        /// <summary>
        /// Only stores the interpreter; nothing is registered with it until InstallVariables or
        /// InstallFunctions is called.
        /// </summary>
        public BlitzFunctions(BasicInterpreter basicInterpreter)
        {
            this.basicInterpreter = basicInterpreter;
            this.randomNumber = 0;
        }

        //--------------------------------------------------------------------
        // Install System Variables:

        /// <summary>
        /// This routine installs built-in variables.
        /// </summary>
        public void InstallVariables()
        {
            // Each reserved variable is backed by a parameterless method below rather than a
            // stored value, so its result is built by that method, from the clock, input or view
            // state, whenever the delegate is invoked.
            basicInterpreter.AddReservedVariable("int.max", new VariableDelegate(IntMax));
            basicInterpreter.AddReservedVariable("int.min", new VariableDelegate(IntMin));

            // The two clocks differ: timer is whole seconds since local midnight from
            // DateTime.Now, while time is Program.SystemClock passed through unchanged.
            basicInterpreter.AddReservedVariable("timer", new VariableDelegate(Timer));
            basicInterpreter.AddReservedVariable("time", new VariableDelegate(Time));
            // Unlike the other entries, reading elapsed.time changes state, because ElapsedTime
            // moves the interpreter's reference point to the current clock.
            basicInterpreter.AddReservedVariable("elapsed.time", new VariableDelegate(ElapsedTime));
            basicInterpreter.AddReservedVariable("time$", new VariableDelegate(TimeS));
            basicInterpreter.AddReservedVariable("date$", new VariableDelegate(DateS));
            basicInterpreter.AddReservedVariable("guid$", new VariableDelegate(GuidS));

            // Error Handling:
            basicInterpreter.AddReservedVariable("err", new VariableDelegate(Err));
            basicInterpreter.AddReservedVariable("erl", new VariableDelegate(Erl));

            // Input:
            basicInterpreter.AddReservedVariable("kbd", new VariableDelegate(Kbd));
            // inkey$ goes through GetKey and turns the code into a one-character string, while kbd
            // goes through GetLastKey and keeps the number; see InKeyS for how code 0 becomes the
            // empty string.
            basicInterpreter.AddReservedVariable("inkey$", new VariableDelegate(InKeyS));
            basicInterpreter.AddReservedVariable("freefile", new VariableDelegate(FreeFile));

            // Directory information:
            basicInterpreter.AddReservedVariable("curdir$", new VariableDelegate(CurDirS));
            basicInterpreter.AddReservedVariable("rootdir$", new VariableDelegate(RootDirS));

            // Database:
            basicInterpreter.AddReservedVariable("free.db", new VariableDelegate(FreeDB));

            // Keyboard Events & States:
            basicInterpreter.AddReservedVariable("key.shift", new VariableDelegate(KeyShift));
            basicInterpreter.AddReservedVariable("key.ctrl", new VariableDelegate(KeyCtrl));
            basicInterpreter.AddReservedVariable("key.alt", new VariableDelegate(KeyAlt));

            // Mouse Events & States:
            basicInterpreter.AddReservedVariable("mouse.x", new VariableDelegate(MouseX));
            basicInterpreter.AddReservedVariable("mouse.y", new VariableDelegate(MouseY));
            basicInterpreter.AddReservedVariable("mouse.wheel", new VariableDelegate(MouseWheel));
            // mouse.buttons packs two inputs into one number; see MouseButtons for how the right
            // button is weighted.
            basicInterpreter.AddReservedVariable("mouse.buttons", new VariableDelegate(MouseButtons));

            // Window:
            basicInterpreter.AddReservedVariable("window.width", new VariableDelegate(WindowWidth));
            basicInterpreter.AddReservedVariable("window.height", new VariableDelegate(WindowHeight));
            basicInterpreter.AddReservedVariable("fps", new VariableDelegate(FPS));

            // Text:
            basicInterpreter.AddReservedVariable("text.columns", new VariableDelegate(TextColumns));
            basicInterpreter.AddReservedVariable("text.rows", new VariableDelegate(TextRows));
            basicInterpreter.AddReservedVariable("cursor.x", new VariableDelegate(CursorX));
            basicInterpreter.AddReservedVariable("cursor.y", new VariableDelegate(CursorY));
            // border.color and background.color are looked up as named view attributes and
            // converted with CastToDouble, whereas ink.color and highlight.color come from typed
            // BasicView properties.
            basicInterpreter.AddReservedVariable("border.color", new VariableDelegate(BorderColor));
            basicInterpreter.AddReservedVariable("background.color", new VariableDelegate(BackgroundColor));
            basicInterpreter.AddReservedVariable("ink.color", new VariableDelegate(InkColor));
            basicInterpreter.AddReservedVariable("highlight.color", new VariableDelegate(HighlightColor));

            // Colors:
            basicInterpreter.AddReservedVariable("rnd.color", new VariableDelegate(RndColor));
            // plasma.color is Color.Negative applied to Color.Plasma, not Color.Plasma itself.
            basicInterpreter.AddReservedVariable("plasma.color", new VariableDelegate(PlasmaColor));

            // Screen:
            basicInterpreter.AddReservedVariable("screen.mode", new VariableDelegate(ScreenMode));
            basicInterpreter.AddReservedVariable("screen.width", new VariableDelegate(ScreenWidth));
            basicInterpreter.AddReservedVariable("screen.height", new VariableDelegate(ScreenHeight));
            basicInterpreter.AddReservedVariable("screen.columns", new VariableDelegate(ScreenColumns));
            basicInterpreter.AddReservedVariable("screen.rows", new VariableDelegate(ScreenRows));
            basicInterpreter.AddReservedVariable("screen.size", new VariableDelegate(ScreenSize));
            basicInterpreter.AddReservedVariable("screen.scx", new VariableDelegate(ScreenSCX));
            basicInterpreter.AddReservedVariable("screen.scy", new VariableDelegate(ScreenSCY));
            // pixel.operator reaches scripts as the integer value of the view's PixelOperator, so
            // scripts compare it against numbers rather than names.
            basicInterpreter.AddReservedVariable("pixel.operator", new VariableDelegate(PixelOperator));
            basicInterpreter.AddReservedVariable("pixel.mask", new VariableDelegate(PixelMask));
            basicInterpreter.AddReservedVariable("line.stipple", new VariableDelegate(LineStipple));

            // Bitmap:
            basicInterpreter.AddReservedVariable("free.bitmap", new VariableDelegate(FreeBitmap));

            // Font:
            basicInterpreter.AddReservedVariable("free.font", new VariableDelegate(FreeFont));

            // Tileset:
            basicInterpreter.AddReservedVariable("free.tileset", new VariableDelegate(FreeTileset));

            // Tilemap:
            basicInterpreter.AddReservedVariable("free.tilemap", new VariableDelegate(FreeTilemap));

            // Shader:
            basicInterpreter.AddReservedVariable("free.shader", new VariableDelegate(FreeShader));

            // Sound:
            basicInterpreter.AddReservedVariable("free.sound", new VariableDelegate(FreeSound));

            // Sprite:
            basicInterpreter.AddReservedVariable("free.sprite", new VariableDelegate(FreeSprite));

            // Voice/Speak:
            basicInterpreter.AddReservedVariable("voices$", new VariableDelegate(VoicesS));

            // Copilot/Chat:
            basicInterpreter.AddReservedVariable("copilot", new VariableDelegate(Copilot));
            basicInterpreter.AddReservedVariable("chat.error$", new VariableDelegate(ChatErrorS));
            basicInterpreter.AddReservedVariable("chatbot.error$", new VariableDelegate(ChatbotErrorS));
            basicInterpreter.AddReservedVariable("code.error$", new VariableDelegate(CodeErrorS));
            basicInterpreter.AddReservedVariable("code.rules$", new VariableDelegate(CodeRulesS));
        }

        //--------------------------------------------------------------------
        // Install Functions:

        /// <summary>
        /// This routine installs built-in functions.
        /// </summary>
        public void InstallFunctions()
        {
            // Error Handling:
            basicInterpreter.AddFunction("err$", new FunctionDelegate(ErrS));

            // Conversions:
            basicInterpreter.AddFunction("cbyt", new FunctionDelegate(CByt));
            // cint rounds to the nearest integer while int, registered below, truncates; see CInt
            // and Int for worked values.
            basicInterpreter.AddFunction("cint", new FunctionDelegate(CInt));
            basicInterpreter.AddFunction("clng", new FunctionDelegate(CLng));
            basicInterpreter.AddFunction("csng", new FunctionDelegate(CSng));
            basicInterpreter.AddFunction("cdbl", new FunctionDelegate(CDbl));
            // val never raises an error for text it cannot read; see Val.
            basicInterpreter.AddFunction("val", new FunctionDelegate(Val));
            basicInterpreter.AddFunction("str$", new FunctionDelegate(StrS));
            basicInterpreter.AddFunction("bin$", new FunctionDelegate(BinS));
            basicInterpreter.AddFunction("oct$", new FunctionDelegate(OctS));
            basicInterpreter.AddFunction("hex$", new FunctionDelegate(HexS));

            // Bitwise Operations
            basicInterpreter.AddFunction("bit.get", new FunctionDelegate(BitGet));
            basicInterpreter.AddFunction("bit.set", new FunctionDelegate(BitSet));
            basicInterpreter.AddFunction("bit.reset", new FunctionDelegate(BitReset));
            basicInterpreter.AddFunction("bit.toggle", new FunctionDelegate(BitToggle));
            basicInterpreter.AddFunction("bit.calc", new FunctionDelegate(BitCalc));
            basicInterpreter.AddFunction("lobyte", new FunctionDelegate(LoByte));
            basicInterpreter.AddFunction("hibyte", new FunctionDelegate(HiByte));
            basicInterpreter.AddFunction("loword", new FunctionDelegate(LoWord));
            basicInterpreter.AddFunction("hiword", new FunctionDelegate(HiWord));

            // Math:
            basicInterpreter.AddFunction("abs", new FunctionDelegate(Abs));
            basicInterpreter.AddFunction("atn", new FunctionDelegate(Atn));
            basicInterpreter.AddFunction("ceil", new FunctionDelegate(Ceil));
            basicInterpreter.AddFunction("clamp", new FunctionDelegate(Clamp));
            basicInterpreter.AddFunction("cos", new FunctionDelegate(Cos));
            basicInterpreter.AddFunction("deg", new FunctionDelegate(Deg));
            basicInterpreter.AddFunction("exp", new FunctionDelegate(Exp));
            basicInterpreter.AddFunction("floor", new FunctionDelegate(Floor));
            // int truncates toward zero, which differs from floor for negative inputs.
            basicInterpreter.AddFunction("int", new FunctionDelegate(Int));
            basicInterpreter.AddFunction("lerp", new FunctionDelegate(Lerp));
            basicInterpreter.AddFunction("log", new FunctionDelegate(Log));
            basicInterpreter.AddFunction("min", new FunctionDelegate(Min));
            basicInterpreter.AddFunction("max", new FunctionDelegate(Max));
            basicInterpreter.AddFunction("norm", new FunctionDelegate(Norm));
            basicInterpreter.AddFunction("rad", new FunctionDelegate(Rad));
            // range and rnd draw from different generators: Program.Random and the interpreter's
            // RNG.
            basicInterpreter.AddFunction("range", new FunctionDelegate(Range));
            basicInterpreter.AddFunction("rnd", new FunctionDelegate(Rnd));
            basicInterpreter.AddFunction("round", new FunctionDelegate(Round));
            basicInterpreter.AddFunction("sgn", new FunctionDelegate(Sgn));
            basicInterpreter.AddFunction("sin", new FunctionDelegate(Sin));
            basicInterpreter.AddFunction("sqr", new FunctionDelegate(Sqr));
            basicInterpreter.AddFunction("tan", new FunctionDelegate(Tan));

            // Strings:
            basicInterpreter.AddFunction("asc", new FunctionDelegate(Asc));
            basicInterpreter.AddFunction("chr$", new FunctionDelegate(ChrS));
            // concat$ is the one string function here that accepts any number of arguments of any
            // type.
            basicInterpreter.AddFunction("concat$", new FunctionDelegate(ConcatS));
            basicInterpreter.AddFunction("cset$", new FunctionDelegate(CSetS));
            basicInterpreter.AddFunction("export$", new FunctionDelegate(ExportS));
            basicInterpreter.AddFunction("hash", new FunctionDelegate(Hash));
            basicInterpreter.AddFunction("instr", new FunctionDelegate(Instr));
            basicInterpreter.AddFunction("lcase$", new FunctionDelegate(LCaseS));
            basicInterpreter.AddFunction("left$", new FunctionDelegate(LeftS));
            basicInterpreter.AddFunction("len", new FunctionDelegate(Len));
            basicInterpreter.AddFunction("lset$", new FunctionDelegate(LSetS));
            basicInterpreter.AddFunction("ltrim$", new FunctionDelegate(LTrimS));
            basicInterpreter.AddFunction("mid$", new FunctionDelegate(MidS));
            // parse$ and parsecount read the comma-separated, quote-escaped form that export$
            // produces.
            basicInterpreter.AddFunction("parse$", new FunctionDelegate(ParseS));
            basicInterpreter.AddFunction("parsecount", new FunctionDelegate(ParseCount));
            basicInterpreter.AddFunction("regexpr", new FunctionDelegate(RegExpr));
            basicInterpreter.AddFunction("regrepl$", new FunctionDelegate(RegReplS));
            basicInterpreter.AddFunction("right$", new FunctionDelegate(RightS));
            basicInterpreter.AddFunction("rset$", new FunctionDelegate(RSetS));
            basicInterpreter.AddFunction("rtrim$", new FunctionDelegate(RTrimS));
            basicInterpreter.AddFunction("space$", new FunctionDelegate(SpaceS));
            basicInterpreter.AddFunction("strdelete$", new FunctionDelegate(StrDeleteS));
            basicInterpreter.AddFunction("strinsert$", new FunctionDelegate(StrInsertS));
            basicInterpreter.AddFunction("strsub$", new FunctionDelegate(StrSubS));
            basicInterpreter.AddFunction("strrepeat$", new FunctionDelegate(StrRepeatS));
            basicInterpreter.AddFunction("strreplace$", new FunctionDelegate(StrReplaceS));
            basicInterpreter.AddFunction("strreverse$", new FunctionDelegate(StrReverseS));
            basicInterpreter.AddFunction("tally", new FunctionDelegate(Tally));
            basicInterpreter.AddFunction("trim$", new FunctionDelegate(TrimS));
            basicInterpreter.AddFunction("ucase$", new FunctionDelegate(UCaseS));
            basicInterpreter.AddFunction("using$", new FunctionDelegate(UsingS));
            basicInterpreter.AddFunction("wordwrap$", new FunctionDelegate(WordWrapS));
            basicInterpreter.AddFunction("format.memory$", new FunctionDelegate(FormatMemoryS));
            basicInterpreter.AddFunction("compress$", new FunctionDelegate(CompressS));
            basicInterpreter.AddFunction("decompress$", new FunctionDelegate(DecompressS));

            // Text:
            basicInterpreter.AddFunction("xpos", new FunctionDelegate(XPos));
            basicInterpreter.AddFunction("ypos", new FunctionDelegate(YPos));
            basicInterpreter.AddFunction("text.cell", new FunctionDelegate(TextCell));

            // Keyboard Inputs:
            basicInterpreter.AddFunction("key.down", new FunctionDelegate(KeyDown));
            basicInterpreter.AddFunction("key.up", new FunctionDelegate(KeyUp));
            // key.down and key.up read the held state of a key, while key.pressed asks
            // Input.WasKeyPressed.
            basicInterpreter.AddFunction("key.pressed", new FunctionDelegate(KeyPressed));

            // GamePad:
            basicInterpreter.AddFunction("gamepad.isconnected", new FunctionDelegate(GamePadIsConnected));
            basicInterpreter.AddFunction("gamepad.dpad", new FunctionDelegate(GamePadDPad));
            basicInterpreter.AddFunction("gamepad.buttons", new FunctionDelegate(GamePadButtons));
            basicInterpreter.AddFunction("gamepad.thumbstick", new FunctionDelegate(GamePadThumbstick));
            basicInterpreter.AddFunction("gamepad.trigger", new FunctionDelegate(GamePadTrigger));

            // Graphics:
            basicInterpreter.AddFunction("hsv", new FunctionDelegate(HSV));
            basicInterpreter.AddFunction("rgb", new FunctionDelegate(RGB));
            basicInterpreter.AddFunction("color.red", new FunctionDelegate(GetRed));
            basicInterpreter.AddFunction("color.green", new FunctionDelegate(GetGreen));
            basicInterpreter.AddFunction("color.blue", new FunctionDelegate(GetBlue));
            basicInterpreter.AddFunction("color.alpha", new FunctionDelegate(GetAlpha));
            basicInterpreter.AddFunction("color.picker", new FunctionDelegate(ColorPicker));
            // clut looks colors up by name in Color.CLUT rather than computing them.
            basicInterpreter.AddFunction("clut", new FunctionDelegate(Clut));
            basicInterpreter.AddFunction("darken", new FunctionDelegate(Darken));
            basicInterpreter.AddFunction("lighten", new FunctionDelegate(Lighten));
            basicInterpreter.AddFunction("gradient", new FunctionDelegate(Gradient));

            // Arrays:
            basicInterpreter.AddFunction("lbound", new FunctionDelegate(LBound));
            basicInterpreter.AddFunction("ubound", new FunctionDelegate(UBound));
            basicInterpreter.AddFunction("array.min", new FunctionDelegate(ArrayMin));
            basicInterpreter.AddFunction("array.max", new FunctionDelegate(ArrayMax));
            basicInterpreter.AddFunction("array.sum", new FunctionDelegate(ArraySum));
            basicInterpreter.AddFunction("array.product", new FunctionDelegate(ArrayProduct));
            basicInterpreter.AddFunction("array.average", new FunctionDelegate(ArrayAverage));
            basicInterpreter.AddFunction("array.median", new FunctionDelegate(ArrayMedian));
            basicInterpreter.AddFunction("array.variance", new FunctionDelegate(ArrayVariance));
            basicInterpreter.AddFunction("array.softmax", new FunctionDelegate(ArraySoftmax));

            // Fiber:
            basicInterpreter.AddFunction("fiber.isdone", new FunctionDelegate(FiberIsDone));

            // Timer:
            basicInterpreter.AddFunction("timer.isdone", new FunctionDelegate(TimerIsDone));

            // Files:
            basicInterpreter.AddFunction("dir$", new FunctionDelegate(DirS));
            basicInterpreter.AddFunction("exists", new FunctionDelegate(Exists));
            basicInterpreter.AddFunction("is.file", new FunctionDelegate(IsFile));
            basicInterpreter.AddFunction("is.directory", new FunctionDelegate(IsDirectory));
            basicInterpreter.AddFunction("eof", new FunctionDelegate(EOF));
            basicInterpreter.AddFunction("loc", new FunctionDelegate(LOC));
            basicInterpreter.AddFunction("lof", new FunctionDelegate(LOF));
            basicInterpreter.AddFunction("file.name$", new FunctionDelegate(FileNameS));
            basicInterpreter.AddFunction("file.extension$", new FunctionDelegate(FileExtensionS));
            basicInterpreter.AddFunction("file.path$", new FunctionDelegate(FilePathS));
            basicInterpreter.AddFunction("file.date$", new FunctionDelegate(FileDateS));
            basicInterpreter.AddFunction("file.size", new FunctionDelegate(FileSize));
            basicInterpreter.AddFunction("file.linecount", new FunctionDelegate(FileLineCount));
            basicInterpreter.AddFunction("file.readtext$", new FunctionDelegate(FileReadTextS));
            basicInterpreter.AddFunction("file.open$", new FunctionDelegate(FileOpenS));
            basicInterpreter.AddFunction("file.saveas$", new FunctionDelegate(FileSaveAsS));

            // Database:
            basicInterpreter.AddFunction("db.error$", new FunctionDelegate(DBErrorS));
            basicInterpreter.AddFunction("db.alltables$", new FunctionDelegate(DBAllTablesS));
            basicInterpreter.AddFunction("db.tablecolumns$", new FunctionDelegate(DBTableColumnsS));
            basicInterpreter.AddFunction("db.fieldcount", new FunctionDelegate(DBFieldCount));
            basicInterpreter.AddFunction("db.table$", new FunctionDelegate(DBTableS));
            basicInterpreter.AddFunction("db.tables$", new FunctionDelegate(DBTablesS));
            basicInterpreter.AddFunction("db.column$", new FunctionDelegate(DBColumnS));
            basicInterpreter.AddFunction("db.columns$", new FunctionDelegate(DBColumnsS));
            basicInterpreter.AddFunction("db.value$", new FunctionDelegate(DBValueS));
            basicInterpreter.AddFunction("db.values$", new FunctionDelegate(DBValuesS));
            basicInterpreter.AddFunction("db.datatype$", new FunctionDelegate(DBDataTypeS));
            basicInterpreter.AddFunction("db.datatypes$", new FunctionDelegate(DBDataTypesS));
            basicInterpreter.AddFunction("db.stepcount", new FunctionDelegate(DBStepCount));
            basicInterpreter.AddFunction("eoq", new FunctionDelegate(EOQ));

            // Bitmaps:
            basicInterpreter.AddFunction("bitmap.exists", new FunctionDelegate(BitmapExists));
            basicInterpreter.AddFunction("bitmap.width", new FunctionDelegate(BitmapWidth));
            basicInterpreter.AddFunction("bitmap.height", new FunctionDelegate(BitmapHeight));
            basicInterpreter.AddFunction("bitmap.size", new FunctionDelegate(BitmapSize));
            basicInterpreter.AddFunction("bitmap.scx", new FunctionDelegate(BitmapSCX));
            basicInterpreter.AddFunction("bitmap.scy", new FunctionDelegate(BitmapSCY));
            basicInterpreter.AddFunction("bitmap.sheetnames$", new FunctionDelegate(BitmapSheetNamesS));
            basicInterpreter.AddFunction("peek", new FunctionDelegate(Peek));
            basicInterpreter.AddFunction("point", new FunctionDelegate(Point));
            basicInterpreter.AddFunction("sample", new FunctionDelegate(Sample));
            basicInterpreter.AddFunction("copy$", new FunctionDelegate(CopyS));
            basicInterpreter.AddFunction("pixel.collision", new FunctionDelegate(PixelCollision));

            // Fonts:
            basicInterpreter.AddFunction("font.exists", new FunctionDelegate(FontExists));
            basicInterpreter.AddFunction("font.width", new FunctionDelegate(FontWidth));
            basicInterpreter.AddFunction("font.height", new FunctionDelegate(FontHeight));
            basicInterpreter.AddFunction("font.count", new FunctionDelegate(FontCount));
            basicInterpreter.AddFunction("font.isavailable", new FunctionDelegate(FontIsAvailable));

            // Tilesets:
            basicInterpreter.AddFunction("tileset.exists", new FunctionDelegate(TilesetExists));
            basicInterpreter.AddFunction("tileset.width", new FunctionDelegate(TilesetWidth));
            basicInterpreter.AddFunction("tileset.height", new FunctionDelegate(TilesetHeight));
            basicInterpreter.AddFunction("tileset.count", new FunctionDelegate(TilesetCount));
            basicInterpreter.AddFunction("tileset.isavailable", new FunctionDelegate(TilesetIsAvailable));

            // Tilemaps:
            basicInterpreter.AddFunction("tilemap.width", new FunctionDelegate(TilemapWidth));
            basicInterpreter.AddFunction("tilemap.height", new FunctionDelegate(TilemapHeight));
            basicInterpreter.AddFunction("tilemap.columns", new FunctionDelegate(TilemapColumns));
            basicInterpreter.AddFunction("tilemap.rows", new FunctionDelegate(TilemapRows));
            basicInterpreter.AddFunction("tilemap.size", new FunctionDelegate(TilemapSize));
            basicInterpreter.AddFunction("tilemap.scx", new FunctionDelegate(TilemapSCX));
            basicInterpreter.AddFunction("tilemap.scy", new FunctionDelegate(TilemapSCY));
            basicInterpreter.AddFunction("get.tile", new FunctionDelegate(GetTile));

            // Text Drawing:
            basicInterpreter.AddFunction("tchar", new FunctionDelegate(TChar));
            basicInterpreter.AddFunction("tchar$", new FunctionDelegate(TCharS));
            basicInterpreter.AddFunction("tpeek", new FunctionDelegate(TPeek));
            basicInterpreter.AddFunction("tcopy$", new FunctionDelegate(TCopyS));

            // Shaders:
            basicInterpreter.AddFunction("shader.exists", new FunctionDelegate(ShaderExists));

            // Sounds:
            basicInterpreter.AddFunction("sound.exists", new FunctionDelegate(SoundExists));
            basicInterpreter.AddFunction("sound.isplaying", new FunctionDelegate(SoundIsPlaying));
            basicInterpreter.AddFunction("sound.length", new FunctionDelegate(SoundLength));
            basicInterpreter.AddFunction("sound.position", new FunctionDelegate(SoundPosition));

            // Sprites:
            basicInterpreter.AddFunction("sprite.exists", new FunctionDelegate(SpriteExists));
            basicInterpreter.AddFunction("sprite.width", new FunctionDelegate(SpriteWidth));
            basicInterpreter.AddFunction("sprite.height", new FunctionDelegate(SpriteHeight));
            basicInterpreter.AddFunction("sprite.isvisible", new FunctionDelegate(SpriteIsVisible));
            basicInterpreter.AddFunction("sprite.priority", new FunctionDelegate(SpritePriority));
            basicInterpreter.AddFunction("sprite.tags$", new FunctionDelegate(SpriteTagsS));
            basicInterpreter.AddFunction("sprite.x", new FunctionDelegate(SpriteX));
            basicInterpreter.AddFunction("sprite.y", new FunctionDelegate(SpriteY));
            basicInterpreter.AddFunction("sprite.xstep", new FunctionDelegate(SpriteXStep));
            basicInterpreter.AddFunction("sprite.ystep", new FunctionDelegate(SpriteYStep));
            basicInterpreter.AddFunction("sprite.xscale", new FunctionDelegate(SpriteXScale));
            basicInterpreter.AddFunction("sprite.yscale", new FunctionDelegate(SpriteYScale));
            basicInterpreter.AddFunction("sprite.xsize", new FunctionDelegate(SpriteXSize));
            basicInterpreter.AddFunction("sprite.ysize", new FunctionDelegate(SpriteYSize));
            basicInterpreter.AddFunction("sprite.rotation", new FunctionDelegate(SpriteRotation));
            basicInterpreter.AddFunction("sprite.tint", new FunctionDelegate(SpriteTint));
            basicInterpreter.AddFunction("sprite.mouseover", new FunctionDelegate(SpriteMouseOver));
            basicInterpreter.AddFunction("sprite.clicked", new FunctionDelegate(SpriteClicked));
            basicInterpreter.AddFunction("sprite.doubleclicked", new FunctionDelegate(SpriteDoubleClicked));
            basicInterpreter.AddFunction("sprite.hit", new FunctionDelegate(SpriteHit));
        }

        //--------------------------------------------------------------------
        // Variable functions follow:

        public Value IntMax() => new Value(int.MaxValue);

        /// <summary>
        /// These give scripts the bounds of a 32-bit int, the range the int casts in CInt and Int
        /// work in; int.min is -2147483648.
        /// </summary>
        public Value IntMin() => new Value(int.MinValue);

        /// <summary>
        /// The fraction is cut by the int cast, so at 01:00:30.7 the result is 3630.
        /// </summary>
        public Value Timer() => new Value((int)DateTime.Now.TimeOfDay.TotalSeconds);

        /// <summary>
        /// Reads Program.SystemClock without changing anything, unlike ElapsedTime, which reads the
        /// same clock and also stores it.
        /// </summary>
        public Value Time() => new Value(Program.SystemClock);

        /// <summary>
        /// Returns the clock minus the value last stored in basicInterpreter.ElapsedTime, then
        /// stores the current clock, so each read measures the gap since the previous read. With
        /// the clock at 5000 and 4200 stored, it returns 800 and leaves 5000 stored. The first read
        /// measures from whatever the interpreter's field held initially.
        /// </summary>
        public Value ElapsedTime()
        {
            int time = Program.SystemClock;
            int dt = time - basicInterpreter.ElapsedTime;
            // This write must follow the subtraction: storing first would make dt always 0, and
            // never storing would make every read measure from the same fixed point.
            basicInterpreter.ElapsedTime = time;
            return new Value(dt);
        }

        /// <summary>
        /// 24-hour clock with two-digit fields. In a .NET custom format ':' is the culture's time
        /// separator, so the character between fields follows the current culture.
        /// </summary>
        public Value TimeS() => new Value(DateTime.Now.ToString("HH:mm:ss"));

        /// <summary>
        /// Month comes first. In a .NET custom format '/' is replaced by the current culture's date
        /// separator, so the separator shown can differ from a slash.
        /// </summary>
        public Value DateS() => new Value(DateTime.Now.ToString("MM/dd/yyyy"));

        /// <summary>
        /// Produces a new GUID on every read, in the default 36-character hyphenated lower-case
        /// form.
        /// </summary>
        public Value GuidS() => new Value(Guid.NewGuid().ToString());

        /// <summary>
        /// Exposes the BasicError enum as its integer code; ErrS does the reverse cast to turn such
        /// a code back into text.
        /// </summary>
        public Value Err() => new Value((int)basicInterpreter.Error);

        /// <summary>
        /// Forwards the line number the interpreter recorded with the last error; nothing here
        /// resets it.
        /// </summary>
        public Value Erl() => new Value(basicInterpreter.ErrorLineNumber);

        /// <summary>
        /// Returns GetLastKey's integer code unchanged, with no conversion to a string as in
        /// InKeyS.
        /// </summary>
        public Value Kbd() => new Value(basicInterpreter.GetLastKey());

        /// <summary>
        /// Code 0 from GetKey means no key is waiting and becomes the empty string; any other code
        /// becomes a one-character string from that UTF-16 code unit, so 65 gives "A".
        /// </summary>
        public Value InKeyS()
        {
            // Return character from the input buffer or empty if none.
            int c = basicInterpreter.GetKey();
            // The character is built before the zero test; for code 0 it is simply discarded.
            char d = (char)c;
            if (c == 0) return Value.Empty;
            return new Value("" + d);
        }

        /// <summary>
        /// The number comes straight from blitzFreeFile; this class keeps no record of it.
        /// </summary>
        public Value FreeFile() => new Value(basicInterpreter.blitzFreeFile());

        /// <summary>
        /// Returns the interpreter's CurrentDirectory, the same folder DirS lists.
        /// </summary>
        public Value CurDirS() => new Value(basicInterpreter.CurrentDirectory);

        /// <summary>
        /// Returns Program.LiquidBasicPath, independent of the script's current directory.
        /// </summary>
        public Value RootDirS() => new Value(Program.LiquidBasicPath);

        public Value FreeDB() => new Value(basicInterpreter.blitzFreeDB());

        /// <summary>
        /// The modifier flags are mapped to Value.True or Value.False rather than cast to numbers,
        /// as are the other boolean results in this class.
        /// </summary>
        public Value KeyShift() => Input.ShiftKey ? Value.True : Value.False;

        public Value KeyCtrl() => Input.ControlKey ? Value.True : Value.False;

        public Value KeyAlt() => Input.AltKey ? Value.True : Value.False;

        public Value MouseX() => new Value(basicInterpreter.GetMouseX());

        public Value MouseY() => new Value(basicInterpreter.GetMouseY());

        public Value MouseWheel() => new Value(basicInterpreter.GetMouseWheel());

        /// <summary>
        /// Multiplication binds before the bitwise or, so the right-button value is doubled before
        /// it is combined. If each input is 0 or 1, left alone gives 1, right alone 2 and both 1 |
        /// 2 = 3.
        /// </summary>
        public Value MouseButtons() => new Value(Input.MouseButton | Input.MouseRightButton * 2);

        /// <summary>
        /// Window size comes from BasicView.Width and Height, which are separate from the
        /// screen.width and screen.height values that come from ScreenGetWidth and ScreenGetHeight.
        /// </summary>
        public Value WindowWidth() => new Value(basicInterpreter.BasicView.Width);

        public Value WindowHeight() => new Value(basicInterpreter.BasicView.Height);

        /// <summary>
        /// Reads the render engine's FPS property directly; this class does no averaging.
        /// </summary>
        public Value FPS() => new Value(Program.RenderEngine.FPS);

        /// <summary>
        /// The same Textmap.Columns value is the default wrap width in WordWrapS.
        /// </summary>
        public Value TextColumns() => new Value(basicInterpreter.BasicView.Textmap.Columns);

        public Value TextRows() => new Value(basicInterpreter.BasicView.Textmap.Rows);

        /// <summary>
        /// The cursor is returned as stored; XPos and YPos add 1 to the same fields.
        /// </summary>
        public Value CursorX() => new Value(basicInterpreter.BasicView.Textmap.CursorX);

        public Value CursorY() => new Value(basicInterpreter.BasicView.Textmap.CursorY);

        /// <summary>
        /// Colors reach scripts as doubles, which hold every 32-bit unsigned value exactly,
        /// something an int could not do for values above int.MaxValue.
        /// </summary>
        public Value BorderColor() => new Value(basicInterpreter.BasicView.GetAttribute("border-color").CastToDouble());

        public Value BackgroundColor() => new Value(basicInterpreter.BasicView.GetAttribute("background-color").CastToDouble());

        public Value InkColor() => new Value((double) basicInterpreter.BasicView.Ink);

        public Value HighlightColor() => new Value((double) basicInterpreter.BasicView.Highlight);

        /// <summary>
        /// A new random color is produced on each read of rnd.color.
        /// </summary>
        public Value RndColor() => new Value((double)Color.Random);

        public Value PlasmaColor() => new Value((double)Color.Negative(Color.Plasma));

        public Value ScreenMode() => new Value(basicInterpreter.BasicView.ScreenGetMode());

        public Value ScreenWidth() => new Value(basicInterpreter.BasicView.ScreenGetWidth());
        
        public Value ScreenHeight() => new Value(basicInterpreter.BasicView.ScreenGetHeight());
        
        public Value ScreenColumns() => new Value(basicInterpreter.BasicView.ScreenGetColumns());
        
        public Value ScreenRows() => new Value(basicInterpreter.BasicView.ScreenGetRows());

        public Value ScreenSize() => new Value(basicInterpreter.BasicView.ScreenGetSize());

        public Value ScreenSCX() => new Value(basicInterpreter.BasicView.ScreenGetSCX());

        public Value ScreenSCY() => new Value(basicInterpreter.BasicView.ScreenGetSCY());

        /// <summary>
        /// The cast to int is what turns the operator into a number scripts can compare.
        /// </summary>
        public Value PixelOperator() => new Value((int) basicInterpreter.BasicView.PixelOperator);

        public Value PixelMask() => new Value(basicInterpreter.BasicView.PixelMask);

        public Value LineStipple() => new Value(basicInterpreter.BasicView.LineStipple);

        /// <summary>
        /// The free.* variables each forward to the matching Free* method on BasicView and keep no
        /// state here.
        /// </summary>
        public Value FreeBitmap() => new Value(basicInterpreter.BasicView.FreeBitmap());

        public Value FreeFont() => new Value(basicInterpreter.BasicView.FreeFont());

        public Value FreeTileset() => new Value(basicInterpreter.BasicView.FreeTileset());

        public Value FreeTilemap() => new Value(basicInterpreter.BasicView.FreeTilemap());

        public Value FreeShader() => new Value(basicInterpreter.BasicView.FreeShader());

        public Value FreeSound() => new Value(basicInterpreter.BasicView.FreeSound());

        public Value FreeSprite() => new Value(basicInterpreter.BasicView.FreeSprite());

        /// <summary>
        /// The value is whatever VoiceGetInstalledVoices returns, wrapped as a Value.
        /// </summary>
        public Value VoicesS() => new Value(basicInterpreter.BasicView.VoiceGetInstalledVoices());

        /// <summary>
        /// Reports whether the interpreter's HasOpenAI flag is set, as true or false.
        /// </summary>
        public Value Copilot() => basicInterpreter.HasOpenAI ? Value.True : Value.False;

        /// <summary>
        /// The chat and code error texts all come from blitz* methods on the interpreter and are
        /// not cached here.
        /// </summary>
        public Value ChatErrorS() => new Value(basicInterpreter.blitzChatError());

        public Value ChatbotErrorS() => new Value(basicInterpreter.blitzChatbotError());

        public Value CodeErrorS() => new Value(basicInterpreter.blitzCodeError());

        public Value CodeRulesS() => new Value(basicInterpreter.blitzCodeRules());

        //--------------------------------------------------------------------
        // Function parameter parsing methods:

        /// <summary>
        /// This routine parses the arguments against the type key.
        /// </summary>
        /// <param name="key">The expected argument types</param>
        /// <param name="args">The passed arguments</param>
        private void parseArguments(string key, List<Value> args)
        {
            // Each key character matches one argument: '#' requires a Real, '$' a String, and any
            // other character accepts either type. The counts must match exactly, so key "$#"
            // accepts ("abc", 3), rejects (3, "abc") with TypeMismatch and rejects ("abc") alone
            // with InvalidNumberOfArguments.
            int keyLength = key.Length;
            // The count is compared before the loop so that args[i] never runs past the end of the
            // list.
            if (args.Count != keyLength) throw new BasicException(BasicError.InvalidNumberOfArguments);
            for (int i = 0; i < keyLength; i++)
            {
                char k = key[i];
                ValueType t = args[i].Type;
                // Both tests run for every position; a key character other than '#' or '$' passes
                // both.
                if (k == '#' && t != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                if (k == '$' && t != ValueType.String) throw new BasicException(BasicError.TypeMismatch);
            }
        }

        /// <summary>
        /// This routine parses the arguments against the type key.
        /// </summary>
        /// <param name="key">The expected argument types</param>
        /// <param name="args">The passed arguments</param>
        private void parseArgumentsRef(string key, List<Value> args)
        {
            // Adds two key characters to those of parseArguments: '*' for a scalar variable passed
            // by reference and '&' for an array passed by reference. A reference arrives as a
            // String whose first character is '*'. That marker is removed and args[i] is replaced
            // with the bare name, so the caller's list holds the plain name afterwards. Key "&#"
            // with ("*scores", 2) leaves ("scores", 2) once IsArray("scores") is true.
            int keyLength = key.Length;
            if (args.Count != keyLength) throw new BasicException(BasicError.InvalidNumberOfArguments);
            for (int i = 0; i < keyLength; i++)
            {
                char k = key[i];
                ValueType t = args[i].Type;
                string a = args[i].String;
                bool isRef = false;
                if (k == '*' || k == '&')
                {
                    // A reference must be a String before its first character can be examined for
                    // the '*' marker.
                    if (t != ValueType.String) throw new BasicException(BasicError.TypeMismatch);
                    if (a[0] == '*')
                    {
                        // Writing the stripped name back into the list is how callers such as
                        // LBound read args[0].String as the plain variable name.
                        a = a.Substring(1);
                        args[i] = new Value(a);
                        isRef = true;
                    }
                }
                if (k == '*')
                {
                    // '*' requires the marker and a name that is not an array, while '&' requires
                    // the marker and an array name, so a scalar can never stand where an array is
                    // expected or the other way round.
                    if (!isRef) throw new BasicException(BasicError.MustPassRef);
                    if (basicInterpreter.IsArray(a)) throw new BasicException(BasicError.VariableIsArray);
                }
                else if (k == '&')
                {
                    if (!isRef) throw new BasicException(BasicError.MustPassRef);
                    if (!basicInterpreter.IsArray(a)) throw new BasicException(BasicError.VariableIsNotArray);
                }
                else {
                    if (isRef) throw new BasicException(BasicError.MustNotPassRef);
                }
                // These type tests are the same ones parseArguments applies to positions keyed '#'
                // or '$'.
                if (k == '#' && t != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                if (k == '$' && t != ValueType.String) throw new BasicException(BasicError.TypeMismatch);
            }
        }

        /// <summary>
        /// This routine parses the arguments against the type key.
        /// </summary>
        /// <param name="key">The expected argument types</param>
        /// <param name="args">The passed arguments</param>
        private void parseArgumentsFiber(string key, List<Value> args)
        {
            // '!' marks a fiber name. The argument must be a String; if it starts with '!', the
            // marker is stripped, args[i] is replaced with the bare name, and that name must be a
            // declared fiber. A String without the leading '!' passes unchanged and without the
            // fiber lookup. '#' and '$' behave as in parseArguments.
            int keyLength = key.Length;
            if (args.Count != keyLength) throw new BasicException(BasicError.InvalidNumberOfArguments);
            for (int i = 0; i < keyLength; i++)
            {
                char k = key[i];
                ValueType t = args[i].Type;
                if (k == '#' && t != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                if (k == '$' && t != ValueType.String) throw new BasicException(BasicError.TypeMismatch);
                if (k == '!')
                {
                    if (t != ValueType.String) throw new BasicException(BasicError.TypeMismatch);
                    string name = args[i].String;
                    if (name[0] == '!')
                    {
                        name = name.Substring(1);
                        args[i] = new Value(name);
                        // The lookup uses the stripped name, so "!worker" is checked as "worker"
                        // by IsFiber.
                        if (!basicInterpreter.IsFiber(name)) throw new BasicException(BasicError.UndeclaredFiber);
                    }
                }
            }
        }

        //--------------------------------------------------------------------
        // Only functions follow:

        // Error Handling:

        public Value ErrS(List<Value> args)
        {
            // The number is cast to the BasicError enum and passed with an empty second argument
            // to GetErrorText, so err$(err) returns the text for the current error code.
            parseArguments("#", args);
            return new Value(BasicInterpreter.GetErrorText((BasicError)args[0].Real, ""));
        }

        /// <summary>
        /// The byte cast drops any fraction, so 65.9 gives 65.
        /// </summary>
        public Value CByt(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((byte) args[0].Real);
        }

        /// <summary>
        /// Math.Round without a mode rounds halves to the even neighbour, so 2.5 gives 2, 3.5 gives
        /// 4 and -2.5 gives -2; the rounded value is then cast to int.
        /// </summary>
        public Value CInt(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((int)Math.Round(args[0].Real));
        }

        /// <summary>
        /// The long cast truncates toward zero, so -7.9 gives -7, unlike CInt, which rounds.
        /// </summary>
        public Value CLng(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((long) args[0].Real);
        }

        /// <summary>
        /// The float cast keeps only single precision, so what is passed on is the nearest float to
        /// the argument, not the argument itself.
        /// </summary>
        public Value CSng(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((float) args[0].Real);
        }

        /// <summary>
        /// Apart from the type check, the argument comes back unchanged.
        /// </summary>
        public Value CDbl(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(args[0].Real);
        }

        /// <summary>
        /// The parse uses NumberStyles.Float with a fixed en-US culture, so '.' is always the
        /// decimal point whatever the system locale. Surrounding whitespace, a leading sign and an
        /// exponent are allowed, but not thousands separators or trailing text: " -1.5e3 " gives
        /// -1500, while "1,234" and "12abc" fail.
        /// </summary>
        public Value Val(List<Value> args)
        {
            parseArguments("$", args);
            if (double.TryParse(args[0].String, System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("en-US"), out double value))
            {
                return new Value(value);
            }
            // Text that cannot be parsed yields 0 rather than an error.
            return Value.Zero;
        }

        /// <summary>
        /// In modern mode the result is plain double.ToString. Otherwise the number gets the
        /// classic layout, where non-negative numbers carry a leading space in the sign position
        /// and a zero before the decimal point is dropped.
        /// </summary>
        public Value StrS(List<Value> args)
        {
            parseArguments("#", args);
            double value = args[0].Real;
            string s = value.ToString();
            if (!basicInterpreter.ModernMode)
            {
                // With value >= 0, 3 becomes " 3" and 0.5 becomes " .5"; the leading "0" is
                // removed and the space takes its place.
                if (value >= 0)
                {
                    if (s.StartsWith("0."))
                    {
                        s = " " + s.Substring(1);
                    }
                    else
                    {
                        s = " " + s;                            
                    }
                }
                else
                {
                    // Negatives get no extra space, and only the "-0." form loses its zero, so
                    // -0.25 becomes "-.25" while -2 stays "-2".
                    if (s.StartsWith("-0."))
                    {
                        s = "-" + s.Substring(2);
                    }
                }
            }
            return new Value(s);
        }

        /// <summary>
        /// The argument is truncated to int. Convert.ToString in base 2 writes no leading zeros,
        /// and a negative number comes out as its 32-bit two's complement: 10 gives "1010", and -1
        /// gives thirty-two 1s.
        /// </summary>
        public Value BinS(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Convert.ToString((int) args[0].Real, 2));
        }

        /// <summary>
        /// Base-8 form of the truncated int: 8 gives "10", and -1 gives the two's-complement
        /// "37777777777".
        /// </summary>
        public Value OctS(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Convert.ToString((int) args[0].Real, 8));
        }

        /// <summary>
        /// Convert.ToString writes hex in lower case, so ToUpper is what makes 255 give "FF"; -1
        /// gives "FFFFFFFF".
        /// </summary>
        public Value HexS(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Convert.ToString((int) args[0].Real, 16).ToUpper());
        }

        /// <summary>
        /// The value is cast to uint and the bit index must lie in 0..31, the 32 bit positions a
        /// uint has. The result is Value.Zero or Value.One, not true or false.
        /// </summary>
        public Value BitGet(List<Value> args)
        {
            parseArguments("##", args);
            uint value = (uint) args[0].Real;
            int bitIndex = (int) args[1].Real;
            if (bitIndex < 0 || bitIndex > 31) throw new BasicException(BasicError.IllegalQuantity);
            bool bit = Util.BitGet(value, bitIndex);
            if (!bit) return Value.Zero;
            return Value.One;
        }

        /// <summary>
        /// The result goes back through a double so that any uint result, including those above
        /// int.MaxValue, keeps its full value.
        /// </summary>
        public Value BitSet(List<Value> args)
        {
            parseArguments("##", args);
            uint value = (uint) args[0].Real;
            int bitIndex = (int) args[1].Real;
            if (bitIndex < 0 || bitIndex > 31) throw new BasicException(BasicError.IllegalQuantity);
            uint newValue = Util.BitSet(value, bitIndex);
            return new Value((double) newValue);
        }

        /// <summary>
        /// Same checks and uint-to-double return path as BitSet, with the change done by
        /// Util.BitReset.
        /// </summary>
        public Value BitReset(List<Value> args)
        {
            parseArguments("##", args);
            uint value = (uint) args[0].Real;
            int bitIndex = (int) args[1].Real;
            if (bitIndex < 0 || bitIndex > 31) throw new BasicException(BasicError.IllegalQuantity);
            uint newValue = Util.BitReset(value, bitIndex);
            return new Value((double) newValue);
        }

        /// <summary>
        /// Same checks and uint-to-double return path as BitSet, with the change done by
        /// Util.BitToggle.
        /// </summary>
        public Value BitToggle(List<Value> args)
        {
            parseArguments("##", args);
            uint value = (uint) args[0].Real;
            int bitIndex = (int) args[1].Real;
            if (bitIndex < 0 || bitIndex > 31) throw new BasicException(BasicError.IllegalQuantity);
            uint newValue = Util.BitToggle(value, bitIndex);
            return new Value((double) newValue);
        }

        /// <summary>
        /// The third argument counts as true for any nonzero value, so bit.calc(v, 3, 5) behaves
        /// exactly like bit.calc(v, 3, 1).
        /// </summary>
        public Value BitCalc(List<Value> args)
        {
            parseArguments("###", args);
            uint value = (uint) args[0].Real;
            int bitIndex = (int) args[1].Real;
            bool bitValue = args[2].Real != 0;
            if (bitIndex < 0 || bitIndex > 31) throw new BasicException(BasicError.IllegalQuantity);
            uint newValue = Util.BitCalc(value, bitIndex, bitValue);
            return new Value((double) newValue);
        }

        /// <summary>
        /// The value is cast to ushort and masked to its low 8 bits, so 4660 (0x1234) gives 52
        /// (0x34).
        /// </summary>
        public Value LoByte(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((ushort) args[0].Real & 0xFF);
        }

        public Value HiByte(List<Value> args)
        {
            parseArguments("#", args);
            // The cast binds first, then the shift, then the mask, so only the 16 bits kept by the
            // ushort cast matter: 4660 (0x1234) gives 18 (0x12).
            return new Value((ushort) args[0].Real >> 8 & 0xFF);
        }

        /// <summary>
        /// The value is cast to uint and masked to its low 16 bits, so 305419896 (0x12345678) gives
        /// 22136 (0x5678).
        /// </summary>
        public Value LoWord(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((uint) args[0].Real & 0xFFFF);
        }

        public Value HiWord(List<Value> args)
        {
            parseArguments("#", args);
            // The cast binds first, then the shift, then the mask: 305419896 (0x12345678) gives
            // 4660 (0x1234).
            return new Value((uint) args[0].Real >> 16 & 0xFFFF);
        }

        public Value Abs(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Abs(args[0].Real));
        }

        /// <summary>
        /// Math.Atan returns radians in the range -π/2..π/2; deg converts the result to degrees.
        /// </summary>
        public Value Atn(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Atan(args[0].Real));
        }

        /// <summary>
        /// Math.Ceiling moves toward positive infinity, so -1.5 gives -1 and 1.2 gives 2.
        /// </summary>
        public Value Ceil(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Ceiling(args[0].Real));
        }

        /// <summary>
        /// The three arguments go to Util.Clamp in the order the script gives them, with no
        /// reordering here.
        /// </summary>
        public Value Clamp(List<Value> args)
        {
            parseArguments("###", args);
            return new Value(Util.Clamp(args[0].Real, args[1].Real, args[2].Real));
        }

        /// <summary>
        /// Math.Cos takes radians; rad converts degrees first.
        /// </summary>
        public Value Cos(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Cos(args[0].Real));
        }

        /// <summary>
        /// Multiplies by 180/π, so π gives 180 and π/2 gives 90.
        /// </summary>
        public Value Deg(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(args[0].Real * (180 / Math.PI));
        }

        public Value Exp(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Exp(args[0].Real));
        }

        /// <summary>
        /// Math.Floor moves toward negative infinity, so -1.5 gives -2, whereas Int gives -1 for
        /// the same input.
        /// </summary>
        public Value Floor(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Floor(args[0].Real));
        }

        /// <summary>
        /// The int cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public Value Int(List<Value> args)
        {
            parseArguments("#", args);
            return new Value((int) args[0].Real);
        }

        /// <summary>
        /// Blends a toward b by the weight t.
        /// </summary>
        public Value Lerp(List<Value> args)
        {
            parseArguments("###", args);
            double a = args[0].Real;
            double b = args[1].Real;
            double t = args[2].Real;
            // t goes through Util.Clamp with bounds 0 and 1 before the two weights are formed from
            // it.
            t = Util.Clamp(t, 0, 1);
            double u = 1 - t;
            // The result is b*t + a*(1-t), so t = 0 yields a and t = 1 yields b. With a = 10, b =
            // 20 and t = 0.25 it is 5 + 7.5 = 12.5.
            return new Value(b * t + a * u);
        }

        /// <summary>
        /// Math.Log is the natural logarithm: it gives -Infinity for 0 and NaN for negative input,
        /// with no check here.
        /// </summary>
        public Value Log(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Log(args[0].Real));
        }

        /// <summary>
        /// Takes any number of Real arguments from two upward, so it checks count and type itself
        /// instead of using a key string. The strict &lt; keeps the first of several equal
        /// minimums.
        /// </summary>
        public Value Min(List<Value> args)
        {
            // The number of arguments must be at aleast 2:
            if (args.Count < 2) throw new BasicException(BasicError.InvalidNumberOfArguments);
            // The first argument must be a number:
            if (args[0].Type != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
            // Set the minimum value to the first argument:
            double x = args[0].Real;
            // Loop through the rest of the arguments:
            for (int i = 1; i < args.Count; i++)
            {
                // Check if the argument is a number:
                if (args[i].Type != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                // Check if the argument is less than the current minimum:
                if (args[i].Real < x)
                {
                    // Set the minimum value to the argument:
                    x = args[i].Real;
                }
            }
            // Return the minimum value:
            return new Value(x);
        }

        /// <summary>
        /// Mirrors Min with a strict &gt;, keeping the first of several equal maximums.
        /// </summary>
        public Value Max(List<Value> args)
        {
            // The number of arguments must be at aleast 2:
            if (args.Count < 2) throw new BasicException(BasicError.InvalidNumberOfArguments);
            // The first argument must be a number:
            if (args[0].Type != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
            // Set the maximum value to the first argument:
            double x = args[0].Real;
            // Loop through the rest of the arguments:
            for (int i = 1; i < args.Count; i++)
            {
                // Check if the argument is a number:
                if (args[i].Type != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                // Check if the argument is greater than the current maximum:
                if (args[i].Real > x)
                {
                    // Set the maximum value to the argument:
                    x = args[i].Real;
                }
            }
            // Return the maximum value:
            return new Value(x);
        }

        /// <summary>
        /// Euclidean length of the vector (x, y), so (3, 4) gives 5.
        /// </summary>
        public Value Norm(List<Value> args)
        {
            parseArguments("##", args);
            double x = args[0].Real;
            double y = args[1].Real;
            return new Value(Math.Sqrt(x * x + y * y));
        }

        /// <summary>
        /// Multiplies by π/180, so 180 gives π; it is the inverse of Deg.
        /// </summary>
        public Value Rad(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(args[0].Real * (Math.PI / 180));
        }

        /// <summary>
        /// Both bounds are truncated to int and must be in order. 'to' itself can be
        /// returned.
        /// </summary>
        public Value Range(List<Value> args)
        {
            // Both bounds are truncated by int casts, so range(1.9, 6.2) uses 1 and 6. Random.Next
            // treats its upper bound as exclusive, which is why to + 1 is passed; the result then
            // lies in 1..6. The draw comes from Program.Random, not the interpreter RNG that Rnd
            // uses.
            parseArguments("##", args);
            int from = (int) args[0].Real;
            int to = (int) args[1].Real;
            if (from > to) throw new BasicException(BasicError.IllegalQuantity);
            return new Value(Program.Random.Next(from, to + 1));
        }

        /// <summary>
        /// Every form returns the value held in randomNumber, and each form except rnd(0)
        /// overwrites it first, so rnd(0) repeats the last result.
        /// </summary>
        public Value Rnd(List<Value> args)
        {
            // No argument version:
            if (args.Count == 0)
            {
                randomNumber = basicInterpreter.RNG.NextDouble(); // Return a random number between 0 and 1.
            }
            // One argument version:
            else if (args.Count == 1)
            {
                parseArguments("#", args);
                double seed = args[0].Real;
                // A positive argument scales a fresh draw, so rnd(10) lies in [0, 10).
                if (seed > 0)
                {
                    // If the argument is a positive number, generate a random number between 0 and the argument.
                    randomNumber = basicInterpreter.RNG.NextDouble() * seed;
                }
                else if (seed < 0)
                {
                    // If the argument is a negative number, generate a random number between 0 and 1.
                    System.Random rnd = new System.Random((int) seed);
                    // A new System.Random is seeded from the truncated argument on every call, so
                    // the same negative argument always returns the same number, and -3.7 seeds
                    // with -3. The interpreter's RNG is not advanced.
                    randomNumber = rnd.NextDouble();
                }
                else
                {
                    // If the argument is 0, return the same random number as the last call to RND.
                }
            }
            else
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            // The single return shared by all paths is what lets the zero case hand back the
            // stored value.
            return new Value(randomNumber);
        }

        /// <summary>
        /// Math.Round without a mode rounds halves to even, so round(2.5) gives 2 and round(3.5)
        /// gives 4. The two-argument form rounds to the given number of decimal places.
        /// </summary>
        public Value Round(List<Value> args)
        {
            switch (args.Count)
            {
                // No decimal places version:
                case 1:
                    parseArguments("#", args);
                    return new Value(Math.Round(args[0].Real));
                // With decimal places version:
                case 2:
                    parseArguments("##", args);
                    int decimals = (int) args[1].Real;
                    // Math.Round(double, int) accepts only 0..15 digits and throws
                    // ArgumentOutOfRangeException outside that range, so the check comes first and
                    // reports IllegalQuantity.
                    if (decimals < 0 || decimals > 15) throw new BasicException(BasicError.IllegalQuantity);
                    return new Value(Math.Round(args[0].Real, decimals));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Math.Sign gives -1, 0 or 1.
        /// </summary>
        public Value Sgn(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Sign(args[0].Real));
        }

        public Value Sin(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Sin(args[0].Real));
        }

        /// <summary>
        /// A negative argument is rejected with IllegalQuantity instead of letting Math.Sqrt return
        /// NaN.
        /// </summary>
        public Value Sqr(List<Value> args)
        {
            parseArguments("#", args);
            double x = args[0].Real;
            if (x < 0) throw new BasicException(BasicError.IllegalQuantity);
            return new Value(Math.Sqrt(args[0].Real));
        }

        public Value Tan(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Tan(args[0].Real));
        }

        /// <summary>
        /// The one-argument form returns the code of the first character and 0 for an empty string.
        /// The two-argument form takes a 1-based index, so asc("ABC", 2) gives 66.
        /// </summary>
        public Value Asc(List<Value> args)
        {
            switch (args.Count)
            {
                // No index version:
                case 1:
                    parseArguments("$", args);
                    string s1 = args[0].String;
                    if (s1.Length == 0) return Value.Zero;
                    return new Value(s1[0]);
                // With index version:
                case 2:
                    parseArguments("$#", args);
                    string s2 = args[0].String;
                    int index = (int) args[1].Real;
                    // The bounds keep index-1 inside the string; an index of 0 or past the end is
                    // reported as IllegalQuantity.
                    if (index < 1 || index > s2.Length) throw new BasicException(BasicError.IllegalQuantity);
                    return new Value(s2[index-1]);
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Accepts one or more Reals, each becoming one character in the range 0..255, so chr$(72,
        /// 105) gives "Hi". The ushort cast drops fractions, so 65.9 gives "A".
        /// </summary>
        public Value ChrS(List<Value> args)
        {
            if (args.Count == 0) throw new BasicException(BasicError.InvalidNumberOfArguments);
            string s = "";
            for (int i = 0; i < args.Count; i++)
            {
                if (args[i].Type != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                double d = args[i].Real;
                if (d < 0 || d > 255) throw new BasicException(BasicError.IllegalQuantity);
                char c = (char)(ushort)d;
                s += c;
            }
            return new Value(s);
        }

        /// <summary>
        /// string.Concat over the list calls each Value's ToString, so numbers and strings mix
        /// freely. There is no count or type check, and an empty list gives "".
        /// </summary>
        public Value ConcatS(List<Value> args) => new Value(string.Concat(args));

        /// <summary>
        /// Centers s in a field x characters wide, padding with spaces or cutting from both sides;
        /// a width of 0 gives "" and a negative width is rejected.
        /// </summary>
        public Value CSetS(List<Value> args)
        {
            parseArguments("$#", args);
            string s = args[0].String;
            int x = (int) args[1].Real;
            if (x < 0) throw new BasicException(BasicError.IllegalQuantity);
            int n = s.Length;
            if (n < x)
            {
                int z = x - n;
                // The left pad is half the gap rounded down and the right pad takes the rest, so
                // "ab" in width 5 gives z = 3, a = 1, b = 2 and the result " ab  ".
                int a = z / 2;
                int b = z - a;
                s = new string(' ', a) + s + new string(' ', b);
            }
            else if (n > x)
            {
                // Cutting starts (n-x)/2 characters in, so "abcdef" in width 3 starts at 1 and
                // gives "bcd".
                int a = (n - x) / 2;
                s = s.Substring(a, x);
            }
            return new Value(s);
        }

        /// <summary>
        /// Builds one comma-separated line: Reals are written via Value.ToString without quotes,
        /// and everything else is quoted. Arguments 1 and a"b give 1,"a""b", and no arguments give
        /// "".
        /// </summary>
        public Value ExportS(List<Value> args)
        {
            string str = "";
            for (int i = 0; i < args.Count; i++)
            {
                string s = args[i].ToString();
                if (args[i].Type == ValueType.Real)
                {
                    str += s + ",";
                }
                else
                {
                    // Doubling embedded quotes is the escape that ParseS undoes when it reads the
                    // field back.
                    s = s.Replace("\"", "\"\"");
                    str += "\"" + s + "\",";
                }
            }
            // Removes the separator appended after the last item.
            str = str.TrimEnd(',');
            return new Value(str);
        }

        public Value Hash(List<Value> args)
        {
            parseArguments("$", args);
            return new Value(Util.Hash(args[0].String));
        }

        /// <summary>
        /// Results are 1-based positions, with 0 meaning not found. The three-argument form puts
        /// the start position first, as in instr(start, text, find).
        /// </summary>
        public Value Instr(List<Value> args)
        {
            switch (args.Count)
            {
                // No position version:
                case 2:
                    parseArguments("$$", args);
                    string s1 = args[0].String;
                    string t1 = args[1].String;
                    // IndexOf returns -1 for no match, which becomes 0; instr("hello", "l") gives
                    // 3.
                    return new Value(s1.IndexOf(t1) + 1);
                // With position version:
                case 3:
                    parseArguments("#$$", args);
                    int position = (int) args[0].Real;
                    string s2 = args[1].String;
                    string t2 = args[2].String;
                    // An empty source skips the range check, and Math.Max keeps the start index at
                    // 0 or above. With a source, instr(3, "abcabc", "a") searches from index 2 and
                    // gives 4.
                    if (s2 != "") { // Empty exception
                        if (position < 1 || position > s2.Length) throw new BasicException(BasicError.IllegalQuantity);
                    }
                    return new Value(s2.IndexOf(t2, Math.Max(position - 1, 0)) + 1);
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// ToLower uses the current culture's casing rules.
        /// </summary>
        public Value LCaseS(List<Value> args)
        {
            parseArguments("$", args);
            return new Value(args[0].String.ToLower());
        }

        /// <summary>
        /// left$("hello", 2) gives "he"; a length at or beyond the string's length returns the
        /// whole string instead of throwing.
        /// </summary>
        public Value LeftS(List<Value> args)
        {
            parseArguments("$#", args);
            string s = args[0].String;
            int length = (int) args[1].Real;
            if (length < 0) throw new BasicException(BasicError.IllegalQuantity);
            if (length >= s.Length) return new Value(s);
            return new Value(s.Substring(0, length));
        }

        /// <summary>
        /// Counts UTF-16 code units, the same units the other string functions index by.
        /// </summary>
        public Value Len(List<Value> args)
        {
            parseArguments("$", args);
            return new Value(args[0].String.Length);
        }

        /// <summary>
        /// Left-aligns s in a field of exactly length characters: "abc" with 5 gives "abc  ", and
        /// "abcdef" with 3 is cut to "abc".
        /// </summary>
        public Value LSetS(List<Value> args)
        {
            parseArguments("$#", args);
            string s = args[0].String;
            int length = (int) args[1].Real;
            if (length < 0) throw new BasicException(BasicError.IllegalQuantity);
            s = s.PadRight(length);
            if (s.Length > length) s = s.Substring(0, length);
            return new Value(s);
        }

        /// <summary>
        /// The second argument is a set of characters, not a substring, so ltrim$("xxyab", "xy")
        /// gives "ab". The one-argument form strips whitespace.
        /// </summary>
        public Value LTrimS(List<Value> args)
        {
            switch (args.Count)
            {
                // No character version:
                case 1:
                    parseArguments("$", args);
                    return new Value(args[0].String.TrimStart());
                // With character version:
                case 2:
                    parseArguments("$$", args);
                    string s = args[0].String;
                    char[] trimChars = args[1].String.ToCharArray();
                    return new Value(s.TrimStart(trimChars));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Positions are 1-based. The two-argument form returns everything from start; the
        /// three-argument form returns up to length characters from start.
        /// </summary>
        public Value MidS(List<Value> args)
        {
            switch (args.Count)
            {
                // No length version:
                case 2: 
                    parseArguments("$#", args);
                    string s1 = args[0].String;
                    int start1 = (int) args[1].Real;
                    if (start1 < 1) throw new BasicException(BasicError.IllegalQuantity);
                    // A start past the end returns the empty string rather than an error, so
                    // mid$("abc", 5) gives "".
                    if (start1 > s1.Length) return Value.Empty;
                    return new Value(s1.Substring(start1 - 1));
                // With length version:
                case 3:
                    parseArguments("$##", args);
                    string s2 = args[0].String;
                    int start2 = (int) args[1].Real;
                    int length = (int) args[2].Real;
                    if (start2 < 1) throw new BasicException(BasicError.IllegalQuantity);
                    if (start2 > s2.Length) return Value.Empty;
                    if (length < 0) throw new BasicException(BasicError.IllegalQuantity);
                    // If the requested span would pass the end, the rest of the string is
                    // returned: mid$("hello", 4, 5) gives "lo", while mid$("hello", 2, 3) has 2 +
                    // 3 = 5, not more than 5, and gives "ell".
                    if (start2 + length > s2.Length)
                    {
                        return new Value(s2.Substring(start2 - 1));
                    }
                    else
                    {
                        return new Value(s2.Substring(start2 - 1, length));
                    }
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Splits the text with Util.SplitText using ',', '\n' and '"', then returns the 1-based
        /// field after undoing the quoting that ExportS adds.
        /// </summary>
        public Value ParseS(List<Value> args)
        {
            parseArguments("$#", args);
            string source = args[0].String;
            int index = (int) args[1].Real;
            string[] components = Util.SplitText(source, ',', '\n', '"').ToArray();
            // The index is checked against the number of fields produced by the split, not against
            // the raw text.
            if (index < 1 || index > components.Length) throw new BasicException(BasicError.IllegalQuantity);
            // Remove quoted marks if needed:
            for (int i = 0; i < components.Length; i++)
            {
                string dest = components[i];
                // Only a field at least two characters long and wrapped in quotes loses them, so
                // "a""b" in quotes becomes a""b.
                if (dest.Length >= 2 && dest[0] == '"' && dest[dest.Length - 1] == '"') {
                    dest = dest.Substring(1, dest.Length - 2);
                }
                // Collapsing doubled quotes runs on every field, quoted or not, turning a""b into
                // a"b.
                dest = dest.Replace("\"\"", "\"");
                components[i] = dest;
            }
            return new Value(components[index - 1]);
        }

        /// <summary>
        /// An empty string counts as zero fields without calling the splitter.
        /// </summary>
        public Value ParseCount(List<Value> args)
        {
            parseArguments("$", args);
            string s = args[0].String;
            int count = 0;
            if (s != "") { // Empty exception.
                count = Util.SplitText(s, ',', '\n', '"').ToArray().Length;
            }
            return new Value(count);
        }

        /// <summary>
        /// Returns the 1-based index of the first regex match, or 0 if there is none; the
        /// three-argument form puts the start position first.
        /// </summary>
        public Value RegExpr(List<Value> args)
        {
            switch (args.Count)
            {
                // No position version:
                case 2:
                    parseArguments("$$", args);
                    string str1 = args[0].String;
                    string expr1 = args[1].String;
                    // The pattern is compiled with a one-second match timeout.
                    // RegexMatchTimeoutException and the ArgumentException raised for a malformed
                    // pattern are not caught here, so they do not become BasicError codes.
                    var regex1 = new System.Text.RegularExpressions.Regex(expr1, System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));
                    var match1 = regex1.Match(str1, 0);
                    // Match.Index is 0-based, hence the + 1.
                    return new Value(match1.Success ? match1.Index + 1 : 0);
                // With position version:
                case 3:
                    parseArguments("#$$", args);
                    // The 1-based start position from the script becomes a 0-based index for
                    // Regex.Match.
                    int index = (int) args[0].Real - 1;
                    string str2 = args[1].String;
                    string expr2 = args[2].String;
                    // For an empty string the range check is skipped.
                    if (str2 != "") { // Exception for empty strings.
                        if (index < 0 || index >= str2.Length) throw new BasicException(BasicError.IllegalQuantity);
                    }
                    var regex2 = new System.Text.RegularExpressions.Regex(expr2, System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));
                    var match2 = regex2.Match(str2, index);
                    return new Value(match2.Success ? match2.Index + 1 : 0);
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Replaces every match, and the replacement text may use Regex substitutions such as $1.
        /// It uses the same one-second timeout as RegExpr.
        /// </summary>
        public Value RegReplS(List<Value> args)
        {
            parseArguments("$$$", args);
            string str = args[0].String;
            string expr = args[1].String;
            string repl = args[2].String;
            return new Value(System.Text.RegularExpressions.Regex.Replace(str, expr, repl, 
                    System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1)));
        }

        /// <summary>
        /// right$("hello", 3) gives "llo"; a length at or beyond the string's length returns the
        /// whole string.
        /// </summary>
        public Value RightS(List<Value> args)
        {
            parseArguments("$#", args);
            string s = args[0].String;
            int length = (int) args[1].Real;
            if (length < 0) throw new BasicException(BasicError.IllegalQuantity);
            if (length >= s.Length) return new Value(s);
            return new Value(s.Substring(s.Length - length, length));
        }

        /// <summary>
        /// Right-aligns s in a field of exactly length characters: "abc" with 5 gives "  abc", and
        /// "abcdef" with 3 keeps the rightmost characters, "def".
        /// </summary>
        public Value RSetS(List<Value> args)
        {
            parseArguments("$#", args);
            string s = args[0].String;
            int length = (int) args[1].Real;
            if (length < 0) throw new BasicException(BasicError.IllegalQuantity);
            s = s.PadLeft(length);
            if (s.Length > length) s = s.Substring(s.Length - length);
            return new Value(s);
        }

        /// <summary>
        /// As with LTrimS, the second argument is a set of characters removed from the end, not a
        /// suffix string.
        /// </summary>
        public Value RTrimS(List<Value> args)
        {
            switch (args.Count)
            {
                // No trim character version:
                case 1:
                    parseArguments("$", args);
                    return new Value(args[0].String.TrimEnd());
                // With trim character version:
                case 2:
                    parseArguments("$$", args);
                    string s = args[0].String;
                    char[] trimChars = args[1].String.ToCharArray();
                    return new Value(s.TrimEnd(trimChars));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// The int cast truncates, so space$(3.9) gives three spaces.
        /// </summary>
        public Value SpaceS(List<Value> args)
        {
            parseArguments("#", args);
            int length = (int) args[0].Real;
            return new Value(new string(' ', length));
        }

        /// <summary>
        /// Removes count characters starting at a 1-based index: strdelete$("abcdef", 2, 3) has 2 +
        /// 3 - 1 = 4 &lt; 6 and gives "a" + "ef" = "aef".
        /// </summary>
        public Value StrDeleteS(List<Value> args)
        {
            parseArguments("$##", args);
            string str = args[0].String;
            int index = (int) args[1].Real;
            int count = (int) args[2].Real;
            if (index < 1) throw new BasicException(BasicError.IllegalQuantity);
            if (index + count - 1 < str.Length)
            {
                str = str.Substring(0, index - 1) + str.Substring(index + count - 1);
            }
            else
            {
                // When the span reaches or passes the end, only the first index-1 characters are
                // kept, so strdelete$("abcdef", 5, 10) gives "abcd".
                str = str.Substring(0, index - 1);
            }
            return new Value(str);
        }

        /// <summary>
        /// Inserts str2 before the 1-based index: strinsert$("abc", 2, "X") gives "aXbc", and any
        /// index past the end appends, so index 10 gives "abcX".
        /// </summary>
        public Value StrInsertS(List<Value> args)
        {
            parseArguments("$#$", args);
            string str1 = args[0].String;
            int index = (int) args[1].Real;
            string str2 = args[2].String;
            if (index < 1) throw new BasicException(BasicError.IllegalQuantity);
            if (index - 1 < str1.Length)
            {
                str1 = str1.Substring(0, index - 1) + str2 + str1.Substring(index - 1);
            }
            else
            {
                str1 += str2;
            }
            return new Value(str1);
        }

        /// <summary>
        /// Overwrites one character at a 1-based index, so strsub$("cat", 1, "b") gives "bat".
        /// </summary>
        public Value StrSubS(List<Value> args)
        {
            parseArguments("$#$", args);
            string str = args[0].String;
            int index = (int) args[1].Real;
            string chr = args[2].String;
            if (index < 1 || index > str.Length) throw new BasicException(BasicError.IllegalQuantity);
            // The replacement must be exactly one character; an empty string is also reported as
            // StringTooLong.
            if (chr.Length != 1) throw new BasicException(BasicError.StringTooLong);
            str = str.Substring(0, index - 1) + chr + str.Substring(index);
            return new Value(str);
        }

        /// <summary>
        /// The count is truncated and must not be negative; strrepeat$("ab", 3) gives "ababab", and
        /// 0 gives "".
        /// </summary>
        public Value StrRepeatS(List<Value> args)
        {
            parseArguments("$#", args);
            string s = args[0].String;
            int x = (int) args[1].Real;
            if (x < 0) throw new BasicException(BasicError.IllegalQuantity);
            string t = "";
            for (; x > 0; x--)
            {
                t += s;
            }
            return new Value(t);
        }

        /// <summary>
        /// string.Replace is case-sensitive and replaces every occurrence.
        /// </summary>
        public Value StrReplaceS(List<Value> args)
        {
            parseArguments("$$$", args);
            string str = args[0].String;
            string findStr = args[1].String;
            string replaceStr = args[2].String;
            return new Value(str.Replace(findStr, replaceStr));
        }

        /// <summary>
        /// Reverses the UTF-16 code units in order.
        /// </summary>
        public Value StrReverseS(List<Value> args)
        {
            parseArguments("$", args);
            char[] chars = args[0].String.ToCharArray();
            System.Array.Reverse(chars);
            return new Value(new String(chars));
        }

        /// <summary>
        /// Counts non-overlapping occurrences by removing them and dividing the length lost by the
        /// length of the pattern. "banana" with "an" becomes "ba", so (6 - 2) / 2 = 2.
        /// </summary>
        public Value Tally(List<Value> args)
        {
            parseArguments("$$", args);
            string s = args[0].String;
            string x = args[1].String;
            return new Value((s.Length - s.Replace(x, "").Length) / x.Length);
        }

        /// <summary>
        /// With one argument it strips whitespace; with two, the second string is the set of
        /// characters stripped from both ends.
        /// </summary>
        public Value TrimS(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArguments("$", args);
                    return new Value(args[0].String.Trim());
                case 2:
                    parseArguments("$$", args);
                    string s = args[0].String;
                    char[] trimChars = args[1].String.ToCharArray();
                    return new Value(s.Trim(trimChars));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// ToUpper uses the current culture's casing rules.
        /// </summary>
        public Value UCaseS(List<Value> args)
        {
            parseArguments("$", args);
            return new Value(args[0].String.ToUpper());
        }

        /// <summary>
        /// The format must be a String, but the value may be either type; Util.PrintUsing has an
        /// overload for each, chosen by the value's runtime type.
        /// </summary>
        public Value UsingS(List<Value> args)
        {
            // Check number of arguments:
            if (args.Count != 2) throw new BasicException(BasicError.InvalidNumberOfArguments);
            // Check first argument type:
            if (args[0].Type != ValueType.String) throw new BasicException(BasicError.TypeMismatch);
            // Process the format string:
            string format = args[0].String;
            Value value = args[1];
            string s = "";
            bool errorChar = false;
            if (value.Type == ValueType.Real) {
                s = Util.PrintUsing(format, value.Real, out errorChar);
            }
            else {
                s = Util.PrintUsing(format, value.String, out errorChar);
            }
            // A format character that PrintUsing flags as invalid is reported as a SyntaxError.
            if (errorChar) throw new BasicException(BasicError.SyntaxError);
            return new Value(s);
        }

        /// <summary>
        /// The one-argument form wraps at the current Textmap column count, so the default width
        /// follows the text screen; an explicit width must be at least 1.
        /// </summary>
        public Value WordWrapS(List<Value> args)
        {
            switch (args.Count)
            {
                // No width version:
                case 1:
                    parseArguments("$", args);
                    return new Value(Util.WordWrap(args[0].String, basicInterpreter.BasicView.Textmap.Columns));
                // With width version:
                case 2:
                    parseArguments("$#", args);
                    string str = args[0].String;
                    int width = (int) args[1].Real;
                    if (width < 1) throw new BasicException(BasicError.IllegalQuantity);
                    return new Value(Util.WordWrap(str, width));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// The long cast truncates any fraction before formatting.
        /// </summary>
        public Value FormatMemoryS(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Util.FormatMemory((long) args[0].Real));
        }

        /// <summary>
        /// Each character is cast to byte, keeping only its low 8 bits, so the input is treated as
        /// one byte per character. The compressed bytes come back as one character each (0..255),
        /// which is the form DecompressS expects. Any exception becomes UnableToComplete.
        /// </summary>
        public Value CompressS(List<Value> args)
        {
            parseArguments("$", args);
            string value = args[0].String;
            string result = "";
            try {
                byte[] source = new byte[value.Length];
                for (int i = 0; i < source.Length; i++) source[i] = (byte)value[i];
                // Every byte becomes exactly one char so that the string round-trips through
                // DecompressS without change.
                foreach (byte b in Compression.Compress(source)) result += (char)b;
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            return new Value(result);
        }

        /// <summary>
        /// The reverse of CompressS: one byte per character in, one character per byte out. Any
        /// exception, for example from input that does not decompress, becomes UnableToComplete.
        /// </summary>
        public Value DecompressS(List<Value> args)
        {
            parseArguments("$", args);
            string value = args[0].String;
            string result = "";
            try {
                byte[] source = new byte[value.Length];
                for (int i = 0; i < source.Length; i++) source[i] = (byte)value[i];
                foreach (byte b in Compression.Decompress(source)) result += (char)b;
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            return new Value(result);
        }

        /// <summary>
        /// Textmap.CursorX is 0-based, so + 1 gives the 1-based column.
        /// </summary>
        public Value XPos(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(basicInterpreter.BasicView.Textmap.CursorX + 1);
        }

        /// <summary>
        /// Textmap.CursorY is 0-based, so + 1 gives the 1-based row.
        /// </summary>
        public Value YPos(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(basicInterpreter.BasicView.Textmap.CursorY + 1);
        }

        /// <summary>
        /// Both coordinates are truncated and passed straight to TextGetChar, with no range check
        /// here.
        /// </summary>
        public Value TextCell(List<Value> args)
        {
            parseArguments("##", args);
            int i = (int) args[0].Real;
            int j = (int) args[1].Real;
            return new Value(basicInterpreter.BasicView.TextGetChar(i, j));
        }

        /// <summary>
        /// Key codes are limited to 0..255 before Input.KeyState is indexed, so an out-of-range
        /// code is reported as IllegalQuantity.
        /// </summary>
        public Value KeyDown(List<Value> args)
        {
            parseArguments("#", args);
            int k = (int) args[0].Real;
            if (k < 0 || k > 255) throw new BasicException(BasicError.IllegalQuantity);
            return Input.KeyState[k] ? Value.True : Value.False;
        }

        public Value KeyUp(List<Value> args)
        {
            parseArguments("#", args);
            int k = (int) args[0].Real;
            if (k < 0 || k > 255) throw new BasicException(BasicError.IllegalQuantity);
            // Same range check as KeyDown, returning the negation of the same KeyState entry.
            return !Input.KeyState[k] ? Value.True : Value.False;
        }

        /// <summary>
        /// Asks Input.WasKeyPressed rather than the held state, so it can differ from KeyDown for
        /// the same key.
        /// </summary>
        public Value KeyPressed(List<Value> args)
        {
            parseArguments("#", args);
            int k = (int) args[0].Real;
            if (k < 0 || k > 255) throw new BasicException(BasicError.IllegalQuantity);
            return Input.WasKeyPressed(k) ? Value.True : Value.False;
        }

        /// <summary>
        /// Players 0..3 map to the OpenTK GamePad index passed to GetState.
        /// </summary>
        public Value GamePadIsConnected(List<Value> args)
        {
            parseArguments("#", args);
            int player = (int) args[0].Real;
            if (player < 0 || player > 3) throw new BasicException(BasicError.IllegalQuantity);
            var gp = OpenTK.Input.GamePad.GetState(player);
            return gp.IsConnected ? Value.True : Value.False;
        }

        /// <summary>
        /// Packs the D-pad into bits: up 1, down 2, left 4, right 8.
        /// </summary>
        public Value GamePadDPad(List<Value> args)
        {
            parseArguments("#", args);
            int player = (int) args[0].Real;
            if (player < 0 || player > 3) throw new BasicException(BasicError.IllegalQuantity);
            var gp = OpenTK.Input.GamePad.GetState(player);
            var dpad = gp.DPad;
            int b = 0;
            if (dpad.IsUp) b |= 1;
            if (dpad.IsDown) b |= 2;
            if (dpad.IsLeft) b |= 4;
            if (dpad.IsRight) b |= 8;
            // Up and right held together give 1 | 8 = 9.
            return new Value(b);
        }

        /// <summary>
        /// Packs the face buttons into bits: Y 1, A 2, X 4, B 8, so A and B together give 10.
        /// </summary>
        public Value GamePadButtons(List<Value> args)
        {
            parseArguments("#", args);
            int player = (int) args[0].Real;
            if (player < 0 || player > 3) throw new BasicException(BasicError.IllegalQuantity);
            var gp = OpenTK.Input.GamePad.GetState(player);
            var btn = gp.Buttons;
            int b = 0;
            if (btn.Y == OpenTK.Input.ButtonState.Pressed) b |= 1;
            if (btn.A == OpenTK.Input.ButtonState.Pressed) b |= 2;
            if (btn.X == OpenTK.Input.ButtonState.Pressed) b |= 4;
            if (btn.B == OpenTK.Input.ButtonState.Pressed) b |= 8;
            return new Value(b);
        }

        /// <summary>
        /// The stick selector is 1 for left X, 2 for left Y, 3 for right X and 4 for right Y; any
        /// other value is IllegalQuantity.
        /// </summary>
        public Value GamePadThumbstick(List<Value> args)
        {
            parseArguments("##", args);
            int player = (int) args[0].Real;
            int stick = (int) args[1].Real;
            // The player range is checked here, while the stick number is checked by the switch's
            // default case.
            if (player < 0 || player > 3) throw new BasicException(BasicError.IllegalQuantity);
            var gp = OpenTK.Input.GamePad.GetState(player);
            var ts = gp.ThumbSticks;
            double x = 0;
            switch (stick) {
                case 1: x = ts.Left.X; break;
                case 2: x = ts.Left.Y; break;
                case 3: x = ts.Right.X; break;
                case 4: x = ts.Right.Y; break;
                default: throw new BasicException(BasicError.IllegalQuantity);
            }
            // The axis is rounded to five decimals and passed through Util.Clamp with bounds -1
            // and 1.
            x = Util.Clamp(Math.Round(x, 5), -1, 1);
            return new Value(x);
        }

        /// <summary>
        /// Trigger 1 is left and 2 is right; the reading is rounded to five decimals and passed
        /// through Util.Clamp with bounds 0 and 1.
        /// </summary>
        public Value GamePadTrigger(List<Value> args)
        {
            parseArguments("##", args);
            int player = (int) args[0].Real;
            int trigger = (int) args[1].Real;
            if (player < 0 || player > 3) throw new BasicException(BasicError.IllegalQuantity);
            var gp = OpenTK.Input.GamePad.GetState(player);
            var tr = gp.Triggers;
            double x = 0;
            switch (trigger) {
                case 1: x = tr.Left; break;
                case 2: x = tr.Right; break;
                default: throw new BasicException(BasicError.IllegalQuantity);
            }
            x = Util.Clamp(Math.Round(x, 5), 0, 1);
            return new Value(x);
        }

        /// <summary>
        /// Color.HSV2RGB produces float channels, and each goes through Util.Clamp with bounds 0
        /// and 255 before its byte cast; the three-argument form uses alpha 255. The expected
        /// ranges of h, s and v are set by HSV2RGB.
        /// </summary>
        public Value HSV(List<Value> args)
        {
            switch (args.Count)
            {
                // No alpha version:
                case 3:
                    parseArguments("###", args);
                    float h1 = (float)args[0].Real;
                    float s1 = (float)args[1].Real;
                    float v1 = (float)args[2].Real;
                    Color.HSV2RGB(h1, s1, v1, out float r1, out float g1, out float b1);
                    byte rr = (byte)Util.Clamp(r1, 0, 255);
                    byte gg = (byte)Util.Clamp(g1, 0, 255);
                    byte bb = (byte)Util.Clamp(b1, 0, 255);
                    uint co1 = Color.Cast(rr, gg, bb, 255);
                    return new Value(co1);
                // With alpha version:
                case 4:
                    parseArguments("####", args);
                    float h2 = (float)args[0].Real;
                    float s2 = (float)args[1].Real;
                    float v2 = (float)args[2].Real;
                    // Alpha goes straight through a byte cast rather than through Util.Clamp like
                    // the color channels.
                    byte a = (byte)args[3].Real;
                    Color.HSV2RGB(h2, s2, v2, out float r2, out float g2, out float b2);
                    byte rr2 = (byte)Util.Clamp(r2, 0, 255);
                    byte gg2 = (byte)Util.Clamp(g2, 0, 255);
                    byte bb2 = (byte)Util.Clamp(b2, 0, 255);
                    uint co2 = Color.Cast(rr2, gg2, bb2, a);
                    return new Value(co2);
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Every channel, alpha included in the four-argument form, goes through Util.Clamp with
        /// bounds 0 and 255 before its byte cast, and Color.Cast packs them into one uint; the
        /// three-argument form uses alpha 255.
        /// </summary>
        public Value RGB(List<Value> args)
        {
            switch (args.Count)
            {
                // No alpha version:
                case 3:
                    parseArguments("###", args);
                    byte r = (byte)Util.Clamp(args[0].Real, 0d, 255d);
                    byte g = (byte)Util.Clamp(args[1].Real, 0d, 255d);
                    byte b = (byte)Util.Clamp(args[2].Real, 0d, 255d);
                    uint co1 = Color.Cast(r, g, b, 255);
                    return new Value(co1);
                // With alpha version:
                case 4:
                    parseArguments("####", args);
                    byte r2 = (byte)Util.Clamp(args[0].Real, 0d, 255d);
                    byte g2 = (byte)Util.Clamp(args[1].Real, 0d, 255d);
                    byte b2 = (byte)Util.Clamp(args[2].Real, 0d, 255d);
                    byte a2 = (byte)Util.Clamp(args[3].Real, 0d, 255d);
                    uint co2 = Color.Cast(r2, g2, b2, a2);
                    return new Value(co2);
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// The color is cast to uint before Color.GetRed extracts the channel; the green, blue and
        /// alpha functions below work the same way.
        /// </summary>
        public Value GetRed(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Color.GetRed((uint) args[0].Real));
        }

        public Value GetGreen(List<Value> args) 
        {
            parseArguments("#", args);
            return new Value(Color.GetGreen((uint) args[0].Real));
        }

        public Value GetBlue(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Color.GetBlue((uint) args[0].Real));
        }

        public Value GetAlpha(List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Color.GetAlpha((uint) args[0].Real));
        }

        /// <summary>
        /// Names are trimmed and lowercased before the lookup, so " Red " and "red" match the same
        /// entry. A missing key raises KeyNotFound carrying the key that was tried.
        /// </summary>
        public Value Clut(List<Value> args)
        {
            switch (args.Count)
            {
                // No argument version:
                case 1:
                    parseArguments("$", args);
                    string s1 = args[0].String.Trim().ToLower();
                    if (!Color.CLUT.ContainsKey(s1))
                    {
                        throw new BasicException(BasicError.KeyNotFound, s1);
                    }
                    return new Value(Color.CLUT[s1]);
                // With argument version:
                case 2:
                    parseArguments("$#", args);
                    string s2 = args[0].String.Trim().ToLower();
                    int i = (int) args[1].Real;
                    // The two-argument form looks up name.index, so clut("Red", 2) looks up
                    // "red.2".
                    string key = $"{s2}.{i}";
                    if (!Color.CLUT.ContainsKey(key))
                    {
                        throw new BasicException(BasicError.KeyNotFound, key);
                    }
                    return new Value(Color.CLUT[key]);
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Shows a modal ColorDialog preset to the given color and returns the chosen color.
        /// </summary>
        public Value ColorPicker(List<Value> args)
        {
            parseArguments("#", args);
            uint c1 = (uint) args[0].Real;
            // Red and blue are swapped before System.Drawing.Color.FromArgb and swapped back after
            // ToArgb, because the script's color and System.Drawing's ARGB layout differ in where
            // red and blue sit.
            c1 = Color.SwapRedBlue(c1);
            var nc = new ColorDialog {
                AllowFullOpen = false,
                ShowHelp = true,
                Color = System.Drawing.Color.FromArgb((int) c1)
            };
            // On Cancel, c1 keeps the swapped input, and the second swap restores it, so Cancel
            // returns the color that was passed in.
            if (nc.ShowDialog() == DialogResult.OK) {
                c1 = (uint)nc.Color.ToArgb();
            }
            // After the dialog closes, Process.LastTime is reset to Program.AtomicClock so that
            // the interpreter's timing restarts from now and does not count the time the dialog
            // was open.
            c1 = Color.SwapRedBlue(c1);

            // Keep the simulation from hanging:
            basicInterpreter.Process.LastTime = Program.AtomicClock;

            return new Value(c1);
        }

        /// <summary>
        /// Intensity goes through Util.Clamp with bounds 0 and 16 before Color.Darken; Lighten
        /// below does the same with Color.Lighten.
        /// </summary>
        public Value Darken(List<Value> args)
        {
            parseArguments("##", args);
            uint color = (uint) args[0].Real;
            float intensity = (float) args[1].Real;
            intensity = Util.Clamp(intensity, 0, 16);
            return new Value(Color.Darken(color, intensity));
        }

        public Value Lighten(List<Value> args)
        {
            parseArguments("##", args);
            uint color = (uint) args[0].Real;
            float intensity = (float) args[1].Real;
            intensity = Util.Clamp(intensity, 0, 16);
            return new Value(Color.Lighten(color, intensity));
        }

        /// <summary>
        /// t goes through Util.Clamp with bounds 0 and 1 before Color.Gradient mixes c1 and c2.
        /// </summary>
        public Value Gradient(List<Value> args)
        {
            parseArguments("###", args);
            uint c1 = (uint) args[0].Real;
            uint c2 = (uint) args[1].Real;
            float t = (float)args[2].Real;
            t = Util.Clamp(t, 0, 1);
            return new Value(Color.Gradient(c1, c2, t));
        }

        /// <summary>
        /// The array is passed by reference as "*name", checked by parseArgumentsRef with key
        /// '&amp;'. The dimension defaults to 1 and is otherwise truncated from the second
        /// argument.
        /// </summary>
        public Value LBound(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name1 = args[0].String;
                    return new Value(basicInterpreter.GetLBound(name1, 1));
                case 2:
                    parseArgumentsRef("&#", args);
                    string name2 = args[0].String;
                    int dimension = (int) args[1].Real;
                    return new Value(basicInterpreter.GetLBound(name2, dimension));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same argument forms as LBound, with the upper bound taken from GetUBound.
        /// </summary>
        public Value UBound(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name1 = args[0].String;
                    return new Value(basicInterpreter.GetUBound(name1, 1));
                case 2:
                    parseArgumentsRef("&#", args);
                    string name2 = args[0].String;
                    int dimension = (int) args[1].Real;
                    return new Value(basicInterpreter.GetUBound(name2, dimension));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Accepts the whole array, or the array with a start and a count; two arguments are
        /// rejected. The statistics below all share this shape.
        /// </summary>
        public Value ArrayMin(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArrayMin(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArrayMin(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same forms as ArrayMin, computed by the interpreter's ArrayMax.
        /// </summary>
        public Value ArrayMax(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArrayMax(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArrayMax(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same forms as ArrayMin, computed by the interpreter's ArraySum.
        /// </summary>
        public Value ArraySum(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArraySum(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArraySum(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same forms as ArrayMin, computed by the interpreter's ArrayProduct.
        /// </summary>
        public Value ArrayProduct(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArrayProduct(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArrayProduct(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same forms as ArrayMin, computed by the interpreter's ArrayAverage.
        /// </summary>
        public Value ArrayAverage(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArrayAverage(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArrayAverage(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same forms as ArrayMin, computed by the interpreter's ArrayMedian.
        /// </summary>
        public Value ArrayMedian(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArrayMedian(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArrayMedian(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// Same forms as ArrayMin, computed by the interpreter's ArrayVariance.
        /// </summary>
        public Value ArrayVariance(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArrayVariance(name));
                case 3:
                    parseArgumentsRef("&##", args);
                    name = args[0].String;
                    int start = (int)args[1].Real;
                    int count = (int)args[2].Real;
                    return new Value(basicInterpreter.ArrayVariance(name, start, count));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// The second argument, passed as T, replaces the default of 1.0 given in the one-argument
        /// form; unlike the other statistics, there is no start-and-count form.
        /// </summary>
        public Value ArraySoftmax(List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArgumentsRef("&", args);
                    string name = args[0].String;
                    return new Value(basicInterpreter.ArraySoftmax(name, 1.0));
                case 2:
                    parseArgumentsRef("&#", args);
                    name = args[0].String;
                    double T = args[1].Real;
                    return new Value(basicInterpreter.ArraySoftmax(name, T));
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        /// <summary>
        /// The fiber name arrives as "!name" and is stripped and checked by parseArgumentsFiber
        /// before IsFiberDone is asked.
        /// </summary>
        public Value FiberIsDone(List<Value> args)
        {
            parseArgumentsFiber("!", args);
            string name = args[0].String;
            return (!basicInterpreter.IsFiberDone(name))? Value.False : Value.True;
        }

        /// <summary>
        /// parseArgumentsFiber with key "#" performs only the count and Real checks, the same as
        /// parseArguments would.
        /// </summary>
        public Value TimerIsDone(List<Value> args)
        {
            parseArgumentsFiber("#", args);
            int id = (int) args[0].Real;
            return (!basicInterpreter.IsTimerDone(id))? Value.False : Value.True;
        }

        /// <summary>
        /// Lists names in the interpreter's current directory as one comma-separated string. It
        /// defaults to pattern "*.*" and mode 3; mode 1 lists files only, 2 directories only and 3
        /// both.
        /// </summary>
        public Value DirS(List<Value> args)
        {
            string pattern = "";
            int mode = 3;
            int argCount = args.Count;
            switch (argCount)
            {
                case 0:
                    pattern = "*.*";
                    break;
                case 1:
                    parseArguments("$", args);
                    pattern = args[0].String;
                    break;
                case 2:
                    parseArguments("$#", args);
                    pattern = args[0].String;
                    mode = (int) args[1].Real;
                    // Only modes 1..3 are valid.
                    if (mode < 1 || mode > 3) throw new BasicException(BasicError.IllegalQuantity);
                    break;
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            string s = "";
            try {
                // Get the current directory and store in a string:
                string folder = basicInterpreter.CurrentDirectory;
                // Get directories:
                if (mode == 2 || mode == 3) {
                    // Directories are listed before files, so a folder holding directory img and
                    // file a.bas gives "img,a.bas". Only the last path component of each entry is
                    // kept.
                    foreach (string dir in System.IO.Directory.GetDirectories(folder, pattern)) {
                        string name = System.IO.Path.GetFileName(dir);
                        s += name + ",";
                    }
                }
                // Get Files:
                if (mode == 1 || mode == 3) {
                    foreach (string file in System.IO.Directory.GetFiles(folder, pattern)) {
                        string name = System.IO.Path.GetFileName(file);
                        s += name + ",";
                    }
                }
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            // Drops the separator after the last name; an empty folder gives "".
            s = s.TrimEnd(',');
            return new Value(s);
        }

        /// <summary>
        /// The name is resolved through FileManager.GetFullPath, then accepted as either an
        /// existing file or an existing directory.
        /// </summary>
        public Value Exists(List<Value> args)
        {
            parseArguments("$", args);
            string name = args[0].String;
            string fullname = basicInterpreter.FileManager.GetFullPath(name);
            bool b = System.IO.File.Exists(fullname) || System.IO.Directory.Exists(fullname);
            return b ? Value.True : Value.False;
        }

        /// <summary>
        /// Returns true only for an existing file, so a directory of the same name gives false.
        /// </summary>
        public Value IsFile(List<Value> args)
        {
            parseArguments("$", args);
            string filename = args[0].String;
            string fullname = basicInterpreter.FileManager.GetFullPath(filename);
            bool isFile = System.IO.File.Exists(fullname);
            return isFile ? Value.True : Value.False;
        }

        /// <summary>
        /// Returns true only for an existing directory.
        /// </summary>
        public Value IsDirectory(List<Value> args)
        {
            parseArguments("$", args);
            string dirname = args[0].String;
            string fullname = basicInterpreter.FileManager.GetFullPath(dirname);
            bool isDir = System.IO.Directory.Exists(fullname);
            return isDir ? Value.True : Value.False;
        }

        /// <summary>
        /// The channel number is truncated and passed to blitzEOF, whose answer becomes true or
        /// false.
        /// </summary>
        public Value EOF(List<Value> args)
        {
            parseArguments("#", args);
            int ch = (int) args[0].Real;
            return basicInterpreter.blitzEOF(ch) ? Value.True : Value.False;
        }

        public Value LOC(List<Value> args)
        {
            parseArguments("#", args);
            int ch = (int)args[0].Real;
            return new Value(basicInterpreter.blitzLOC(ch));
        }

        public Value LOF(List<Value> args)
        {
            parseArguments("#", args);
            int ch = (int)args[0].Real;
            return new Value(basicInterpreter.blitzLOF(ch));
        }

        /// <summary>
        /// Path.GetFileName keeps only the last component, so "dir/a.txt" gives "a.txt" and a path
        /// ending in a separator gives "".
        /// </summary>
        public Value FileNameS(List<Value> args)
        {
            parseArguments("$", args);
            string path = args[0].String;
            string s = System.IO.Path.GetFileName(path);
            return new Value(s);
        }

        /// <summary>
        /// Path.GetExtension includes the dot, so "a.txt" gives ".txt" and a name without an
        /// extension gives "".
        /// </summary>
        public Value FileExtensionS(List<Value> args)
        {
            parseArguments("$", args);
            string path = args[0].String;
            string s = System.IO.Path.GetExtension(path);
            return new Value(s);
        }

        /// <summary>
        /// Unlike the functions around it, this one does not go through FileManager:
        /// Path.GetFullPath resolves a relative path against the process working directory.
        /// </summary>
        public Value FilePathS(List<Value> args)
        {
            parseArguments("$", args);
            string path = args[0].String;
            string s = System.IO.Path.GetFullPath(path);
            return new Value(s);
        }

        /// <summary>
        /// The file is checked first so that a missing file raises FileNotFound carrying only its
        /// name. LastWriteTime is local time, written month first with the culture's date
        /// separator, as in DateS.
        /// </summary>
        public Value FileDateS(List<Value> args)
        {
            parseArguments("$", args);
            string filename = args[0].String;
            string path = basicInterpreter.FileManager.GetFullPath(filename);
            if (!System.IO.File.Exists(path)) throw new BasicException(BasicError.FileNotFound, System.IO.Path.GetFileName(path));
            string date = "";
            try {
                System.IO.FileInfo info = new System.IO.FileInfo(path);
                date = info.LastWriteTime.ToString("MM/dd/yyyy");
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            return new Value(date);
        }

        /// <summary>
        /// Returns FileInfo.Length, the size in bytes, as a long.
        /// </summary>
        public Value FileSize(List<Value> args)
        {
            parseArguments("$", args);
            string filename = args[0].String;
            string path = basicInterpreter.FileManager.GetFullPath(filename);
            if (!System.IO.File.Exists(path)) throw new BasicException(BasicError.FileNotFound, System.IO.Path.GetFileName(path));
            long size = 0;
            try {
                System.IO.FileInfo info = new System.IO.FileInfo(path);
                size = info.Length;
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            return new Value(size);
        }

        /// <summary>
        /// The count comes from Files.CountLines; a missing file is reported before it is called.
        /// </summary>
        public Value FileLineCount(List<Value> args)
        {
            parseArguments("$", args);
            string filename = args[0].String;
            string path = basicInterpreter.FileManager.GetFullPath(filename);
            if (!System.IO.File.Exists(path)) throw new BasicException(BasicError.FileNotFound, System.IO.Path.GetFileName(path));
            long lines = 0;
            try {
                lines = Files.CountLines(path);
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            return new Value(lines);
        }

        /// <summary>
        /// Reads the whole file and rewrites every line ending as a single '\r'.
        /// </summary>
        public Value FileReadTextS(List<Value> args)
        {
            parseArguments("$", args);
            string filename = args[0].String;
            string path = basicInterpreter.FileManager.GetFullPath(filename);
            if (!System.IO.File.Exists(path)) throw new BasicException(BasicError.FileNotFound, System.IO.Path.GetFileName(path));
            string str = "";
            try {
                str = System.IO.File.ReadAllText(path);
            } catch {
                throw new BasicException(BasicError.UnableToComplete);
            }
            // Convert the endline:
            str = str.Replace("\r\n", "\r"); // Windows ...
            str = str.Replace('\n', '\r');   // Unix/Mac OSX
            // The Windows "\r\n" pairs are converted before lone '\n'; the reverse order would
            // turn each "\r\n" into "\r\r". "a\r\nb\nc" becomes "a\rb\rc".
            return new Value(str);
        }

        /// <summary>
        /// Arguments are folder, filter and title, in that order. The filename returned by the
        /// modal dialog is passed back, and Process.LastTime is reset afterwards, as in
        /// ColorPicker.
        /// </summary>
        public Value FileOpenS(List<Value> args)
        {
            parseArguments("$$$", args);
            string folder = args[0].String;
            string filter = args[1].String;
            string title = args[2].String;
            string filename = Files.OpenFileDialog(folder, filter, title);
            // Keep the simulation from hanging:
            basicInterpreter.Process.LastTime = Program.AtomicClock;
            return new Value(filename);
        }

        /// <summary>
        /// Same arguments and timing reset as FileOpenS, using the save dialog.
        /// </summary>
        public Value FileSaveAsS(List<Value> args)
        {
            parseArguments("$$$", args);
            string folder = args[0].String;
            string filter = args[1].String;
            string title = args[2].String;
            string filename = Files.SaveFileDialog(folder, filter, title);
            // Keep the simulation from hanging:
            basicInterpreter.Process.LastTime = Program.AtomicClock;
            return new Value(filename);
        }

        /// <summary>
        /// The database handle is truncated to int; the database functions below share this first
        /// argument.
        /// </summary>
        public Value DBErrorS(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBError(db));
        }

        public Value DBAllTablesS(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBGetAllTables(db));
        }

        public Value DBTableColumnsS(List<Value> args)
        {
            parseArguments("#$", args);
            int db = (int) args[0].Real;
            string table = args[1].String;
            return new Value(basicInterpreter.blitzDBGetTableColumns(db, table));
        }

        public Value DBFieldCount(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBFieldCount(db));
        }

        /// <summary>
        /// The script's 1-based index is reduced by 1 before blitzDBTable, so 1 becomes 0.
        /// </summary>
        public Value DBTableS(List<Value> args)
        {
            parseArguments("##", args);
            int db = (int) args[0].Real;
            int column = (int) args[1].Real - 1;
            return new Value(basicInterpreter.blitzDBTable(db, column));
        }

        public Value DBTablesS(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBTables(db));
        }

        /// <summary>
        /// Column numbers are 1-based in scripts and 0-based for blitzDBColumn.
        /// </summary>
        public Value DBColumnS(List<Value> args)
        {
            parseArguments("##", args);
            int db = (int) args[0].Real;
            int column = (int) args[1].Real - 1;
            return new Value(basicInterpreter.blitzDBColumn(db, column));
        }

        public Value DBColumnsS(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBColumns(db));
        }

        /// <summary>
        /// Column numbers are 1-based in scripts and 0-based for blitzDBValue.
        /// </summary>
        public Value DBValueS(List<Value> args)
        {
            parseArguments("##", args);
            int db = (int) args[0].Real;
            int column = (int) args[1].Real - 1;
            return new Value(basicInterpreter.blitzDBValue(db, column));
        }

        public Value DBValuesS(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBValues(db));
        }

        /// <summary>
        /// Column numbers are 1-based in scripts and 0-based for blitzDBDataType.
        /// </summary>
        public Value DBDataTypeS(List<Value> args)
        {
            parseArguments("##", args);
            int db = (int) args[0].Real;
            int column = (int) args[1].Real - 1;
            return new Value(basicInterpreter.blitzDBDataType(db, column));
        }

        public Value DBDataTypesS(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBDataTypes(db));
        }

        public Value DBStepCount(List<Value> args)
        {
            parseArguments("#", args);
            int db = (int) args[0].Real;
            return new Value(basicInterpreter.blitzDBStepCount(db));
        }

        /// <summary>
        /// The query number is truncated, and blitzEOQ's answer becomes true or false.
        /// </summary>
        public Value EOQ(List<Value> args)
        {
            parseArguments("#", args);
            int query = (int) args[0].Real;
            return basicInterpreter.blitzEOQ(query) ? Value.True : Value.False;
        }

        /// <summary>
        /// The bitmap functions below each truncate the bitmap number and forward to BasicView,
        /// with no range checks here.
        /// </summary>
        public Value BitmapExists(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return basicInterpreter.BasicView.BitmapExists(bitmap) ? Value.True : Value.False;
        }

        public Value BitmapWidth(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.BitmapGetWidth(bitmap));
        }

        public Value BitmapHeight(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.BitmapGetHeight(bitmap));
        }

        public Value BitmapSize(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.BitmapGetSize(bitmap));
        }

        public Value BitmapSCX(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.BitmapGetSCX(bitmap));
        }

        public Value BitmapSCY(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.BitmapGetSCY(bitmap));
        }

        public Value BitmapSheetNamesS(List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.BitmapGetSheetNames(bitmap));
        }

        /// <summary>
        /// The index is truncated and forwarded to BasicView.Peek.
        /// </summary>
        public Value Peek(List<Value> args)
        {
            parseArguments("#", args);
            int idx = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.Peek(idx));
        }

        /// <summary>
        /// The coordinates are truncated to whole pixels before BasicView.Point.
        /// </summary>
        public Value Point(List<Value> args)
        {
            parseArguments("##", args);
            int x = (int) args[0].Real;
            int y = (int) args[1].Real;
            return new Value(basicInterpreter.BasicView.Point(x, y));
        }

        /// <summary>
        /// Unlike Point, u and v stay doubles and are passed to BasicView.Sample untruncated.
        /// </summary>
        public Value Sample(List<Value> args)
        {
            parseArguments("##", args);
            double u = args[0].Real;
            double v = args[1].Real;
            return new Value(basicInterpreter.BasicView.Sample(u, v));
        }

        /// <summary>
        /// The four numbers are truncated to an integer source rectangle of x, y, width and height.
        /// </summary>
        public Value CopyS(List<Value> args)
        {
            parseArguments("####", args);
            // Source rectangle:
            int sx = (int) args[0].Real;
            int sy = (int) args[1].Real;
            int sw = (int) args[2].Real;
            int sh = (int) args[3].Real;
            return new Value(basicInterpreter.BasicView.Copy(sx, sy, sw, sh));
        }

        /// <summary>
        /// Both arguments are cast to uint before BasicView.PixelCollision compares them.
        /// </summary>
        public Value PixelCollision(List<Value> args)
        {
            parseArguments("##", args);
            uint source = (uint) args[0].Real;
            uint target = (uint) args[1].Real;
            return basicInterpreter.BasicView.PixelCollision(source, target) ? Value.True : Value.False;
        }

        public Value FontExists(List<Value> args)
        {
            parseArguments("#", args);
            int index = (int) args[0].Real;
            return basicInterpreter.BasicView.FontExists(index) ? Value.True : Value.False;
        }

        /// <summary>
        /// The width is measured by BasicView.FontWidth for the given text, so it depends on the
        /// string as well as the font.
        /// </summary>
        public Value FontWidth(List<Value> args)
        {
            parseArguments("#$", args);
            int index = (int) args[0].Real;
            string text = args[1].String;
            return new Value(basicInterpreter.BasicView.FontWidth(index, text));
        }

        public Value FontHeight(List<Value> args)
        {
            parseArguments("#", args);
            int index = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.FontHeight(index));
        }

        public Value FontCount(List<Value> args)
        {
            parseArguments("#", args);
            int index = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.FontCount(index));
        }

        /// <summary>
        /// Takes a font number and a second number n, both truncated, and reports
        /// BasicView.FontIsAvailable as true or false.
        /// </summary>
        public Value FontIsAvailable(List<Value> args)
        {
            parseArguments("##", args);
            int index = (int) args[0].Real;
            int n = (int) args[1].Real;
            return basicInterpreter.BasicView.FontIsAvailable(index, n) ? Value.True : Value.False;
        }

        public Value TilesetExists(List<Value> args)
        {
            parseArguments("#", args);
            int index = (int) args[0].Real;
            return basicInterpreter.BasicView.TilesetExists(index) ? Value.True : Value.False;
        }

        public Value TilesetWidth(List<Value> args)
        {
            parseArguments("#", args);
            int tileset = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilesetWidth(tileset));
        }

        public Value TilesetHeight(List<Value> args)
        {
            parseArguments("#", args);
            int tileset = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilesetHeight(tileset));
        }

        public Value TilesetCount(List<Value> args)
        {
            parseArguments("#", args);
            int tileset = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilesetCount(tileset));
        }

        /// <summary>
        /// Takes a tileset number and a second number n, both truncated, and reports
        /// BasicView.TilesetIsAvailable as true or false.
        /// </summary>
        public Value TilesetIsAvailable(List<Value> args)
        {
            parseArguments("##", args);
            int tileset = (int) args[0].Real;
            int n = (int) args[1].Real;
            return basicInterpreter.BasicView.TilesetIsAvailable(tileset, n) ? Value.True : Value.False;
        }

        /// <summary>
        /// Truncates the tilemap number and reports BasicView.TilemapExists as true or false.
        /// </summary>
        public Value TilemapExists(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return basicInterpreter.BasicView.TilemapExists(tilemap) ? Value.True : Value.False;
        }

        public Value TilemapWidth(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetWidth(tilemap));
        }

        public Value TilemapHeight(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int)args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetHeight(tilemap));
        }

        public Value TilemapColumns(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetColumns(tilemap));
        }

        public Value TilemapRows(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetRows(tilemap));
        }

        public Value TilemapSize(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetSize(tilemap));
        }

        public Value TilemapSCX(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetSCX(tilemap));
        }

        public Value TilemapSCY(List<Value> args)
        {
            parseArguments("#", args);
            int tilemap = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.TilemapGetSCY(tilemap));
        }

        /// <summary>
        /// The tilemap and tile numbers are truncated before BasicView.GetTile.
        /// </summary>
        public Value GetTile(List<Value> args)
        {
            parseArguments("##", args);
            int tilemap = (int) args[0].Real;
            int tile = (int) args[1].Real;
            return new Value(basicInterpreter.BasicView.GetTile(tilemap, tile));
        }

        /// <summary>
        /// Accepts either a number or a one-character string; the string's single UTF-16 code
        /// becomes the number passed to BasicView.Char.
        /// </summary>
        public Value TChar(List<Value> args)
        {
            if (args.Count != 1)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            int n = 0;
            if (args[0].Type == ValueType.Real)
            {
                // Handle when type is a number:
                n = (int) args[0].Real;
            }
            else
            {
                // Handle when type is a string:
                string c = args[0].String;
                // An empty string is rejected with StringTooLong, like one that is too long.
                if (c.Length != 1) throw new BasicException(BasicError.StringTooLong);
                n = (int) c[0];
            }
            return new Value(basicInterpreter.BasicView.Char(n));
        }

        /// <summary>
        /// Passes the whole string to the string overload of BasicView.Char.
        /// </summary>
        public Value TCharS(List<Value> args)
        {
            parseArguments("$", args);
            string s = args[0].String;
            return new Value(basicInterpreter.BasicView.Char(s));
        }

        /// <summary>
        /// Column and row are truncated and passed to BasicView.TPeek, with no range check here.
        /// </summary>
        public Value TPeek(List<Value> args)
        {
            parseArguments("##", args);
            int col = (int) args[0].Real;
            int row = (int) args[1].Real;
            return new Value(basicInterpreter.BasicView.TPeek(col, row));
        }

        /// <summary>
        /// The four numbers are truncated to a text rectangle of column, row, width and height for
        /// BasicView.TCopy.
        /// </summary>
        public Value TCopyS(List<Value> args)
        {
            parseArguments("####", args);
            int sx = (int) args[0].Real;
            int sy = (int) args[1].Real;
            int sw = (int) args[2].Real;
            int sh = (int) args[3].Real;
            return new Value(basicInterpreter.BasicView.TCopy(sx, sy, sw, sh));
        }

        public Value ShaderExists(List<Value> args)
        {
            parseArguments("#", args);
            int shader = (int) args[0].Real;
            return basicInterpreter.BasicView.ShaderExists(shader) ? Value.True : Value.False;
        }

        public Value SoundExists(List<Value> args)
        {
            parseArguments("#", args);
            int sound = (int) args[0].Real;
            return basicInterpreter.BasicView.SoundExists(sound) ? Value.True : Value.False;
        }

        /// <summary>
        /// Truncates the sound number and reports BasicView.SoundIsPlaying as true or false.
        /// </summary>
        public Value SoundIsPlaying(List<Value> args)
        {
            parseArguments("#", args);
            int sound = (int) args[0].Real;
            return basicInterpreter.BasicView.SoundIsPlaying(sound) ? Value.True : Value.False;
        }

        public Value SoundLength(List<Value> args)
        {
            parseArguments("#", args);
            int sound = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SoundLength(sound));
        }

        public Value SoundPosition(List<Value> args)
        {
            parseArguments("#", args);
            int sound = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SoundPosition(sound));
        }

        /// <summary>
        /// The sprite functions below each truncate the sprite number and forward to the matching
        /// BasicView getter or test.
        /// </summary>
        public Value SpriteExists(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return basicInterpreter.BasicView.SpriteExists(n) ? Value.True : Value.False;
        }

        public Value SpriteWidth(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetWidth(n));
        }

        public Value SpriteHeight(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetHeight(n));
        }

        public Value SpriteIsVisible(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return basicInterpreter.BasicView.SpriteIsVisible(n) ? Value.True : Value.False;
        }

        public Value SpritePriority(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetPriority(n));
        }

        public Value SpriteTagsS(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetTags(n));
        }

        public Value SpriteX(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetX(n));
        }

        public Value SpriteY(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetY(n));
        }

        public Value SpriteXStep(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetXStep(n));
        }

        public Value SpriteYStep(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetYStep(n));
        }

        public Value SpriteXScale(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetXScale(n));
        }

        public Value SpriteYScale(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetYScale(n));
        }

        public Value SpriteXSize(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetXSize(n));
        }

        public Value SpriteYSize(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetYSize(n));
        }

        public Value SpriteRotation(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetRotation(n));
        }

        public Value SpriteTint(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteGetTint(n));
        }

        /// <summary>
        /// Mouse-over, click and double-click tests are answered by BasicView and mapped to true or
        /// false.
        /// </summary>
        public Value SpriteMouseOver(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return basicInterpreter.BasicView.SpriteMouseOver(n) ? Value.True : Value.False;
        }

        public Value SpriteClicked(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return basicInterpreter.BasicView.SpriteClicked(n) ? Value.True : Value.False;
        }

        public Value SpriteDoubleClicked(List<Value> args)
        {
            parseArguments("#", args);
            int n = (int) args[0].Real;
            return basicInterpreter.BasicView.SpriteDoubleClicked(n) ? Value.True : Value.False;
        }

        /// <summary>
        /// With one argument it asks BasicView.SpriteHit about the sprite alone. With two, a Real
        /// second argument selects the sprite-against-sprite overload and any other type is read as
        /// a tag string. The first argument must be a Real.
        /// </summary>
        public Value SpriteHit(List<Value> args)
        {
            int n1;
            switch (args.Count)
            {
                case 1:
                    parseArguments("#", args);
                    n1 = (int) args[0].Real;
                    return new Value(basicInterpreter.BasicView.SpriteHit(n1));
                case 2:
                    if (args[0].Type != ValueType.Real) throw new BasicException(BasicError.TypeMismatch);
                    n1 = (int) args[0].Real;
                    if (args[1].Type == ValueType.Real) 
                    {
                        int n2 = (int) args[1].Real;
                        return new Value(basicInterpreter.BasicView.SpriteHit(n1, n2));
                    }
                    else
                    {
                        string tag = args[1].String;
                        return new Value(basicInterpreter.BasicView.SpriteHit(n1, tag));
                    }
                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }
    }

}

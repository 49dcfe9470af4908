/*
 * Compiles the graphics and text-screen statements of the BASIC dialect into p-code, one private
 * parser per statement keyword, run after the caller has already consumed that keyword. Each
 * parser walks the token stream with currToken, GetNextToken and Match, and emits the argument
 * expressions in source order through gExprReal, gExprString or gExprValue. It then appends a
 * single pCode.Kernal instruction whose Command picks the runtime operation. When a clause is left
 * out, a fixed value is pushed instead, so the kernal command sees the same number of arguments
 * either way. Modifier keywords such as FILL, WINDOW or ALIGN only choose between sibling Command
 * values or add arguments.
 */
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {


        #region Blitz

        /// <summary>
        /// Handles ROLL TILE, ROLL BITMAP and ROLL TILEMAP, each of which pushes a scroll direction
        /// taken from the current token as an integer. BITMAP and TILEMAP also take an optional
        /// WINDOW clause of four more expressions, which selects the *Window command. Any other
        /// modifier matches no case and emits nothing.
        /// </summary>
        private void blitzRoll()
        {
            switch (currToken)
            {
                case Token.Tile:
                    // Steps past TILE, then parses the tile expression, which comes before the
                    // direction keyword only in this form.
                    GetNextToken();
                    gExprReal();
                    ScrollDirection sd = getScrollDirection();
                    addInstruction(pCode.Push, (int)sd);
                    // getScrollDirection reads the current token without consuming it, so the
                    // direction keyword is skipped here before the amount expression.
                    GetNextToken();
                    // The two-argument overload is passed 1 and Token.None here, whereas the
                    // BITMAP and TILEMAP forms below pass Token.Window.
                    gExprReal(1, Token.None);
                    addInstruction(pCode.Kernal, Command.RollTile);
                    break;

                case Token.Bitmap:
                    GetNextToken();
                    sd = getScrollDirection();
                    addInstruction(pCode.Push, (int)sd);
                    GetNextToken();
                    gExprReal(1, Token.Window);
                    // With WINDOW present, the stack holds direction, amount and then four window
                    // values, and the window variant of the command is emitted. Without it, only
                    // direction and amount are on the stack.
                    if (currToken == Token.Window)
                    {
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.RollBitmapWindow);
                    }
                    else
                    {
                        addInstruction(pCode.Kernal, Command.RollBitmap);
                    }
                    break;

                case Token.Tilemap:
                    GetNextToken();
                    sd = getScrollDirection();
                    addInstruction(pCode.Push, (int)sd);
                    GetNextToken();
                    gExprReal(1, Token.Window);
                    if (currToken == Token.Window)
                    {
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.RollTilemapWindow);
                    }
                    else
                    {
                        addInstruction(pCode.Kernal, Command.RollTilemap);
                    }
                    break;
            }
        }

        /// <summary>
        /// Parses the same three forms as blitzRoll but emits the Scroll* commands, and throws
        /// ValidModifierExpected for any other modifier. The argument layout is identical: an
        /// optional tile expression, the direction pushed as an integer, an amount, and for BITMAP
        /// or TILEMAP an optional four-value WINDOW clause.
        /// </summary>
        private void blitzScroll()
        {
            switch (currToken)
            {
                case Token.Tile:
                    GetNextToken();
                    gExprReal();
                    ScrollDirection sd = getScrollDirection();
                    addInstruction(pCode.Push, (int)sd);
                    GetNextToken();
                    gExprReal(1, Token.None);
                    addInstruction(pCode.Kernal, Command.ScrollTile);
                    break;

                case Token.Bitmap:
                    GetNextToken();
                    sd = getScrollDirection();
                    addInstruction(pCode.Push, (int)sd);
                    GetNextToken();
                    gExprReal(1, Token.Window);
                    if (currToken == Token.Window)
                    {
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.ScrollBitmapWindow);
                    }
                    else
                    {
                        addInstruction(pCode.Kernal, Command.ScrollBitmap);
                    }
                    break;
                case Token.Tilemap:
                    GetNextToken();
                    sd = getScrollDirection();
                    addInstruction(pCode.Push, (int)sd);
                    GetNextToken();
                    gExprReal(1, Token.Window);
                    if (currToken == Token.Window)
                    {
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.ScrollTilemapWindow);
                    }
                    else
                    {
                        addInstruction(pCode.Kernal, Command.ScrollTilemap);
                    }
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// Takes four comma-separated expressions in a fixed order and emits Clip. Each
        /// Match(Comma) followed by GetNextToken requires the separator and steps past it, so a
        /// missing comma stops compilation.
        /// </summary>
        private void blitzClip()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.Clip);
        }

        /// <summary>
        /// PIXEL must be followed by OPERATOR or MASK and one value; any other token throws
        /// ValidModifierExpected.
        /// </summary>
        private void blitzPixel()
        {
            switch (currToken)
            {
                case Token.Operator:
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.PixelOperator);
                    break;
                case Token.Mask:
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.PixelMask);
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// SET selects a font or a tileset by a single numeric expression; other modifiers throw.
        /// </summary>
        private void blitzSet()
        {
            switch (currToken)
            {
                case Token.Font:
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.SetFont);
                    break;
                case Token.Tileset:
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.SetTileset);
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// Two numeric expressions, emitted in source order ahead of Poke.
        /// </summary>
        private void blitzPoke()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.Poke);
        }


        /// <summary>
        /// Accepts any number of x,y pairs separated by commas and emits one Plot per pair. For
        /// example, PLOT 1,2,3,4 emits two Plot instructions. After each pair, a following comma
        /// starts another pair and anything else ends the statement.
        /// </summary>
        private void blitzPlot()
        {
            while (true)
            {
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.Plot);
                if (currToken != Token.Comma) break;
                GetNextToken();
            }
        }

        /// <summary>
        /// Three numeric arguments, then HLine.
        /// </summary>
        private void blitzHLine()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.HLine);
        }

        /// <summary>
        /// Three numeric arguments, then VLine.
        /// </summary>
        private void blitzVLine()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.VLine);
        }

        private void blitzLine()
        {
            if (currToken == Token.Input)
            {
                blitzLineInput();
                return;
            }
            if (currToken == Token.Stipple)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.LineStipple);
                return;
            }

            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.Line);
            while (currToken == Token.To)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.LineTo);
            }
        }

        /// <summary>
        /// Reached from blitzSmooth with LINE still current, so the first GetNextToken skips it.
        /// The body mirrors the plain LINE form: four coordinates and then chained TO x,y segments,
        /// emitting SmoothLine and SmoothLineTo.
        /// </summary>
        private void blitzSmoothLine()
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.SmoothLine);
            while (currToken == Token.To)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.SmoothLineTo);
            }
        }

        /// <summary>
        /// BRUSH BITMAP n emits BrushBitmap; any other token is taken as the start of a plain brush
        /// expression.
        /// </summary>
        private void blitzBrush()
        {
            if (currToken == Token.Bitmap)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.BrushBitmap);
                return;
            }

            gExprReal();
            addInstruction(pCode.Kernal, Command.Brush);

        }

        private void blitzFill()
        {
            // A bare FILL with nothing after it emits FillInk with no arguments; otherwise the one
            // expression feeds Fill.
            if (IsEOL())
            {
                addInstruction(pCode.Kernal, Command.FillInk);
                return;
            }
            gExprReal();
            addInstruction(pCode.Kernal, Command.Fill);
        }

        /// <summary>
        /// An optional leading FILL keyword is remembered and consumed before the six required
        /// expressions. The flag only decides whether Strip or StripFill is emitted, and the
        /// argument layout is the same for both.
        /// </summary>
        private void blitzStrip()
        {
            bool fill = false;

            if (currToken == Token.Fill)
            {
                fill = true;
                GetNextToken();
            }

            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (!fill)
            {
                addInstruction(pCode.Kernal, Command.Strip);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.StripFill);
            }
        }

        /// <summary>
        /// Same FILL-flag pattern as blitzStrip with four coordinates, choosing Rect or RectFill.
        /// </summary>
        private void blitzRect()
        {
            bool fill = false;

            if (currToken == Token.Fill)
            {
                fill = true;
                GetNextToken();
            }

            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();

            if (!fill)
            {
                addInstruction(pCode.Kernal, Command.Rect);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.RectFill);
            }
        }

        /// <summary>
        /// AREA CLR and AREA FILL take no arguments, and AREA STEP takes an x,y pair. Any other
        /// token is parsed as the first expression of a plain x,y pair for Area.
        /// </summary>
        private void blitzArea()
        {
            switch (currToken)
            {
                case Token.Clr:
                    GetNextToken();
                    addInstruction(pCode.Kernal, Command.AreaClr);
                    break;
                case Token.Step:
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.AreaStep);
                    break;
                case Token.Fill:
                    GetNextToken();
                    addInstruction(pCode.Kernal, Command.AreaFill);
                    break;
                default:
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.Area);
                    break;
            }
        }

        /// <summary>
        /// Optional FILL, then three expressions, choosing Circle or CircleFill.
        /// </summary>
        private void blitzCircle()
        {
            bool fill = false;

            if (currToken == Token.Fill)
            {
                fill = true;
                GetNextToken();
            }
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (!fill)
            {
                addInstruction(pCode.Kernal, Command.Circle);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.CircleFill);
            }
        }

        /// <summary>
        /// Optional FILL, then four expressions, choosing Ellipse or EllipseFill.
        /// </summary>
        private void blitzEllipse()
        {
            bool fill = false;

            if (currToken == Token.Fill)
            {
                fill = true;
                GetNextToken();
            }
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (!fill)
            {
                addInstruction(pCode.Kernal, Command.Ellipse);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.EllipseFill);
            }
        }

        /// <summary>
        /// Six required expressions plus an optional seventh. When the seventh is left out,
        /// Value.One is pushed in its place, so Arc always receives seven arguments.
        /// </summary>
        private void blitzArc()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Comma)
            {
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.One);
            }
            addInstruction(pCode.Kernal, Command.Arc);
        }

        /// <summary>
        /// Expects the current token to be LINE, which is matched and skipped, then reads five
        /// expressions for RadialLine.
        /// </summary>
        private void blitzRadial()
        {
            Match(Token.Line);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.RadialLine);
        }

        /// <summary>
        /// Optional FILL, then six expressions, choosing Slice or SliceFill.
        /// </summary>
        private void blitzSlice()
        {
            bool fill = false;

            if (currToken == Token.Fill)
            {
                fill = true;
                GetNextToken();
            }
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (!fill)
            {
                addInstruction(pCode.Kernal, Command.Slice);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.SliceFill);
            }
        }

        /// <summary>
        /// Requires CURVE, then eight numeric expressions for BezierCurve.
        /// </summary>
        private void blitzBezier()
        {
            Match(Token.Curve);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.BezierCurve);
        }

        /// <summary>
        /// Requires FILL after the keyword, then an x,y pair for FloodFill.
        /// </summary>
        private void blitzFlood()
        {
            Match(Token.Fill);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.FloodFill);
        }

        /// <summary>
        /// Parses x, y and a string expression, then an optional ALIGN clause with two values.
        /// Without ALIGN, two MinusOne values are pushed, so Text always gets five arguments; for
        /// example, TEXT 10,20,"HI" pushes 10, 20, "HI", -1, -1.
        /// </summary>
        private void blitzText()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprString();
            if (currToken == Token.Align)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.MinusOne);
                addInstruction(pCode.Push, Value.MinusOne);
            }
            addInstruction(pCode.Kernal, Command.Text);
        }

        /// <summary>
        /// Same layout and ALIGN defaulting as blitzText, ending in Paste instead of Text.
        /// </summary>
        private void blitzPaste()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprString();
            if (currToken == Token.Align)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.MinusOne);
                addInstruction(pCode.Push, Value.MinusOne);
            }
            addInstruction(pCode.Kernal, Command.Paste);
        }

        /// <summary>
        /// Accepts one or more BITMAP, TILE, TILES or TILEMAP clauses in a row, each compiled to
        /// its own kernal command by a sub-parser that consumes its own modifier. The loop stops at
        /// end of line or a colon, and found makes a BLIT with no clauses throw. Any other token
        /// between clauses also throws.
        /// </summary>
        public void blitzBlit()
        {
            bool found = false;

            while (true)
            {
                switch (currToken)
                {
                    case Token.Bitmap:
                        blitzBlitBitmap();
                        found = true;
                        break;
                    case Token.Tile:
                        blitzBlitTile();
                        found = true;
                        break;
                    case Token.Tiles:
                        blitzBlitTiles();
                        found = true;
                        break;
                    case Token.Tilemap:
                        blitzBlitTilemap();
                        found = true;
                        break;
                    case Token.EOL:
                    case Token.Colon:
                        if (!found)
                        {
                            throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        return;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
            }
        }

        /// <summary>
        /// After the bitmap expression, an optional comma introduces a source region. The type of
        /// the next expression decides the form: a real number begins four values (that one plus
        /// three more) for BlitBitmapWindow, while a non-real value alone selects
        /// BlitBitmapSubtexture. A TO x,y destination and the ALIGN clause or its two MinusOne
        /// defaults follow in every form.
        /// </summary>
        public void blitzBlitBitmap()
        {
            Command c = Command.BlitBitmap;
            GetNextToken();
            gExprReal();
            if (currToken == Token.Comma)
            {
                GetNextToken();
                if (gExprValue() == ValueType.Real)
                {
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    c = Command.BlitBitmapWindow;
                }
                else
                {
                    c = Command.BlitBitmapSubtexture;
                }
            }
            Match(Token.To);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Align)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.MinusOne);
                addInstruction(pCode.Push, Value.MinusOne);
            }
            // c still holds BlitBitmap when no comma followed the bitmap expression.
            addInstruction(pCode.Kernal, c);
        }

        /// <summary>
        /// BLIT TILE n TO x,y, with the optional ALIGN pair defaulting to -1,-1 as in the other
        /// blit forms.
        /// </summary>
        public void blitzBlitTile()
        {
            GetNextToken();
            gExprReal();
            Match(Token.To);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Align)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.MinusOne);
                addInstruction(pCode.Push, Value.MinusOne);
            }
            addInstruction(pCode.Kernal, Command.BlitTile);
        }

        /// <summary>
        /// Like BLIT TILE, but the source is a string expression rather than a tile number.
        /// </summary>
        public void blitzBlitTiles()
        {
            GetNextToken();
            gExprString();
            Match(Token.To);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Align)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.MinusOne);
                addInstruction(pCode.Push, Value.MinusOne);
            }
            addInstruction(pCode.Kernal, Command.BlitTiles);
        }

        /// <summary>
        /// BLIT TILEMAP n TO x,y, with the same ALIGN defaulting.
        /// </summary>
        public void blitzBlitTilemap()
        {
            GetNextToken();
            gExprReal();
            Match(Token.To);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Align)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.MinusOne);
                addInstruction(pCode.Push, Value.MinusOne);
            }
            addInstruction(pCode.Kernal, Command.BlitTilemap);
        }

        /// <summary>
        /// SMOOTH LINE is handed to blitzSmoothLine with LINE still current; otherwise BITMAP is
        /// required, followed by one expression.
        /// </summary>
        private void blitzSmooth()
        {
            if (currToken == Token.Line)
            {
                blitzSmoothLine();
                return;
            }
            Match(Token.Bitmap);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.SmoothBitmap);
        }

        /// <summary>
        /// The first argument is parsed with gExprValue, so either a number or a string is
        /// accepted; the second must be numeric.
        /// </summary>
        private void blitzPalette()
        {
            gExprValue();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.Palette);
        }

        /// <summary>
        /// Requires TILE, then two numeric expressions for CopyTile.
        /// </summary>
        private void blitzCopy()
        {
            Match(Token.Tile);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.CopyTile);
        }

        /// <summary>
        /// Requires TILE, then two numbers and a string for CustomTile.
        /// </summary>
        private void blitzCustom()
        {
            Match(Token.Tile);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprString();
            addInstruction(pCode.Kernal, Command.CustomTile);
        }

        /// <summary>
        /// PUT # is delegated to blitzPutHash before the modifier switch. Otherwise TILE, TILES,
        /// HLINE, VLINE or RECT selects the command, and anything else throws
        /// ValidModifierExpected.
        /// </summary>
        private void blitzPut()
        {
            if (currToken == Token.Hash)
            {
                blitzPutHash();
                return;
            }

            switch (currToken)
            {
                case Token.Tile:
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.PutTile);
                    break;
                // Same shape as PUT TILE except that the third argument is a string expression.
                case Token.Tiles:
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprString();
                    addInstruction(pCode.Kernal, Command.PutTiles);
                    break;
                case Token.HLine:
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.PutHLine);
                    break;
                case Token.VLine:
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.PutVLine);
                    break;

                case Token.Rect:
                    GetNextToken();
                    // RECT may be followed by FILL, which is consumed and only switches the
                    // command. Five expressions follow in both cases.
                    bool fill = currToken == Token.Fill;
                    if (fill)
                    {
                        GetNextToken();
                    }
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    Match(Token.Comma);
                    GetNextToken();
                    gExprReal();
                    if (!fill)
                    {
                        addInstruction(pCode.Kernal, Command.PutRect);
                    }
                    else
                    {
                        addInstruction(pCode.Kernal, Command.PutRectFill);
                    }
                    break;

                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// These four text-screen setters each take exactly one numeric expression.
        /// </summary>
        private void blitzTBackground()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.TBackground);
        }

        private void blitzTMirror()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.TMirror);
        }

        private void blitzTFlip()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.TFlip);
        }

        private void blitzTRotate()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.TRotate);
        }

        /// <summary>
        /// With no argument, MinusOne is pushed, so TCls always receives one value.
        /// </summary>
        private void blitzTCls()
        {
            if (IsEOL())
            {
                addInstruction(pCode.Push, Value.MinusOne);
            }
            else
            {
                gExprReal();
            }
            addInstruction(pCode.Kernal, Command.TCls);
        }

        /// <summary>
        /// Either coordinate can be left out. TLOCATE x emits only the X command, TLOCATE ,y only
        /// the Y command, TLOCATE x,y both, and TLOCATE x, (trailing comma) only X. If something
        /// other than a comma or end of line follows x, Match(Comma) rejects it.
        /// </summary>
        private void blitzTLocate()
        {
            if (currToken != Token.Comma)
            {
                gExprReal();
                addInstruction(pCode.Kernal, Command.TLocateXLegacy);
                if (IsEOL())
                {
                    return;
                }
            }
            Match(Token.Comma);
            GetNextToken();
            if (!IsEOL())
            {
                gExprReal();
                addInstruction(pCode.Kernal, Command.TLocateYLegacy);
            }
        }

        /// <summary>
        /// Refused when input is disabled or in direct mode. An optional literal string prompt is
        /// printed at once via TPrint, and a second string expression (or Empty when there is no
        /// comma) is pushed before TInput. Without a prompt, Empty alone is pushed. The target must
        /// be an identifier, which is lower-cased before readStringVariable, so variable names here
        /// are case-insensitive.
        /// </summary>
        private void blitzTInput()
        {
            if (!HasInput) throw new BasicException(BasicError.InputStatementNotAllowed);
            if (directMode) throw new BasicException(BasicError.IllegalDirect);

            if (currToken == Token.Value)
            {
                Value val = scanner.Value;
                // Only a literal string may serve as the prompt; a numeric literal is a syntax
                // error. A prompt that is not a literal falls through to the else branch and then
                // fails Match(Identifier).
                if (val.Type != ValueType.String) throw new BasicException(BasicError.SyntaxError);

                addInstruction(pCode.Push, val.String);
                addInstruction(pCode.Kernal, Command.TPrint);
                GetNextToken();

                if (currToken == Token.Comma)
                {
                    GetNextToken();
                    gExprString();
                }
                else
                {
                    addInstruction(pCode.Push, Value.Empty);
                }
                // A prompt must be ended by a semicolon before the variable name.
                Match(Token.Semicolon);
                GetNextToken();
            }
            else
            {
                addInstruction(pCode.Push, Value.Empty);
            }
            addInstruction(pCode.Kernal, Command.TInput);
            Match(Token.Identifier);
            string id = scanner.Identifier.ToLower();
            readStringVariable(id);
        }

        /// <summary>
        /// TPRINT CODE and TPRINT LINE branch off first. Otherwise items are compiled left to right
        /// until end of line. Semicolons only separate items, commas emit TPrintComma, a pipe emits
        /// an immediate newline, and SPC(n), TAB(n) and TAB(x,y) emit their positioning commands.
        /// </summary>
        private void blitzTPrint()
        {
            if (!HasPrint) throw new BasicException(BasicError.PrintStatementNotAllowed);

            switch (currToken)
            {
                case Token.Code:
                    blitzTPrintCode();
                    return;
                case Token.Line:
                    blitzTPrintLine();
                    return;
            }

            while (true)
            {
                if (IsEOL())
                {
                    // A closing newline is emitted unless the statement ended on a separator. For
                    // example, TPRINT "A" emits TPrint then TPrintEnter, while TPRINT "A"; emits
                    // only TPrint.
                    if (prevToken != Token.Semicolon && prevToken != Token.Comma && prevToken != Token.Pipe)
                    {
                        addInstruction(pCode.Kernal, Command.TPrintEnter);
                    }
                    break;
                }
                switch (currToken)
                {
                    case Token.Semicolon:
                        GetNextToken();
                        continue;
                    case Token.Comma:
                        addInstruction(pCode.Kernal, Command.TPrintComma);
                        GetNextToken();
                        continue;
                    case Token.Pipe:
                        addInstruction(pCode.Kernal, Command.TPrintEnter);
                        GetNextToken();
                        continue;
                    case Token.Spc:
                        GetNextToken();
                        Match(Token.OpenParen);
                        GetNextToken();
                        gExprReal();
                        Match(Token.CloseParen);
                        addInstruction(pCode.Kernal, Command.TPrintSpc);
                        GetNextToken();
                        continue;
                    case Token.Tab:
                        GetNextToken();
                        Match(Token.OpenParen);
                        GetNextToken();
                        gExprReal();
                        // A second argument inside TAB( ) switches from TPrintTab to TPrintTabXY,
                        // which takes two values.
                        if (currToken != Token.Comma)
                        {
                            Match(Token.CloseParen);
                            addInstruction(pCode.Kernal, Command.TPrintTab);
                            GetNextToken();
                            continue;
                        }
                        else
                        {
                            GetNextToken();
                            gExprReal();
                            Match(Token.CloseParen);
                            addInstruction(pCode.Kernal, Command.TPrintTabXY);
                            GetNextToken();
                        }
                        continue;
                    default:
                        {
                            // gExprValue reports the expression's type. Outside modernMode, real
                            // values go through TPrintRealLegacy, while strings, and everything in
                            // modern mode, use TPrint.
                            ValueType valType = gExprValue();
                            if (!modernMode && valType == ValueType.Real)
                            {
                                addInstruction(pCode.Kernal, Command.TPrintRealLegacy);
                            }
                            else
                            {
                                addInstruction(pCode.Kernal, Command.TPrint);
                            }
                        }
                        continue;
                }
            }
        }

        /// <summary>
        /// Builds a bit mask of the optional parts that were given. Bit 1 means an alignment value
        /// was pushed (LEFT -1, CENTER 0, RIGHT 1), bit 2 an ON expression, bit 4 INK and bit 8
        /// HIGHLIGHT. The mask is pushed last, after the string and any INK or HIGHLIGHT values.
        /// For example, TPRINT LINE CENTER "Hi" INK 3 pushes 0, "Hi", 3 and then 5.
        /// </summary>
        private void blitzTPrintLine()
        {
            GetNextToken();
            uint options = 0;
            switch (currToken)
            {
                case Token.Left:
                    addInstruction(pCode.Push, Value.MinusOne);
                    GetNextToken();
                    options |= 1;
                    break;
                case Token.Center:
                    addInstruction(pCode.Push, Value.Zero);
                    GetNextToken();
                    options |= 1;
                    break;
                case Token.Right:
                    addInstruction(pCode.Push, Value.One);
                    GetNextToken();
                    options |= 1;
                    break;
            }
            if (currToken == Token.On)
            {
                GetNextToken();
                gExprReal();
                options |= 2;
                Match(Token.Comma);
                GetNextToken();
            }
            gExprString();
            // The semicolon must come directly after the string, before INK or HIGHLIGHT, to stop
            // the trailing newline.
            bool eol = false;
            if (currToken != Token.Semicolon)
            {
                eol = true;
            }
            else
            {
                GetNextToken();
            }

            if (currToken == Token.Ink)
            {
                GetNextToken();
                gExprReal();
                options |= 4;
            }
            if (currToken == Token.Highlight)
            {
                GetNextToken();
                gExprReal();
                options |= 8;
            }
            // The mask is pushed after every optional value it describes, so it sits on top of
            // them when TPrintLine is emitted.
            addInstruction(pCode.Push, options);
            addInstruction(pCode.Kernal, Command.TPrintLine);

            if (eol)
            {
                addInstruction(pCode.Kernal, Command.TPrintEnter);
            }
        }

        /// <summary>
        /// Skips the CODE keyword, compiles one string expression for TPrintCode, and adds a
        /// newline unless a semicolon follows, consuming that semicolon.
        /// </summary>
        private void blitzTPrintCode()
        {
            GetNextToken();
            gExprString();
            addInstruction(pCode.Kernal, Command.TPrintCode);

            if (currToken != Token.Semicolon)
            {
                addInstruction(pCode.Kernal, Command.TPrintEnter);
            }
            else
            {
                GetNextToken();
            }
        }
        #endregion
    }
}

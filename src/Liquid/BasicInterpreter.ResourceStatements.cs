/*
 * Compiles the resource and graphics statements of the BASIC dialect into pcode: each method reads
 * the statement's tokens through currToken, GetNextToken and Match, pushes operand values with
 * gExprReal or gExprString, and ends with a pCode.Kernal instruction naming a Command. The
 * resource statements (bitmap, font, tileset, tilemap, shader, sound, sprite) share one shape.
 * They first compile an index expression and emit a Select command, then loop over modifier
 * keywords until EOL or a colon, and throw ValidModifierExpected if none was given. Optional
 * operands are filled with pushed defaults, so each Kernal command sees the same number of values
 * whichever form was written. The static helpers at the end turn warning and error codes into
 * display text.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Reflection.Metadata;
using System.Security.Principal;
using System.Windows.Forms;
using Point = System.Drawing.Point;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Compiles a poke of up to four fields against one first value, with empty fields allowed
        /// between commas. Each present field emits Dupe before its expression, so its Kernal
        /// command gets its own copy of the first value and the original stays on the stack for the
        /// final Discard. Trace of `5,,3`: 5 is pushed, the comma is matched, and the next token is
        /// a comma, so the tile field is skipped. The line is not at EOL, so that same comma is
        /// matched for the ink field, 3 is read, and Dupe, 3 and TPokeInk are emitted.
        /// </summary>
        private void blitzTPoke()
        {
            // The caller has already stepped past the statement keyword, so currToken is the first
            // token of the expression.
            gExprReal();
            // A comma is required after the first value even when every later field is empty.
            Match(Token.Comma);
            GetNextToken();
            // A comma right here means the tile field was left empty, and this comma is then the
            // one matched for the ink field.
            if (currToken != Token.Comma)
            {
                addInstruction(pCode.Dupe);
                gExprReal();
                addInstruction(pCode.Kernal, Command.TPokeTile);
            }
            // Only EOL ends the optional fields here; each deeper level repeats the same
            // match-comma, skip-if-empty, parse-if-present step.
            if (!IsEOL())
            {
                Match(Token.Comma);
                GetNextToken();
                if (currToken != Token.Comma)
                {
                    addInstruction(pCode.Dupe);
                    gExprReal();
                    addInstruction(pCode.Kernal, Command.TPokeInk);
                }
                if (!IsEOL())
                {
                    Match(Token.Comma);
                    GetNextToken();
                    if (currToken != Token.Comma)
                    {
                        addInstruction(pCode.Dupe);
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.TPokeHighlight);
                    }
                    if (!IsEOL())
                    {
                        Match(Token.Comma);
                        GetNextToken();
                        if (currToken != Token.Comma)
                        {
                            addInstruction(pCode.Dupe);
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.TPokeAttributes);
                        }
                    }
                }
            }
            // Removes the first value, which every Dupe above has left in place.
            addInstruction(pCode.Discard);
        }

        /// <summary>
        /// Compiles a paste with two numbers and a string, then an optional MASK keyword and an
        /// optional ALIGN pair. The stack always holds six operands for TPaste, in this order: the
        /// two numbers, the string, the mask flag and the two align values.
        /// </summary>
        private void blitzTPaste()
        {
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprString();
            // MASK takes no operand. Its presence is turned into a pushed True or False, so the
            // flag always occupies its own stack slot.
            if (currToken == Token.Mask)
            {
                addInstruction(pCode.Push, Value.True);
                GetNextToken();
            }
            else
                addInstruction(pCode.Push, Value.False);
            // When ALIGN is absent, two MinusOne pushes take the place of its two expressions and
            // keep the operand layout fixed.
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
            addInstruction(pCode.Kernal, Command.TPaste);
        }

        /// <summary>
        /// Compiles a chain of cel modifiers with no leading index, such as `RESET TRANSLATE 1,2
        /// ROTATE 45`, emitting one Kernal command per modifier in source order. Each helper starts
        /// with currToken on its keyword and returns with currToken on the token after its last
        /// operand, which is the next thing this switch looks at.
        /// </summary>
        private void blitzCel()
        {
            // Records that at least one modifier was compiled; a bare statement, or one ending
            // straight after the keyword, throws ValidModifierExpected.
            var checkOne = false;
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        // EOL and Colon end the statement without being consumed, so the caller
                        // still sees the separator.
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.Reset:
                        blitzCelReset();
                        break;

                    case Token.Translate:
                        blitzCelTranslate();
                        break;

                    case Token.Scale:
                        blitzCelScale();
                        break;

                    case Token.Rotate:
                        blitzCelRotate();
                        break;

                    case Token.Shear:
                        blitzCelShear();
                        break;

                    case Token.Blit:
                        blitzCelBlit();
                        break;

                    // Any token that is not a known modifier, including stray operands after a
                    // finished modifier, throws rather than being skipped.
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// RESET has no operands, so the command is emitted first and the only token step is past
        /// the keyword itself.
        /// </summary>
        private void blitzCelReset()
        {
            addInstruction(pCode.Kernal, Command.CelReset);
            GetNextToken();
        }

        /// <summary>
        /// Each cel helper calls GetNextToken first because it is entered with currToken still on
        /// its own keyword.
        /// </summary>
        private void blitzCelTranslate()
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.CelTranslate);
        }

        private void blitzCelScale()
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.CelScale);
        }

        private void blitzCelRotate()
        {
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.CelRotate);
        }

        private void blitzCelShear()
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.CelShear);
        }

        /// <summary>
        /// Compiles `BLIT BITMAP n [, a, b]`. When the pair after the index is left out, two Zero
        /// values are pushed, so CelBlitBitmap always receives three operands.
        /// </summary>
        private void blitzCelBlit()
        {
            GetNextToken();
            // The BITMAP keyword is required after BLIT and carries no value of its own.
            Match(Token.Bitmap);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Comma)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.Zero);
                addInstruction(pCode.Push, Value.Zero);
            }
            addInstruction(pCode.Kernal, Command.CelBlitBitmap);
        }

        /// <summary>
        /// Compiles `FRUSTUM BITMAP` followed by seven numeric expressions, plus an optional WINDOW
        /// clause of four more. It is entered already past the statement keyword, which is why it
        /// starts with Match rather than GetNextToken. The command chosen depends on the form:
        /// ViewFrustumWindow takes eleven operands and ViewFrustum takes seven.
        /// </summary>
        private void blitzView()
        {
            Match(Token.Frustum);
            GetNextToken();
            Match(Token.Bitmap);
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
            // Without WINDOW nothing is pushed for the window values, so the two commands differ
            // in operand count and are not padded to match.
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
                addInstruction(pCode.Kernal, Command.ViewFrustumWindow);
            }
            else
                addInstruction(pCode.Kernal, Command.ViewFrustum);
        }

        /// <summary>
        /// Compiles `BITMAP` followed by a string and an optional second string. When the second
        /// string is left out, Value.Empty is pushed, so FilterBitmap always gets two string
        /// operands.
        /// </summary>
        private void blitzFilter()
        {
            Match(Token.Bitmap);
            GetNextToken();
            gExprString();
            if (currToken == Token.Comma)
            {
                GetNextToken();
                gExprString();
            }
            else
            {
                addInstruction(pCode.Push, Value.Empty);
            }
            addInstruction(pCode.Kernal, Command.FilterBitmap);
        }

        /// <summary>
        /// Compiles a bitmap statement: an index, then one or more modifiers on the same line.
        /// BitmapSelect is emitted once before any modifier, so every modifier command in the pcode
        /// follows it. Several modifiers may be chained, for example a LOAD followed by RESCALE,
        /// and each one adds its own Kernal command in order.
        /// </summary>
        private void blitzBitmap()
        {
            // Set after the first modifier; reaching EOL or Colon while still false throws
            // ValidModifierExpected.
            var checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.BitmapSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.New:
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.BitmapNew);
                        break;

                    // TEXTURE takes one string and an optional second one. Value.Empty fills the
                    // slot when the second is absent, so BitmapTexture always gets two strings.
                    case Token.Texture:
                        GetNextToken();
                        gExprString();
                        if(currToken == Token.Comma)
                        {
                            GetNextToken();
                            gExprString();
                        }
                        else
                            addInstruction(pCode.Push, Value.Empty);
                        addInstruction(pCode.Kernal, Command.BitmapTexture);
                        break;

                    // COPY must be followed by the BITMAP keyword and then the index of the
                    // source.
                    case Token.Copy:
                        GetNextToken();
                        Match(Token.Bitmap);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.BitmapCopyBitmap);
                        break;

                    // LOAD has three forms. `LOAD SHEET s STRIP t` emits BitmapLoadSheetStrip with
                    // two strings, `LOAD SHEET s` emits BitmapLoadSheet with one, and `LOAD s`
                    // emits BitmapLoad with one. SHEET is checked before any expression is parsed,
                    // because it is a keyword and not part of the string.
                    case Token.Load:
                        GetNextToken();
                        if (currToken == Token.Sheet)
                        {
                            GetNextToken();
                            gExprString();
                            if (currToken == Token.Strip)
                            {
                                GetNextToken();
                                gExprString();
                                addInstruction(pCode.Kernal, Command.BitmapLoadSheetStrip);
                            }
                            else
                            {
                                addInstruction(pCode.Kernal, Command.BitmapLoadSheet);
                            }
                        }
                        else
                        {
                            gExprString();
                            addInstruction(pCode.Kernal, Command.BitmapLoad);
                        }
                        break;

                    case Token.Save:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.BitmapSave);
                        break;

                    // One value emits BitmapRescale and two values emit BitmapRescaleBoth. The
                    // operand count differs between the two commands and is not padded.
                    case Token.Rescale:
                        GetNextToken();
                        gExprReal();
                        if (currToken == Token.Comma)
                        {
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.BitmapRescaleBoth);
                        }
                        else
                        {
                            addInstruction(pCode.Kernal, Command.BitmapRescale);
                        }
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.BitmapFree);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a font statement: an index, FontSelect, then one or more LOAD or FREE
        /// modifiers. LOAD needs both a string and a number separated by a comma; neither of them
        /// can be left out.
        /// </summary>
        private void blitzFont()
        {
            bool checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.FontSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.Load:
                        GetNextToken();
                        gExprString();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.FontLoad);
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.FontFree);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a tileset statement: an index, TilesetSelect, then modifiers. Unlike the other
        /// resource methods, its NEW and MAP forms are chosen by the int value that the expression
        /// parser returns, not only by keywords.
        /// </summary>
        public void blitzTileset()
        {
            bool checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.TilesetSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.New:
                        GetNextToken();
                        // The int value of gExpr(0) picks the NEW form. When it is zero, a comma
                        // and a number must follow, and two more numbers are optional. Any other
                        // value emits TilesetNewKey with no further operands.
                        if ((int)gExpr(0) == 0)
                        {
                            Match(Token.Comma);
                            GetNextToken();
                            gExprReal();
                            // `NEW e, a` emits TilesetNew. `NEW e, a, b` pushes Zero for the
                            // missing last value and emits TilesetNewExt. `NEW e, a, b, c` emits
                            // TilesetNewExt with all four values.
                            if (currToken == Token.Comma)
                            {
                                GetNextToken();
                                gExprReal();
                                if (currToken == Token.Comma)
                                {
                                    GetNextToken();
                                    gExprReal();
                                }
                                else
                                    addInstruction(pCode.Push, Value.Zero);
                                addInstruction(pCode.Kernal, Command.TilesetNewExt);
                            }
                            else
                                addInstruction(pCode.Kernal, Command.TilesetNew);
                        }
                        else
                            addInstruction(pCode.Kernal, Command.TilesetNewKey);
                        break;

                    // COPY must be followed by the TILESET keyword and then the index of the
                    // source.
                    case Token.Copy:
                        GetNextToken();
                        Match(Token.Tileset);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.TilesetCopyTileset);
                        break;

                    case Token.Load:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.TilesetLoad);
                        break;

                    case Token.Save:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.TilesetSave);
                        break;

                    // MAP has three forms. `MAP ALL` has no operands. When gExprValue returns
                    // zero, an optional comma and number follow, with One pushed if the number is
                    // absent, then `TO` and a number, giving TilesetMapChar. Any other return
                    // value goes straight to `TO` and a number, giving TilesetMapChars.
                    case Token.Map:
                        GetNextToken();
                        if (currToken == Token.All)
                        {
                            GetNextToken();
                            addInstruction(pCode.Kernal, Command.TilesetMapAll);
                        }
                        else if ((int)gExprValue() == 0)
                        {
                            if (currToken == Token.Comma)
                            {
                                GetNextToken();
                                gExprReal();
                            }
                            else
                                addInstruction(pCode.Push, Value.One);
                            Match(Token.To);
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.TilesetMapChar);
                        }
                        else
                        {
                            Match(Token.To);
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.TilesetMapChars);
                        }
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.TilesetFree);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a tilemap statement: an index, TilemapSelect, then one or more modifiers. NEW
        /// and LOAD each have a short and an extended form that choose different Kernal commands
        /// rather than padding with defaults.
        /// </summary>
        public void blitzTilemap()
        {
            bool checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.TilemapSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.New:
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        // A third value after NEW switches to TilemapNewExt; otherwise TilemapNew
                        // is emitted with two operands.
                        if(currToken == Token.Comma)
                        {
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.TilemapNewExt);
                        }
                        else
                            addInstruction(pCode.Kernal, Command.TilemapNew);
                        break;

                    // SET must be followed by the TILESET keyword and a tileset index.
                    case Token.Set:
                        GetNextToken();
                        Match(Token.Tileset);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.TilemapSetTileset);
                        break;

                    case Token.Copy:
                        GetNextToken();
                        Match(Token.Tilemap);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.TilemapCopyTilemap);
                        break;

                    // A comma and a number after the file string select TilemapLoadExt; without
                    // them TilemapLoad gets only the string.
                    case Token.Load:
                        GetNextToken();
                        gExprString();
                        if (currToken == Token.Comma) {
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.TilemapLoadExt);
                        }
                        else
                            addInstruction(pCode.Kernal, Command.TilemapLoad);
                        break;

                    case Token.Save:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.TilemapSave);
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.TilemapFree);
                        break;


                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a shader statement: an index, ShaderSelect, then LOAD with one string or FREE,
        /// repeated until EOL or a colon.
        /// </summary>
        private void blitzShader()
        {
            bool checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.ShaderSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.Load:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.ShaderLoad);
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.ShaderFree);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a sound statement: an index, SoundSelect, then one or more modifiers. Only LOAD
        /// and VOLUME take an operand; PLAY, PAUSE, RESUME, STOP and FREE each emit their command
        /// after stepping past the keyword.
        /// </summary>
        private void blitzSound()
        {
            bool checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.SoundSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.Load:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.SoundLoad);
                        break;

                    case Token.Play:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SoundPlay);
                        break;

                    case Token.Pause:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SoundPause);
                        break;

                    case Token.Resume:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SoundResume);
                        break;

                    case Token.Stop:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SoundStop);
                        break;

                    case Token.Volume:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SoundVolume);
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SoundFree);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a voice statement. Unlike the other resource statements it has no leading
        /// index: SELECT takes a string instead, and modifiers may appear in any order and be
        /// repeated.
        /// </summary>
        private void blitzVoice()
        {
            var checkOne = false;
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    case Token.Select:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.VoiceSelect);
                        break;

                    case Token.Say:
                        GetNextToken();
                        // ASYNC is an optional keyword before the string; it is remembered here so
                        // that the same string parse can lead to either VoiceSay or VoiceSayAsync.
                        var checkAsync = currToken == Token.Async;
                        if(checkAsync)
                            GetNextToken();
                        gExprString();
                        if(!checkAsync)
                            addInstruction(pCode.Kernal, Command.VoiceSay);
                        else
                            addInstruction(pCode.Kernal, Command.VoiceSayAsync);
                        break;

                    case Token.Volume:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.VoiceVolume);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Compiles a sprite statement: an index, SpriteSelect, then any number of chained
        /// modifiers, each emitting its own Kernal command in source order. Several modifiers have
        /// a plain form and a TO form. The TO form takes one more operand and emits a different
        /// command, for example `ROTATE a` gives SpriteRotate while `ROTATE TO a, b` gives
        /// SpriteRotateTo.
        /// </summary>
        private void blitzSprite()
        {
            bool checkOne = false;
            gExprReal();
            addInstruction(pCode.Kernal, Command.SpriteSelect);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!checkOne)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;

                    // BIND needs BITMAP or TILEMAP next. Any other token throws SyntaxError here,
                    // not ValidModifierExpected.
                    case Token.Bind:
                        GetNextToken();
                        switch (currToken)
                        {
                            case Token.Bitmap:
                                GetNextToken();
                                gExprReal();
                                addInstruction(pCode.Kernal, Command.SpriteBindBitmap);
                                break;

                            case Token.Tilemap:
                                GetNextToken();
                                gExprReal();
                                addInstruction(pCode.Kernal, Command.SpriteBindTilemap);
                                break;

                            default:
                                throw new BasicException(BasicError.SyntaxError);
                        }
                        break;

                    // `SET SHADER OFF` emits SpriteSetShaderOff with no operand; any other token
                    // after SHADER is parsed as the shader index.
                    case Token.Set:
                        GetNextToken();
                        Match(Token.Shader);
                        GetNextToken();
                        if (currToken == Token.Off)
                        {
                            GetNextToken();
                            addInstruction(pCode.Kernal, Command.SpriteSetShaderOff);
                        }
                        else
                        {
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.SpriteSetShader);
                        }
                        break;

                    // `SELECT ALL` takes no operand; otherwise a string follows and
                    // SpriteSelectSub is emitted.
                    case Token.Select:
                        GetNextToken();
                        if (currToken == Token.All)
                        {
                            GetNextToken();
                            addInstruction(pCode.Kernal, Command.SpriteSelectAll);
                        }
                        else
                        {
                            gExprString();
                            addInstruction(pCode.Kernal, Command.SpriteSelectSub);
                        }
                        break;

                    case Token.Show:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteShow);
                        break;

                    case Token.Hide:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteHide);
                        break;

                    case Token.Priority:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpritePriority);
                        break;

                    case Token.Tag:
                        GetNextToken();
                        gExprString();
                        addInstruction(pCode.Kernal, Command.SpriteTag);
                        break;

                    case Token.Center:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteCenter);
                        break;

                    case Token.Stretch:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteStretch);
                        break;

                    case Token.Fill:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteFill);
                        break;

                    case Token.Fit:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteFit);
                        break;

                    case Token.Tile:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteTile);
                        break;

                    case Token.Anchor:
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpriteAnchor);
                        break;

                    case Token.XYStep:
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpriteXYStep);
                        break;

                    case Token.XYSize:
                        GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpriteXYSize);
                        break;

                    // MOVE has four forms. `MOVE TO a,b,c` emits SpriteMoveTo. `MOVE RELATIVE TO
                    // a,b,c` emits SpriteMoveRelativeTo. `MOVE RELATIVE a,b` emits
                    // SpriteMoveRelative. `MOVE a,b` emits SpriteMove.
                    case Token.Move:
                        GetNextToken();
                        switch (currToken)
                        {
                            case Token.To:
                                GetNextToken();
                                gExprReal();
                                Match(Token.Comma);
                                GetNextToken();
                                gExprReal();
                                Match(Token.Comma);
                                GetNextToken();
                                gExprReal();
                                addInstruction(pCode.Kernal, Command.SpriteMoveTo);
                                break;

                            case Token.Relative:
                                GetNextToken();
                                if(currToken == Token.To)
                                {
                                    GetNextToken();
                                    gExprReal();
                                    Match(Token.Comma);
                                    GetNextToken();
                                    gExprReal();
                                    Match(Token.Comma);
                                    GetNextToken();
                                    gExprReal();
                                    addInstruction(pCode.Kernal, Command.SpriteMoveRelativeTo);
                                }
                                else
                                {
                                    gExprReal();
                                    Match(Token.Comma);
                                    GetNextToken();
                                    gExprReal();
                                    addInstruction(pCode.Kernal, Command.SpriteMoveRelative);
                                }
                                break;

                            // No keyword is consumed here, because currToken is already the first
                            // token of the x expression.
                            default:
                                gExprReal();
                                Match(Token.Comma);
                                GetNextToken();
                                gExprReal();
                                addInstruction(pCode.Kernal, Command.SpriteMove);
                                break;
                        }
                        break;

                    // Whether TO was present is recorded before the shared two-value parse. `SCALE
                    // a,b` emits SpriteScale, and `SCALE TO a,b,c` needs a third value and emits
                    // SpriteScaleTo.
                    case Token.Scale:
                        GetNextToken();
                        var checkTo = currToken == Token.To;
                        if (checkTo)
                            GetNextToken();
                        gExprReal();
                        Match(Token.Comma);
                        GetNextToken();
                        gExprReal();
                        if (!checkTo) {
                            addInstruction(pCode.Kernal, Command.SpriteScale);
                        }
                        else
                        {
                            Match(Token.Comma);
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.SpriteScaleTo);
                        }
                        break;

                    case Token.Rotate:
                        GetNextToken();
                        var checkTo2 = currToken == Token.To;
                        if (checkTo2)
                            GetNextToken();
                        gExprReal();
                        if (!checkTo2)
                        {
                            addInstruction(pCode.Kernal, Command.SpriteRotate);
                        }
                        else
                        {
                            Match(Token.Comma);
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.SpriteRotateTo);
                        }
                        break;

                    // Same plain/TO split as ROTATE: `TINT a` emits SpriteTint with one operand,
                    // and `TINT TO a,b` emits SpriteTintTo with two.
                    case Token.Tint:
                        GetNextToken();
                        var checkTo3 = currToken == Token.To;
                        if (checkTo3)
                            GetNextToken();
                        gExprReal();
                        if (!checkTo3)
                        {
                            addInstruction(pCode.Kernal, Command.SpriteTint);
                        }
                        else
                        {
                            Match(Token.Comma);
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.SpriteTintTo);
                        }
                        break;

                    case Token.Mirror:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpriteMirror);
                        break;

                    case Token.Flip:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpriteFlip);
                        break;

                    case Token.Border:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.SpriteBorder);
                        break;

                    // Either part of CIRCLE may be left out. `CIRCLE 3` emits only SpriteCircle,
                    // `CIRCLE ,5` emits only SpriteCircleColor, and `CIRCLE 3,5` emits both, in
                    // that order.
                    case Token.Circle:
                        GetNextToken();
                        if (currToken != Token.Comma)
                        {
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.SpriteCircle);
                        }
                        // The comma is re-checked after the first part, so a color can follow a
                        // radius or stand alone after a leading comma.
                        if (currToken == Token.Comma)
                        {
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.SpriteCircleColor);
                        }
                        break;

                    case Token.Free:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.SpriteFree);
                        break;

                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                checkOne = true;
            }
        }

        /// <summary>
        /// Builds display text for a warning: "None" for BasicWarning.None, otherwise the template
        /// plus " warning", with any `*` in the template filled in. With no data, `* ` is removed.
        /// With data, each `*` becomes the data in double quotes. Example: a template "Missing *"
        /// becomes "Missing * warning", then "Missing warning" with no data, or `Missing "X"
        /// warning` with data X.
        /// </summary>
        public static string GetWarningText(BasicWarning warning, string data = "")
        {
            if(warning == BasicWarning.None)
                return "None";
            // The suffix is added before the replacement, so a `*` at the end of a template is
            // followed by a space and is removed by the `* ` replacement when data is empty.
            var warningText = getWarningText(warning) + " warning";
            if (data == "")
                warningText = warningText.Replace("* ", "");
            else
                warningText = warningText.Replace("*", "\"" + data + "\"");
            return warningText;
        }

        /// <summary>
        /// Maps a warning code to its text template. The two templates listed contain no `*`, so
        /// the data argument leaves their text unchanged; any other code returns "Unknown".
        /// </summary>
        private static string getWarningText(BasicWarning warning)
        {
            switch (warning)
            {
                case BasicWarning.RedoFromStart:
                    return "Redo From Start";

                case BasicWarning.ExtraIgnored:
                    return "Extra Ignored";

                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Builds display text for an error in the same way as GetWarningText: "None" for
        /// BasicError.None, otherwise the template from getErrorText plus " error". With no data,
        /// `* ` is removed; with data, each `*` becomes the data in double quotes.
        /// </summary>
        public static string GetErrorText(BasicError error, string data = "")
        {
            if (error == BasicError.None)
                return "None";
            var errorText = getErrorText(error) + " error";
            if (data == "")
                errorText = errorText.Replace("* ", "");
            else
                errorText = errorText.Replace("*", "\"" + data + "\"");
            return errorText;
        }
    }
}

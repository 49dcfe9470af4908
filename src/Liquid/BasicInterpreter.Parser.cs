/*
 * Forms the core of the recursive-descent parser. parseBlock repeatedly calls parseStatement until
 * EOP. parseStatement consumes a statement's leading token and hands off to a blitz handler, which
 * parses the rest of the statement and emits instructions. Tokens that close an enclosing
 * construct (ELSE, CASE, WEND, LOOP, NEXT and some END forms) make parseStatement return true, so
 * the handler that opened the block regains control. Legacy line numbers and modern "name:" labels
 * are registered as jump targets and restore points under the key currFunction + ":" + name.
 */
using System.Diagnostics;

using Value = BrivoZo.Liquid.Value;

namespace BrivoZo.Liquid;

public partial class BasicInterpreter
{

    // -----------------------------------------------------------------------------------------------------------------
    // 
    // SCOPE
    // 
    // -----------------------------------------------------------------------------------------------------------------
    private void beginScope()
    {
    }

    private void parseBlock()
    {
        // Advances onto the first token, then parses statements and skips any run of EOL tokens
        // between them.
        GetNextToken();
        while (currToken != Token.EOP)
        {
            // A true result means a block-closing token was reached, so control goes back to the
            // construct that called parseBlock.
            if (parseStatement())
            {
                return; // in case we run into Next or Wend or Loop
            }

            while (IsEOL())
            {
                GetNextToken();
            }
        }
    }

    private void endScope()
    {
    }

    private bool parseStatement()
    {
        // Handle empty lines and line numbers
        if (IsEOL())
        {
            GetNextToken();
            return false;
        }

        // In legacy mode, a leading integer is a line number and becomes a target and restore
        // point, for example "main:100". A line holding only a number ends here.
        if (!modernMode && currToken == Token.Value)
        {
            FatToken token = scanner.GetFatToken();
            if (!token.IsInt)
            {
                throw new BasicException(BasicError.SyntaxError);
            }
            string lineString = token.Lexeme;

            addTarget(currFunction + ":" + lineString, 0);
            addRestorePoint(currFunction + ":" + lineString);
            GetNextToken();
            if (IsEOL())
            {
                return false;
            }
        }

        updateMeta();

        Token token2 = currToken;
        // Any statement other than SHARE clears isShareAllowed. SHARE is therefore accepted only
        // in an unbroken run of SHARE statements after whatever sets the flag.
        if (token2 != Token.Share) isShareAllowed = false;

        // The leading token is consumed here, so each handler starts on its first argument, and
        // the terminator cases below test the token after the keyword.
        GetNextToken();
        switch (token2)
        {
            case Token.Assert: blitzAssert(); break;

            case Token.Trace: blitzTrace(); break;
            case Token.Track: blitzTrack(); break;
            case Token.Breakpoint: blitzBreakpoint(); break;
            case Token.Break: blitzBreak(); break;

            case Token.Clr: blitzClr(); break;
            case Token.Const: blitzConst(); break;
            case Token.Let: blitzLet(); break;
            case Token.Dim: blitzDim(); break;
            case Token.ReDim: blitzReDim(); break;

            case Token.Goto: blitzGoto(); break;
            case Token.Gosub: blitzGosub(); break;
            case Token.Return: blitzReturn(); break;
            case Token.On: blitzOn(); break;

            case Token.If: blitzIf(); break;
            case Token.Else: return true; // stop and return to blitzIf

            case Token.Select: blitzSelect(); break;
            case Token.Case: return true; // stop and return to blitzSelect

            case Token.While: blitzWhile(); break;
            case Token.Wend: return true; // stop and return to blitzWhile

            case Token.Do: blitzDo(); break;
            case Token.Loop: return true; // stop and return to blitzDo

            // After a FOR statement, a trailing comma is passed back to the caller as a block end
            // instead of continuing.
            case Token.For: blitzFor(); if (currToken == Token.Comma) return true; break; // afterBlock, stop and return to blitzFor
            case Token.Next: return true; // stop and return to blitzFor

            case Token.Continue: blitzContinue(); break;
            case Token.Exit: blitzExit(); break;

            case Token.Restore: blitzRestore(); break;
            case Token.Data: blitzData(); break;
            case Token.Read: blitzRead(); break;
            case Token.Swap: blitzSwap(); break;
            case Token.Sort: blitzSort(); break;

            case Token.Beep: blitzBeep(); break;
            case Token.Pause: blitzPause(); break;
            case Token.Sleep: blitzSleep(); break;

            case Token.Randomize: blitzRandomize(); break;

            case Token.Chain: blitzChain(); break;
            case Token.Nest: blitzNest(); break;

            case Token.Stop: blitzStop(); break;
            case Token.End:
                // END followed by IF, SELECT, FUNCTION, FIBER or WHEN closes a block; END with
                // anything else is the END statement.
                if (currToken == Token.If || currToken == Token.Select || currToken == Token.Function || currToken == Token.Fiber || currToken == Token.When)
                {
                    return true;
                }
                blitzEnd();
                break;

            case Token.Cls: blitzCls(); break;
            case Token.Auto: blitzAutoScroll(); break;
            case Token.Locate: blitzLocate(); break;
            case Token.Get: blitzGet(); break;
            case Token.GetKey: blitzGetKey(); break;
            case Token.Input: blitzInput(); break;
            case Token.Print: blitzPrint(); break;

            case Token.Zone: blitzZone(); break;

            case Token.Border: blitzBorder(); break;
            case Token.Background: blitzBackground(); break;
            case Token.Ink: blitzInk(); break;
            case Token.Highlight: blitzHighlight(); break;
            case Token.Blink: blitzBlink(); break;
            case Token.Bold: blitzBold(); break;
            case Token.Underline: blitzUnderline(); break;
            case Token.Cursor: blitzCursor(); break;

            case Token.Type: blitzType(); break;
            case Token.Array: blitzArray(); break;
            case Token.Mat: blitzMat(); break;

            case Token.Def: blitzDef(); break;
            case Token.Function: blitzFunction(); break;
            case Token.Share:
                if (isShareAllowed)
                {
                    blitzShare();
                }
                else
                {
                    throw new BasicException(BasicError.SyntaxError);
                }
                break;
            case Token.Call: blitzCall(); break;

            case Token.Fiber: blitzFiber(); break;
            case Token.Start: blitzStart(); break;
            case Token.Yield: blitzYield(); break;
            case Token.Resume: blitzResume(); break;

            case Token.Error: blitzError(); break;
            case Token.Trap: blitzTrap(); break;
            case Token.When: blitzWhen(); break;

            case Token.Timer: blitzTimer(); break;

            case Token.Open: blitzOpen(); break;
            case Token.Seek: blitzSeek(); break;
            case Token.Write: blitzWriteHash(); break;
            case Token.Close: blitzClose(); break;

            case Token.File: blitzFile(); break;
            case Token.ChDir: blitzChDir(); break;
            case Token.MkDir: blitzMkDir(); break;
            case Token.RmDir: blitzRmDir(); break;

            case Token.Db: blitzDatabase(); break;

            case Token.Chat: blitzChat(); break;

            case Token.Chatbot: blitzChatbot(); break;
            case Token.Code: blitzCode(); break;

            case Token.Draw: blitzDraw(); break;

            case Token.Clear: blitzClear(); break;
            case Token.Screen: blitzScreen(); break;
            case Token.Target: blitzTarget(); break;

            case Token.Single: blitzSingle(); break;
            case Token.Double: blitzDouble(); break;

            case Token.Shift: blitzShift(); break;
            case Token.Roll: blitzRoll(); break;
            case Token.Scroll: blitzScroll(); break;
            case Token.Clip: blitzClip(); break;

            case Token.Pixel: blitzPixel(); break;
            case Token.Set: blitzSet(); break;
            case Token.Poke: blitzPoke(); break;

            case Token.Plot: blitzPlot(); break;
            case Token.HLine: blitzHLine(); break;
            case Token.VLine: blitzVLine(); break;
            case Token.Line: blitzLine(); break;

            case Token.Brush: blitzBrush(); break;
            case Token.Fill: blitzFill(); break;
            case Token.Strip: blitzStrip(); break;

            case Token.Rect: blitzRect(); break;
            case Token.Area: blitzArea(); break;
            case Token.Circle: blitzCircle(); break;
            case Token.Ellipse: blitzEllipse(); break;
            case Token.Arc: blitzArc(); break;
            case Token.Radial: blitzRadial(); break;
            case Token.Slice: blitzSlice(); break;
            case Token.Bezier: blitzBezier(); break;

            case Token.Flood: blitzFlood(); break;
            case Token.Text: blitzText(); break;

            case Token.Paste: blitzPaste(); break;
            case Token.Blit: blitzBlit(); break;
            case Token.Smooth: blitzSmooth(); break;

            case Token.Palette: blitzPalette(); break;
            case Token.Copy: blitzCopy(); break;
            case Token.Custom: blitzCustom(); break;
            case Token.Put: blitzPut(); break;

            case Token.TBackground: blitzTBackground(); break;
            case Token.TMirror: blitzTMirror(); break;
            case Token.TFlip: blitzTFlip(); break;
            case Token.TRotate: blitzTRotate(); break;

            case Token.TCls: blitzTCls(); break;
            case Token.TLocate: blitzTLocate(); break;
            case Token.TPrint: blitzTPrint(); break;
            case Token.TInput: blitzTInput(); break;
            case Token.TPoke: blitzTPoke(); break;
            case Token.TPaste: blitzTPaste(); break;

            case Token.Cel: blitzCel(); break;
            case Token.View: blitzView(); break;
            case Token.Filter: blitzFilter(); break;

            case Token.Bitmap: blitzBitmap(); break;
            case Token.Font: blitzFont(); break;
            case Token.Tileset: blitzTileset(); break;
            case Token.Tilemap: blitzTilemap(); break;
            case Token.Shader: blitzShader(); break;
            case Token.Sound: blitzSound(); break;
            case Token.Voice: blitzVoice(); break;
            case Token.Sprite: blitzSprite(); break;

            case Token.Identifier:
                // The name is lower-cased before lookup, so function, fiber and label names are
                // matched without regard to case.
                string identifier = scanner.Identifier.ToLower();
                if (currToken == Token.Equal)
                {
                    blitzLet();
                }
                else if (currToken == Token.OpenParen)
                {
                    // "name(" is a call only when name is a known function or fiber; otherwise it
                    // is treated as an assignment target, such as an array element.
                    if (functions.ContainsKey(identifier) || fibers.ContainsKey(identifier))
                    {
                        blitzCall();
                    }
                    else
                    {
                        blitzLet();
                    }
                }
                else if (modernMode && currToken == Token.Colon)
                {
                    // A "name:" label is accepted only in modern mode and is registered with -1,
                    // where legacy line numbers use 0.
                    addTarget(currFunction + ":" + identifier, -1);
                    addRestorePoint(currFunction + ":" + identifier);
                }
                else
                {
                    throw new BasicException(BasicError.SyntaxError);
                }
                break;
            default: throw new BasicException(BasicError.SyntaxError);

        }
        // Every statement, including those handled above, must leave the parser at EOL; any
        // leftover token raises EndOfLineExpected.
        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        return false;
    }

    private void blitzAssert()
    {
        // Compiles a real-valued expression, then emits the kernel Assert command to act on it at
        // run time.
        gExprReal();
        addInstruction(pCode.Kernal, Command.Assert);
    }
    private void blitzTrace()
    {
        // Parses an on or off argument, then emits the kernel Trace command.
        gOnOff();
        addInstruction(pCode.Kernal, Command.Trace);
    }
}


/*
 * Converts BASIC source text into a flat list of FatToken records in a single pass run by the
 * constructor, then hands those records out through a movable read cursor. worker walks the
 * characters and recognizes line numbers, numbers, words and keywords, string, hex and binary
 * literals, delimiters, operators and line ends. It stops at the first malformed token and records
 * that failure in Error. Remarks are kept out of the token stream and collected in Comments along
 * with their line and column. GetToken advances the cursor and fills TokenMarker, Identifier and
 * Value; GetFatToken, GetLineNumber and GetLinePosition read records back by token index, and Goto
 * moves the cursor so tokens can be read again. The interpreter's ModernMode flag decides whether
 * line numbers become tokens and whether a leading '.' starts a number.
 */
namespace BrivoZo.Liquid
{
    // the scanner tokenizes the source code into basic tokens that the parser can iterate over

    public class Scanner
    {
        /// <summary>
        /// Consulted only for its ModernMode flag, which is read while scanning to decide how line
        /// numbers and a leading '.' are treated.
        /// </summary>
        private readonly BasicInterpreter                             basicInterpreter;
        /// <summary>
        /// Read cursor into fatTokens, counted in tokens rather than characters. GetToken returns
        /// the token at this index and then moves it forward by one, and Goto can set it anywhere.
        /// </summary>
        private          int                                          sourceMarker;
        /// <summary>
        /// The BASIC line number of the most recent line that began with digits. Lines without one
        /// keep the previous value, and it stays at 0 until the first numbered line.
        /// </summary>
        private          int                                          workerLineNumber;
        /// <summary>
        /// Column of the character being scanned. It is reset to 0 at the first non-whitespace
        /// character of each line and stepped back together with indexOne whenever a character is
        /// un-read.
        /// </summary>
        private          int                                          workerLinePosition;
        /// <summary>
        /// One entry per REM or apostrophe remark: the BASIC line number, the column where the
        /// remark starts, and the remark text up to but not including the newline.
        /// </summary>
        private          List<Tuple<int, int, string>>                comments;
        /// <summary>
        /// First scanning failure, or BasicError.None. Once it is set, worker appends an Unknown
        /// token and returns, so at most one error is recorded.
        /// </summary>
        private          BasicError                                   error;

        /// <summary>
        /// Final values left by the constructor's scan; after an error they describe where scanning
        /// stopped.
        /// </summary>
        public           int                                          WorkerLineNumber      => workerLineNumber;
        public           int                                          WorkerLinePosition    => workerLinePosition;
        public           List<Tuple<int, int, string>>                Comments              => comments;
        public           BasicError                                   Error                 => error;

        // results of the scan
        public           int                                          TokenMarker           { get; set; }
        /// <summary>
        /// Lower-cased name from the last Identifier token returned by GetToken, or an empty string
        /// when the last Value token was read. Keyword and punctuation tokens leave it as it was.
        /// </summary>
        public           string                                       Identifier            { get; set; }
        /// <summary>
        /// Payload of the last Value token read. An Identifier resets it to the default Value and
        /// other tokens leave it unchanged, so it reflects the current token only right after
        /// GetToken returns Token.Value.
        /// </summary>
        public           Value                                        Value                 { get; set; }

        // fat token stream
        private          List<FatToken>                               fatTokens;

        // scan the source code
        public Scanner(BasicInterpreter basicInterpreter, string code)
        {
            this.basicInterpreter        = basicInterpreter;
            fatTokens                    = new List<FatToken>();
            sourceMarker                 = 0;
            comments                     = new List<Tuple<int, int, string>>();
            error                        = BasicError.None;
            // The whole source is tokenized here, up front. On a scan error the list ends with an
            // Unknown token instead of covering the rest of the text.
            worker(code);

            // always terminate the token stream
            fatTokens.Add(new FatToken{ Token = Token.EOP });
            // Two terminators rather than one: a reader that fetches one token past the first EOP
            // still lands on EOP instead of indexing beyond the list. Every list, even one cut
            // short by an error, ends this way.
            fatTokens.Add(new FatToken{ Token = Token.EOP });
        }

        /// <summary>
        /// Only '\n' ends a line. A '\r' from CRLF text is skipped as whitespace, so both
        /// line-ending styles produce a single EOL.
        /// </summary>
        bool isEOL(int c)                { return (c == '\n'); }
        bool isWhitespace(int c)         { return (c == ' ' || c == '\r' || c == '\t'); }
        bool isNumeric(int c)            { return (c >= '0' && c <= '9'); }
        /// <summary>
        /// ASCII letters only; an accented or other non-ASCII letter falls through to the final
        /// else and raises a SyntaxError.
        /// </summary>
        bool isAlpha(int c)              { return ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')); }
        /// <summary>
        /// The apostrophe is grouped here so a remark starting with it reaches the delimiter
        /// branch, which treats it as a comment rather than as a token.
        /// </summary>
        bool isDelimiter(int c)          { return (c == '\'' || c == '.' || c == ',' || c == '!' || c == '|' || c == '#' || c == ':' || c == ';' || c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}'); }
        /// <summary>
        /// '?' is listed so it is scanned like an operator and turned into a Print token.
        /// </summary>
        bool isOperator(int c)           { return (c == '+' || c == '-' || c == '*' || c == '/' || c == '<' || c == '=' || c == '>' || c == '^' || c == '?'); }

        // extract next token from scanned stream

        public Token GetToken()
        {
            // TokenMarker is captured before the cursor moves, so it holds the index of the token
            // being returned; GetFatToken uses it to reach back to that token.
            TokenMarker                  = sourceMarker;
            // The index is used as is. The two trailing EOP tokens let a cursor that has reached
            // the first EOP take one more read before it would run off the list.
            FatToken fatToken                 = fatTokens[sourceMarker++];
            Token token                  = fatToken.Token;

            // Only Identifier and Value tokens update the Identifier and Value properties; every
            // other token returns without touching them.
            switch(token)
            {
            case Token.Identifier:
                // Lexeme is the lower-cased word, so identifiers compare case-insensitively: Score
                // and SCORE both yield score.
                Identifier = fatToken.Lexeme;
                Value      = default(Value);
                break;
            case Token.Value:
                Identifier = "";
                Value      = fatToken.Value;
                break;
            }

            return token;
        }

        public FatToken GetFatToken()
        {
            // Returns the record for the token most recently handed out by GetToken, because
            // TokenMarker holds that token's index. Before any GetToken call it is 0, the first
            // token.
            return fatTokens[TokenMarker];
        }

        public int GetLineNumber(int index)
        {
            // The index is a token index such as TokenMarker, not a character offset in the
            // source.
            return fatTokens[index].LineNumber;
        }

        public int GetLinePosition(int index)
        {
            return fatTokens[index].LinePosition;
        }

        public void Goto(int marker)
        {
            // The next GetToken returns the token at marker, so passing back a saved TokenMarker
            // makes that token be read again. The value is not checked against the list length.
            sourceMarker = marker;
        }

        // scan the basic source code into tokens ==========================================================================================================================================================================================================================================================================

        void worker(string code)
        {
            // indexOne is the offset of the next character to read and indexTwo the number still
            // unread. Each read increments the first and decrements the second, and every un-read
            // reverses both, so the loop ends when the text is used up.
            int indexOne                = 0;
            int indexTwo                = code.Length;
            // Holds the character just read. At each branch test below it equals code[indexOne -
            // 1] and is already counted as consumed.
            int c                       = 0;
            // markLeft and markRight bound the token being sliced: Substring(markLeft, markRight -
            // markLeft) takes the characters from markLeft up to but not including markRight.
            int markLeft                = 0;
            int markRight               = 0;
            string text                 = "";
            string lexeme               = "";
            string comment              = "";

            Token token                 = Token.None;

            // True while no token has been produced on the current line, so the first non-blank
            // character can be checked for a line number. It starts true for the first line and is
            // set again after each line end or remark.
            bool isLine                 = true;
            workerLineNumber            = 0;
            workerLinePosition          = 1;
            // Start column of the token being built. Every branch copies workerLinePosition into
            // it first and stores it as the token's LinePosition.
            int basicLineNumberPosition = 1;

            // Each pass consumes one character and emits the tokens that start there; line
            // numbers, words, literals and remarks consume several characters at once. Branches
            // that read one character too far un-read it so the next pass sees it again.
            while(indexTwo > 0)
            {
                // extract next character
                c                = code[indexOne++];
                indexTwo--;
                workerLinePosition++;

                // gobble white space

                if(isWhitespace(c)) continue;

                // this is a BASIC source code line?
                
                if(isLine)
                {
                    // Columns are counted from the first non-blank character of a line, which
                    // becomes column 0, so leading indentation does not shift positions.
                    workerLinePosition = 0;

                    if(isNumeric(c))
                    {
                        // basic line number token
                        markLeft                 = indexOne - 1;
                        // This is column 0, the reset column of the line's first character.
                        basicLineNumberPosition = workerLinePosition;
                        // The digit loop stops with c on the first non-digit, already consumed, so
                        // markRight = indexOne - 1 excludes it: for 120 PRINT the slice is 120.
                        while(isNumeric(c)) { c = code[indexOne++]; indexTwo--; }
                        markRight                = indexOne - 1;
                        string basicLine         = code.Substring(markLeft, markRight - markLeft);
                        // The parsed number becomes the line number stamped on every token until
                        // the next numbered line.
                        workerLineNumber         = Util.Int(basicLine);
                        
                        // Legacy mode also emits the number as an integer Value token at the
                        // line's start column.
                        if(!basicInterpreter.ModernMode)
                        {
                            fatTokens.Add(new FatToken()
                            {
                                Token        = Token.Value,
                                Text         = basicLine,
                                Lexeme       = basicLine,
                                IsInt        = true,
                                Value        = new Value((double)workerLineNumber),
                                LineNumber   = workerLineNumber,
                                LinePosition = basicLineNumberPosition,
                            });
                        }
                        
                        // gobble any white space
                        while(isWhitespace(c)) { c = code[indexOne++]; indexTwo--; workerLinePosition++; }
                    }
                }

                // numeric tokens => int or float
                
                if(isNumeric(c) || (!basicInterpreter.ModernMode && c == '.' && indexOne >= 2 && code[indexOne-2] != ')'))
                {
                    // Entered for a digit, or in legacy mode for a '.' that does not directly
                    // follow ')'. So .5 is scanned as a number there, while a '.' right after ')'
                    // or at the very start of the source stays a Period. In modern mode a leading
                    // '.' is always a Period delimiter.
                    markLeft           = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;
                    
                    // Integer part; for a leading '.' this loop does not run and markLeft sits on
                    // the '.'.
                    while(isNumeric(c))
                    {
                        c = code[indexOne++];
                        indexTwo--;
                        workerLinePosition++;
                    }
                    
                    bool isFloat = false;
                    if(c == '.')
                    {
                        // The peek reads the first character after '.' without advancing, and the
                        // loop then re-reads that same character while advancing. For 1.25
                        // followed by a space, the loop ends with c on the space.
                        isFloat = true;
                        c       = code[indexOne];
                        
                        while(isNumeric(c))
                        {
                            c = code[indexOne++];
                            indexTwo--;
                            workerLinePosition++;
                        }
                    }
                    
                    // c is now the first character after the number and already consumed, so
                    // markRight = indexOne - 1 stops the slice just before it; 1.25 followed by a
                    // space gives the slice 1.25.
                    markRight = indexOne - 1;
                    text      = code.Substring(markLeft, markRight - markLeft);
                    // A legacy-mode fraction like .5 is padded to 0.5 before parsing.
                    if(text.StartsWith(".")) text = "0" + text;

                    // The fixed en-US culture makes '.' the decimal separator whatever the
                    // machine's locale, so 1.5 parses the same everywhere. A slice that fails to
                    // parse sets IllegalQuantity, which ends the scan.
                    if(double.TryParse(text, System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("en-US"), out double doubleResult) == true)
                    {
                        // Every numeric literal is stored as a double Value. IsInt only records
                        // whether the text had a '.', so 7 and 7.0 differ in IsInt but carry the
                        // same value.
                        fatTokens.Add(new FatToken()
                        {
                            Token        = Token.Value,
                            Text         = text,
                            Lexeme       = text,
                            IsInt        = !isFloat,
                            Value        = new Value(doubleResult),
                            LineNumber   = workerLineNumber,
                            LinePosition = basicLineNumberPosition,
                        });
                        
                        // Un-read the character that ended the number so the next pass scans it as
                        // the start of the following token.
                        --indexOne;
                        ++indexTwo;
                        --workerLinePosition;
                    }
                    else
                    {
                        error = BasicError.IllegalQuantity;
                    }
                }

                // word tokens

                else if(isAlpha(c) || c == '_')
                {
                    // Words start with a letter or underscore and continue through letters,
                    // digits, underscores and '.', so sprite.x is one word and, being no keyword,
                    // an Identifier.
                    markLeft = indexOne - 1;
                    basicLineNumberPosition = workerLinePosition;
                    
                    while(isAlpha(c) || isNumeric(c) || c == '_' || c == '.')
                    {
                        c = code[indexOne++];
                        indexTwo--;
                        workerLinePosition++;
                    }
                    
                    // A single trailing sigil is kept as part of the word. The sigil was already
                    // consumed as c, so this extra increment only moves markRight past it, and the
                    // un-read after the switch puts indexOne back on the character following the
                    // sigil. For A$ followed by a space the slice is A$ and scanning resumes at
                    // the space.
                    if(c == '?' || c == '%' || c == '&' || c == '!' || c == '#' || c == '$')
                    {
                        indexOne++;
                        indexTwo--;
                        workerLinePosition++;
                    }
                    
                    // markRight points at the first character after the word or its sigil, keeping
                    // that character out of the slice.
                    markRight   = indexOne - 1;
                    text        = code.Substring(markLeft, markRight - markLeft);
                    // Keywords match case-insensitively through the lower-cased lexeme, while Text
                    // keeps the source spelling. The match is on the whole word including any
                    // sigil, so left$ or remark do not match left or rem and become Identifiers.
                    lexeme      = text.ToLower();
                    
                    token       = Token.None;
                    
                    // Each case maps one exact lower-case word to its Token; a word with no case
                    // here falls to default and becomes an Identifier carrying the lexeme.
                    switch(lexeme)
                    {
                    // instructions ///////////////////////////////////////////////////////////////////////////////////

                    case "help":     token = Token.Help;     break;
                    case "credits":  token = Token.Credits;  break;
                    
                    case "new":      token = Token.New;      break;
                    case "legacy":   token = Token.Legacy;   break;
                    case "modern":   token = Token.Modern;   break;
                    
                    case "run":      token = Token.Run;      break;
                    case "debug":    token = Token.Debug;    break;
                    case "release":  token = Token.Release;  break;
                    
                    case "list":     token = Token.List;     break;
                    case "lvar":     token = Token.LVar;     break;
                    case "dir":      token = Token.Dir;      break;

                    case "load":     token = Token.Load;     break;
                    case "save":     token = Token.Save;     break;
                    case "auto":     token = Token.Auto;     break;

                    case "delete":   token = Token.Delete;   break;
                    case "renumber": token = Token.Renumber; break;
                    case "format":   token = Token.Format;   break;

                    case "edit":     token = Token.Edit;     break;
                    case "hard":     token = Token.Hard;     break;

                    case "reset":    token = Token.Reset;    break;
                    case "quit":     token = Token.Quit;     break;

                    case "monitor":  token = Token.Monitor;  break;
                    
                    // terse statements ///////////////////////////////////////////////////////////////////////////////

                    case "byte":     token = Token.Byte;     break;
                    case "int":      token = Token.Int;      break;
                    case "long":     token = Token.Long;     break;
                    case "single":   token = Token.Single;   break;
                    case "double":   token = Token.Double;   break;
                    case "string":   token = Token.String;   break;

                    // all tokens following a REM are not processed, so flag that they should be put into a special "comment buffer"
                    // otherwise any keywords in there may trigger an inadvertent exception when they are scanned
                    case "rem":      
                        // REM swallows the rest of the line so keywords inside it are never
                        // tokenized. c is the character right after rem, so the stored text is REM
                        // plus everything up to the newline: rem hello becomes REM hello, and any
                        // '\r' before the newline is kept in it.
                        comment = "REM";
                        while(!isEOL(c))
                        {
                            comment += (char)c;
                            c = code[indexOne++];
                            indexTwo--;
                            workerLinePosition++;
                        }
                        // Recorded with the current BASIC line number and the column where rem
                        // began.
                        comments.Add(new Tuple<int, int, string>(workerLineNumber, basicLineNumberPosition, comment));
                        // The newline was consumed by the loop above, so the EOL token is emitted
                        // here and isLine is reset for the next line.
                        isLine = true;
                        fatTokens.Add(new FatToken 
                        { 
                            Token        = Token.EOL, 
                            LineNumber   = workerLineNumber, 
                            LinePosition = basicLineNumberPosition 
                        });
                        // This continue applies to the enclosing while loop. It skips the general
                        // token add and un-read after the switch, as well as the isLine = false at
                        // the end of the pass.
                        continue; 

                    case "assert":   token = Token.Assert;   break;
                    case "trace":    token = Token.Trace;    break;
                    case "track":    token = Token.Track;    break;
                    case "on":       token = Token.On;       break;
                    case "off":      token = Token.Off;      break;
                    case "breakpoint":    token = Token.Breakpoint;    break;
                    case "break":    token = Token.Break;    break;

                    case "const":    token = Token.Const;    break;
                    case "clr":      token = Token.Clr;      break;
                    case "let":      token = Token.Let;      break;
                    case "dim":      token = Token.Dim;      break;
                    case "redim":    token = Token.ReDim;    break;
                    case "preserve": token = Token.Preserve; break;
                    case "local":    token = Token.Local;    break;
                    case "share":    token = Token.Share;    break;
                    case "global":   token = Token.Global;   break;

                    case "goto":     token = Token.Goto;     break;
                    case "gosub":    token = Token.Gosub;    break;
                    case "return":   token = Token.Return;   break;

                    case "if":       token = Token.If;       break;
                    case "then":     token = Token.Then;     break;
                    case "else":     token = Token.Else;     break;
                        
                    case "select":   token = Token.Select;   break;
                    case "case":     token = Token.Case;     break;

                    case "while":    token = Token.While;    break;
                    case "wend":     token = Token.Wend;     break;
                    case "do":       token = Token.Do;       break;
                    case "loop":     token = Token.Loop;     break;
                    case "until":    token = Token.Until;    break;
                    case "for":      token = Token.For;      break;
                    case "to":       token = Token.To;       break;
                    case "step":     token = Token.Step;     break;
                    case "next":     token = Token.Next;     break;
                    case "continue": token = Token.Continue; break;
                    case "exit":     token = Token.Exit;     break;

                    case "restore":  token = Token.Restore;  break;
                    case "data":     token = Token.Data;     break;

                    case "beep":     token = Token.Beep;     break;
                    case "sleep":    token = Token.Sleep;    break;

                    case "randomize":     token = Token.Randomize;     break;
                    
                    case "chain":    token = Token.Chain;    break;
                    case "nest":     token = Token.Nest;     break;

                    case "stop":     token = Token.Stop;     break;
                    case "end":      token = Token.End;      break;

                    case "cls":      token = Token.Cls;      break;
                    case "locate":   token = Token.Locate;   break;

                    case "get":      token = Token.Get;      break;
                    case "getkey":   token = Token.GetKey;   break;
                    case "input":    token = Token.Input;    break;
                        
                    // The '?' operator further down maps to this same Print token.
                    case "print":    token = Token.Print;   break;
                    case "tab":      token = Token.Tab;     break;
                    case "spc":      token = Token.Spc;     break;
                    case "zone":     token = Token.Zone;    break;
                    case "border":      token = Token.Border;      break;
                    case "background":  token = Token.Background;  break;
                    case "ink":         token = Token.Ink;         break;
                    case "highlight":   token = Token.Highlight;   break;
                    case "blink":       token = Token.Blink;       break;
                    case "bold":        token = Token.Bold;        break;
                    case "underline":   token = Token.Underline;   break;
                    case "cursor":      token = Token.Cursor;      break;
                    case "type":        token = Token.Type;        break;

                    // object and array manipulation

                    case "field":    token = Token.Field;    break;
                    case "array":    token = Token.Array;    break;
                    case "slice":    token = Token.Slice;    break;
                    case "fill":     token = Token.Fill;     break;
                    case "copy":     token = Token.Copy;     break;
                    case "find":     token = Token.Find;     break;
                    case "insert":   token = Token.Insert;   break;
                    case "reverse":  token = Token.Reverse;  break;
                    case "shuffle":  token = Token.Shuffle;  break;
                    case "sort":     token = Token.Sort;     break;

                    // matrix manipulation

                    case "mat":          token = Token.Mat;          break;
                    case "zer":          token = Token.Zer;          break;
                    case "con":          token = Token.Con;          break;
                    case "idn":          token = Token.Idn;          break;
                    case "inv":          token = Token.Inv;          break;
                    case "trn":          token = Token.Trn;          break;

                    // functions
                        
                    case "def":          token = Token.Def;          break;
                    case "function":     token = Token.Function;     break;
                    case "ref":          token = Token.Ref;          break;
                    case "call":         token = Token.Call;         break;

                    // fibers
                        
                    case "fiber":        token = Token.Fiber;        break;
                    case "start":        token = Token.Start;        break;
                    case "yield":        token = Token.Yield;        break;

                    // exceptions

                    case "error":        token = Token.Error;        break;
                    case "trap":         token = Token.Trap;         break;
                    case "resume":       token = Token.Resume;       break;
                    case "when":         token = Token.When;         break;

                    // timers

                    case "timer":        token = Token.Timer;        break;
                    case "every":        token = Token.Every;        break;

                    // streams
                        
                    case "open":         token = Token.Open;         break;
                    case "stream":       token = Token.Stream;       break;
                    case "append":       token = Token.Append;       break;
                    case "as":           token = Token.As;           break;
                    case "seek":         token = Token.Seek;         break;
                    case "read":         token = Token.Read;         break;
                    case "write":        token = Token.Write;        break;
                    case "close":        token = Token.Close;        break;
                    case "file":         token = Token.File;         break;

                    // file system
                        
                    case "rename":       token = Token.Rename;       break;
                    case "move":         token = Token.Move;         break;
                    case "chdir":        token = Token.ChDir;        break;
                    case "mkdir":        token = Token.MkDir;        break;
                    case "rmdir":        token = Token.RmDir;        break;
                    
                    // database
                        
                    case "db":           token = Token.Db;           break;
                    case "query":        token = Token.Query;        break;

                    // AI

                    case "model":        token = Token.Model;        break;
                    
                    case "chat":         token = Token.Chat;         break;
                    case "chatbot":      token = Token.Chatbot;      break;
                    
                    case "instruct":     token = Token.Instruct;     break;
                    case "example":      token = Token.Example;      break;
                    case "output":       token = Token.Output;       break;
                    case "response":     token = Token.Response;     break;
                    case "code":         token = Token.Code;         break;

                    // graphics/drawing and sprites

                    case "draw":         token = Token.Draw;         break;
                    case "clear":        token = Token.Clear;        break;
                    case "screen":       token = Token.Screen;       break;
                    case "swap":         token = Token.Swap;         break;
                    
                    case "buffer":       token = Token.Buffer;       break;
                    case "buffers":      token = Token.Buffers;      break;
                    
                    case "palette":      token = Token.Palette;      break;
                    case "custom":       token = Token.Custom;       break;

                    case "put":          token = Token.Put;          break;
                    case "shift":        token = Token.Shift;        break;
                    case "roll":         token = Token.Roll;         break;
                    
                    case "scroll":       token = Token.Scroll;       break;
                    case "window":       token = Token.Window;       break;

                    // text and console graphics

                    case "tbackground":  token = Token.TBackground;  break;
                    case "tmirror":      token = Token.TMirror;      break;
                    case "tflip":        token = Token.TFlip;        break;
                    case "trotate":      token = Token.TRotate;      break;

                    case "tcls":         token = Token.TCls;         break;
                    case "tlocate":      token = Token.TLocate;      break;

                    case "tinput":       token = Token.TInput;       break;
                    case "tprint":       token = Token.TPrint;       break;

                    case "tpoke":        token = Token.TPoke;        break;
                    case "tpaste":       token = Token.TPaste;       break;

                    case "clip":         token = Token.Clip;         break;

                    // pixels and rasters

                    case "pixel":        token = Token.Pixel;        break;
                    case "operator":     token = Token.Operator;     break;
                    case "mask":         token = Token.Mask;         break;

                    case "pixels":       token = Token.Pixels;       break;
                    case "poke":         token = Token.Poke;         break;

                    case "plot":         token = Token.Plot;         break;

                    // lines, shapes and fonts/text
                    
                    case "hline":        token = Token.HLine;        break;
                    case "vline":        token = Token.VLine;        break;
                    case "line":         token = Token.Line;         break;

                    case "stipple":      token = Token.Stipple;      break;
                    case "radial":       token = Token.Radial;       break;

                    case "brush":        token = Token.Brush;        break;
                    case "strip":        token = Token.Strip;        break;

                    case "rect":         token = Token.Rect;         break;
                    case "area":         token = Token.Area;         break;

                    case "circle":       token = Token.Circle;       break;
                    case "ellipse":      token = Token.Ellipse;      break;

                    case "arc":          token = Token.Arc;          break;

                    case "bezier":       token = Token.Bezier;       break;
                    case "curve":        token = Token.Curve;        break;

                    case "flood":        token = Token.Flood;        break;

                    case "text":         token = Token.Text;         break;

                    // bitmaps and fonts

                    case "paste":        token = Token.Paste;        break;
                    case "blit":         token = Token.Blit;         break;
                    case "align":        token = Token.Align;        break;
                    case "smooth":       token = Token.Smooth;       break;

                    case "cel":          token = Token.Cel;          break;

                    case "translate":    token = Token.Translate;    break;
                    case "scale":        token = Token.Scale;        break;
                    case "rotate":       token = Token.Rotate;       break;
                    case "shear":        token = Token.Shear;        break;

                    case "view":         token = Token.View;         break;
                    case "frustum":      token = Token.Frustum;      break;

                    case "filter":       token = Token.Filter;       break;

                    // tilemap and tilesets

                    case "tile":         token = Token.Tile;         break;
                    case "tiles":        token = Token.Tiles;        break;
                    case "bitmap":       token = Token.Bitmap;       break;
                    case "font":         token = Token.Font;         break;
                    case "tileset":      token = Token.Tileset;      break;
                    case "tilemap":      token = Token.Tilemap;      break;

                    // shaders

                    case "shader":       token = Token.Shader;       break;

                    // sounds and voice

                    case "sound":        token = Token.Sound;        break;
                    case "voice":        token = Token.Voice;        break;

                    // sprites

                    case "sprite":       token = Token.Sprite;       break;

                    case "all":          token = Token.All;          break;
                    case "target":       token = Token.Target;       break;

                    case "set":          token = Token.Set;          break;

                    // even more sprite modifers
                    
                    case "map":          token = Token.Map;          break;
                    
                    case "bind":         token = Token.Bind;         break;
                    
                    case "texture":      token = Token.Texture;      break;
                    
                    case "sheet":        token = Token.Sheet;        break;

                    case "rescale":      token = Token.Rescale;      break;

                    case "show":         token = Token.Show;         break;
                    case "hide":         token = Token.Hide;         break;

                    case "priority":     token = Token.Priority;     break;
                    case "tag":          token = Token.Tag;          break;
                    
                    case "fit":          token = Token.Fit;          break;

                    case "stretch":      token = Token.Stretch;      break;
                    case "anchor":       token = Token.Anchor;       break;
                    
                    case "xystep":       token = Token.XYStep;       break;
                    case "xysize":       token = Token.XYSize;       break;
                    
                    case "center":       token = Token.Center;       break;
                    case "relative":     token = Token.Relative;     break;

                    case "tint":         token = Token.Tint;         break;
                    
                    case "mirror":       token = Token.Mirror;       break;
                    case "flip":         token = Token.Flip;         break;

                    case "up":           token = Token.Up;           break;
                    case "down":         token = Token.Down;         break;
                    case "left":         token = Token.Left;         break;
                    case "right":        token = Token.Right;        break;

                    // media

                    case "play":         token = Token.Play;         break;
                    case "pause":        token = Token.Pause;        break;
                    case "volume":       token = Token.Volume;       break;
                    
                    case "say":          token = Token.Say;          break;

                    // asyncronous operation

                    case "async":        token = Token.Async;        break;

                    // free objects

                    case "free":         token = Token.Free;         break;

                    // bitwise binary operators

                    case "not":          token = Token.Not;          break;
                    case "xor":          token = Token.Xor;          break;
                    case "or":           token = Token.Or;           break;
                    case "and":          token = Token.And;          break;
                    case "shl":          token = Token.ShiftLeft;    break;
                    case "shr":          token = Token.ShiftRight;   break;

                    // integer operators

                    case "div":          token = Token.IntegerDivide; break;
                    case "mod":          token = Token.Modulus;       break;

                    // labels

                    default:             token = Token.Identifier;   break;
                    }

                    // Keywords and identifiers are stored the same way, with the original Text and
                    // the lower-cased Lexeme; GetToken copies the Lexeme out for Identifier
                    // tokens.
                    fatTokens.Add(new FatToken
                    { 
                        Token        = token, 
                        Text         = text, 
                        Lexeme       = lexeme, 
                        LineNumber   = workerLineNumber, 
                        LinePosition = basicLineNumberPosition 
                    });

                    // Un-read the character that stopped the word, or the one following its sigil,
                    // so the next pass starts on it.
                    --indexOne;
                    ++indexTwo;
                    --workerLinePosition;
                }

                // string literal values
                
                else if(c == '"')
                {
                    // markLeft sits on the opening quote, and the loop below consumes characters
                    // up to and including the closing one. There are no escape sequences, so the
                    // first '"' always ends the literal.
                    markLeft                 = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;
                    
                    c                       = code[indexOne++];
                    indexTwo--;
                    workerLinePosition++;
                    while(c != '"' && c != '\0')
                    {
                        // Reaching the end of the source (indexTwo == 0 while the current
                        // character is not a quote) or a newline before the closing quote is an
                        // error, so a string cannot span lines.
                        if(indexTwo == 0 || c == '\n')
                        {
                            error = BasicError.ClosingQuoteExpected;
                            break;
                        }
                        c = code[indexOne++];
                        indexTwo--;
                        workerLinePosition++;
                    }

                    if(error == BasicError.None)
                    {
                        markRight      = indexOne - 1;
                        // The closing quote is consumed and belongs to the token, so the slice
                        // includes both quotes and, unlike the other literals, nothing is un-read.
                        // For "hi" the text keeps the quotes and the value is hi; an empty pair
                        // gives an empty string value.
                        text           = code.Substring(markLeft, markRight - markLeft + 1);

                        if(c == '"')
                        {
                            string       value  = text.Substring(1, text.Length - 2);
                            
                            fatTokens.Add(new FatToken
                            {
                                Token        = Token.Value,
                                Text         = text,
                                Lexeme       = text,
                                Value        = new Value(value),
                                LineNumber   = workerLineNumber,
                                LinePosition = basicLineNumberPosition,
                            });
                        }
                        else
                        {
                            // Reached when the loop stopped on a NUL character, which also counts
                            // as a missing closing quote.
                            error = BasicError.ClosingQuoteExpected;
                        }
                    }
                }

                // hexadecimal literal values

                else if(c == '$')
                {
                    // Hex literals start with '$' and take every following 0-9, A-F or a-f. A word
                    // ending in '$' never gets here, because the word branch absorbs its sigil.
                    markLeft           = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;
                    
                    // The character after '$' is read before the loop, so the '$' itself is never
                    // tested as a hex digit.
                    c                 = code[indexOne++];
                    indexTwo--;
                    workerLinePosition++;
                    
                    while(isNumeric(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))
                    {
                        c = code[indexOne++];
                        indexTwo--;
                        workerLinePosition++;
                    }

                    // The slice keeps the '$' and stops before the first non-hex character: $1F
                    // followed by ')' gives $1F.
                    markRight       = indexOne - 1;
                    text            = code.Substring(markLeft, markRight - markLeft);
                    // The stored Text and Lexeme are upper-cased, so $ff is kept as $FF.
                    lexeme          = text.ToUpper();
                    string digits   = lexeme.Substring(1);

                    // A bare '$' with no hex digits is InvalidHexData.
                    if(digits != "")
                    {
                        // Parsed as a 32-bit int: $FF gives 255, eight-digit values from $80000000
                        // up come out negative ($FFFFFFFF is -1), and a value too large for 32
                        // bits fails and sets InvalidHexData.
                        if(int.TryParse(digits, System.Globalization.NumberStyles.HexNumber, new System.Globalization.CultureInfo("en-US"), out int hexValue) == true)
                        {
                            fatTokens.Add(new FatToken
                            {
                                Token        = Token.Value,
                                Text         = lexeme,
                                Lexeme       = lexeme,
                                Value        = new Value((double)hexValue),
                                LineNumber   = workerLineNumber,
                                LinePosition = basicLineNumberPosition,
                            });
                            
                            // Un-read the first non-hex character.
                            --indexOne;
                            ++indexTwo;
                            --workerLinePosition;
                        }
                        else
                        {
                            error = BasicError.InvalidHexData;
                        }
                    }
                    else
                    {
                        error = BasicError.InvalidHexData;
                    }
                }

                // binary literal values

                else if(c == '%')
                {
                    // Binary literals start with '%' and take a run of 0 and 1 characters. As with
                    // '$', a '%' right after a word is absorbed there as a sigil.
                    markLeft           = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;
                    
                    c                 = code[indexOne++];
                    indexTwo--;
                    workerLinePosition++;
                    
                    while(c == '0' || c == '1')
                    {
                        c = code[indexOne++];
                        indexTwo--;
                        workerLinePosition++;
                    }

                    markRight       = indexOne - 1;
                    text            = code.Substring(markLeft, markRight - markLeft);
                    // Strip the '%'; a bare '%' leaves no digits and sets InvalidBinData.
                    string digits   = text.Substring(1);

                    if(digits != "")
                    {
                        // Convert.ToInt32 with base 2 reads the digits as a 32-bit pattern: %101
                        // is 5, 32 digits with a leading 1 come out negative, and a value that
                        // does not fit in 32 bits makes it throw an OverflowException.
                        int binValue = Convert.ToInt32(digits, 2);
                        
                        fatTokens.Add(new FatToken
                        {
                            Token        = Token.Value,
                            Text         = text,
                            Lexeme       = text,
                            Value        = new Value((double)binValue),
                            LineNumber   = workerLineNumber,
                            LinePosition = basicLineNumberPosition,
                        });
                        
                        // Un-read the first character that is not 0 or 1.
                        --indexOne;
                        ++indexTwo;
                        --workerLinePosition;
                    }
                    else
                    {
                        error = BasicError.InvalidBinData;
                    }
                }

                // delimiter tokens

                else if(isDelimiter(c))
                {
                    markLeft           = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;
                    
                    switch(c)
                    {
                    // comment
                    case '\'':     
                        // An apostrophe starts a remark. The loop begins with c still holding the
                        // apostrophe, so the stored text keeps it: ' note is saved as ' note,
                        // unlike REM remarks, which get a REM prefix.
                        comment = "";
                        
                        while(!isEOL(c))
                        {
                            comment += (char)c;
                            c = code[indexOne++];
                            indexTwo--;
                            workerLinePosition++;
                        }
                        
                        comments.Add(new Tuple<int, int, string>(workerLineNumber, basicLineNumberPosition, comment));
                        isLine = true;
                        fatTokens.Add(new FatToken 
                        { 
                            Token        = Token.EOL, 
                            LineNumber   = workerLineNumber, 
                            LinePosition = basicLineNumberPosition 
                        });

                        // As with REM, this continue leaves the switch and restarts the while
                        // loop, so isLine stays true for the next line.
                        continue;
                        
                    // delimiters
                    case '.':     text = "."; token = Token.Period;     break;
                    case ',':     text = ","; token = Token.Comma;      break;
                    case '!':     text = "!"; token = Token.Bang;       break;
                    case '#':     text = "#"; token = Token.Hash;       break;
                    case '|':     text = "|"; token = Token.Pipe;       break;
                    case ':':     text = ":"; token = Token.Colon;      break;
                    case ';':     text = ";"; token = Token.Semicolon;  break;
                    case '(':     text = "("; token = Token.OpenParen;  break;
                    case ')':     text = ")"; token = Token.CloseParen; break;
                    case '[':     text = "["; token = Token.OpenBrace;  break;
                    case ']':     text = "]"; token = Token.CloseBrace; break;
                    case '{':     text = "{"; token = Token.OpenCurlyBrace;  break;
                    case '}':     text = "}"; token = Token.CloseCurlyBrace; break;
                    // Not reachable while this switch covers every character isDelimiter accepts;
                    // if the two drift apart, it sets InvalidDelimiter.
                    default:      token = Token.None;                   break;
                    }

                    // Every delimiter is one character that is already consumed, so nothing is
                    // un-read.
                    if(token != Token.None)
                    {
                        fatTokens.Add(new FatToken
                        { 
                            Token        = token, 
                            Text         = text, 
                            Lexeme       = text, 
                            LineNumber   = workerLineNumber, 
                            LinePosition = basicLineNumberPosition 
                        });
                    }
                    else
                    {
                        error            = BasicError.InvalidDelimiter;
                    }
                }

                // operator tokens

                else if(isOperator(c))
                {
                    markLeft           = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;

                    switch(c)
                    {
                    case '+':     text = "+";  token = Token.Add;      break;
                    case '-':     text = "-";  token = Token.Subtract; break;
                    case '*':     text = "*";  token = Token.Multiply; break;
                    case '/':     text = "/";  token = Token.Divide;   break;
                    case '<':     
                        // '<' peeks at the next character without consuming it and, for '=' or
                        // '>', consumes it too, so <= and <> become single tokens; otherwise the
                        // lone '<' is Less.
                        if(code[indexOne] == '=') { text = "<="; token = Token.LessEqual;    indexOne++; indexTwo--; workerLinePosition++; }
                        else if(code[indexOne] == '>') { text = "<>"; token = Token.NotEqual;     indexOne++; indexTwo--; workerLinePosition++; }
                        else { text = "<";  token = Token.Less;       }
                        break;
                    case '=':     text = "=";  token = Token.Equal;    break;
                    case '>':     
                        // >= is combined the same way. There is no => or =< form, so => scans as
                        // Equal followed by Greater.
                        if(code[indexOne] == '=') { text = ">="; token = Token.GreaterEqual; indexOne++; indexTwo--; workerLinePosition++; }
                        else { text = ">";  token = Token.Greater;    }
                        break;
                    case '^':     text = "^";  token = Token.Power;    break;

                    // '?' is shorthand for PRINT and yields the same Print token as the keyword.
                    case '?':     text = "?";  token = Token.Print;    break;

                    // Like the delimiter default, reachable only if isOperator accepts a character
                    // with no case here.
                    default:      token = Token.None; break;
                    }

                    // Operators are fully consumed, including the second character of a pair, so
                    // no un-read is needed.
                    if(token != Token.None)
                    {
                        fatTokens.Add(new FatToken 
                        { 
                            Token        = token, 
                            Text         = text, 
                            Lexeme       = text,    
                            LineNumber   = workerLineNumber, 
                            LinePosition = basicLineNumberPosition 
                        });
                    }
                    else
                    {
                        error = BasicError.InvalidOperator;
                    }
                }

                // "line" boundary token
                
                else if(isEOL(c))
                {
                    // A newline outside a string or remark becomes an EOL token. Blank lines
                    // produce one too, since leading whitespace is skipped and the newline reaches
                    // this branch.
                    markLeft                 = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;

                    fatTokens.Add(new FatToken
                    {
                        Token        = Token.EOL,
                        LineNumber   = workerLineNumber,
                        LinePosition = basicLineNumberPosition,
                    });

                    // continue keeps isLine true for the next line instead of falling through to
                    // isLine = false.
                    isLine = true;
                    continue;
                }

                // you drew an invalid character somewhere...

                else
                {
                    // Any other character, such as '@', a lone '&' or a non-ASCII letter, is a
                    // SyntaxError at its column.
                    markLeft                 = indexOne - 1;
                    basicLineNumberPosition  = workerLinePosition;
                    error                    = BasicError.SyntaxError;
                }

                // results present?

                if(error != BasicError.None)
                {
                    // The Unknown token marks where scanning stopped, with the failing token's
                    // line and column. Tokens scanned before it remain, and the constructor still
                    // appends the EOP pair.
                    fatTokens.Add(new FatToken 
                    { 
                        Token        = Token.Unknown,
                        LineNumber   = workerLineNumber,
                        LinePosition = basicLineNumberPosition 
                    });
                        
                    // Scanning stops at the first error, and the rest of the source is not
                    // tokenized.
                    return;
                }

                // Any token on the line clears isLine, so digits later on the same line are
                // scanned as ordinary numbers, not as a line number.
                isLine = false;
            }
        }

        // get scanner results

        public List<string> GetScannerResults()
        {
            // Builds one text row per token for inspection; i numbers only the rows that are
            // emitted.
            List<string>  r = new List<string>();
            string        s = "";
            int           i = 0;
            
            foreach(FatToken fatToken in fatTokens)
            {
                // update token, value and string representation
                
                Token token = fatToken.Token;
                s           = "";

                if(token == Token.Identifier)
                {
                    // Identifiers show the lower-cased lexeme, e.g. Identifier: score.
                    s += $"{token}: {fatToken.Lexeme}";
                }
                else if(token == Token.Value)
                {
                    // Values whose Type is ValueType.Real print bare, and any other value type,
                    // such as a string, prints in double quotes. That keeps a string literal "EOP"
                    // from matching the terminator check below.
                    if(fatToken.Value.Type == ValueType.Real)
                    {
                        s = $"{fatToken.Value}";
                    }
                    else
                    {
                        s = $"\"{fatToken.Value}\"";
                    }
                }
                else
                {
                    // Keywords, delimiters, operators, EOL and Unknown print their Token name.
                    s = $"{token}";
                }

                // Skips the EOP terminators by comparing the row text with the name EOP, so the
                // two trailing tokens never appear in the listing.
                if(s != Token.EOP.ToString())
                {
                    // Each row gives the index, BASIC line, column and text, e.g. 00003 -- 00010 @
                    // 5: Print, with index and line zero-padded to five digits and the column
                    // right-aligned in a width of three.
                    r.Add($"{i:D5} -- {fatToken.LineNumber:D5} @ {fatToken.LinePosition,3}: {s}");
                    i++;
                }
            }

            return r;
        }
    }
}

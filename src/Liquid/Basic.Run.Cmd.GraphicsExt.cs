using System;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        bool cmdClearPalette()
    {
        basicView.ClearPalette();
        return false;
    }

    bool cmdPalette()
    {
        uint color = (uint)vmStack.Pop().Real;
        // The index may be a number or a one-character string. The string form uses the
        // character's code, so "A" selects index 65.
        Value colorIndexValue = vmStack.Pop();
        int colorIndex = 0;
        if (colorIndexValue.Type == ValueType.Real)
        {
            colorIndex = (int)colorIndexValue.Real;
        }
        else
        {
            string str = colorIndexValue.String;
            // An empty string also fails this test and raises StringTooLong.
            if (str.Length != 1)
            {
                throw new BasicException(BasicError.StringTooLong);
            }
            colorIndex = str[0];
        }
        basicView.Palette(colorIndex, color);
        return false;
    }

    bool cmdClearTile()
    {
        uint color = (uint)vmStack.Pop().Real;
        int index = (int)vmStack.Pop().Real;
        basicView.ClearTile(index, color);
        return false;
    }

    bool cmdCopyTile()
    {
        int dst = (int)vmStack.Pop().Real;
        int src = (int)vmStack.Pop().Real;
        basicView.CopyTile(src, dst);
        return false;
    }

    bool cmdCustomTile()
    {
        string pixels = vmStack.Pop().String;
        int index = (int)vmStack.Pop().Real;
        int tileset = (int)vmStack.Pop().Real;
        basicView.CustomTile(tileset, index, pixels);
        return false;
    }

    bool cmdRollTile()
    {
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        // The argument order is (index, direction, pixels).
        int index = (int)vmStack.Pop().Real;
        basicView.RollTile(index, direction, pixels);
        return false;
    }

    bool cmdScrollTile()
    {
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        int index = (int)vmStack.Pop().Real;
        basicView.ScrollTile(index, direction, pixels);
        return false;
    }

    bool cmdClearTilemap()
    {
        basicView.ClearTilemap();
        return false;
    }

    bool cmdSwapTiles()
    {
        int i1 = (int)vmStack.Pop().Real;
        int i0 = (int)vmStack.Pop().Real;
        basicView.SwapTiles(i0, i1);
        return false;
    }

    bool cmdSwapTilesWindow()
    {
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        int i1 = (int)vmStack.Pop().Real;
        int i0 = (int)vmStack.Pop().Real;
        basicView.SwapTiles(i0, i1, x0, y0, x1, y1);
        return false;
    }

    bool cmdPutTile()
    {
        int t = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.PutTile(x, y, t);
        return false;
    }

    bool cmdPutTiles()
    {
        string tiles = vmStack.Pop().String;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.PutTiles(x, y, tiles);
        return false;
    }

    bool cmdPutHLine()
    {
        int t = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.PutHLine(x, y, w, t);
        return false;
    }

    bool cmdPutVLine()
    {
        int t = (int)vmStack.Pop().Real;
        int h = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.PutVLine(x, y, h, t);
        return false;
    }

    bool cmdPutRect()
    {
        int t = (int)vmStack.Pop().Real;
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.PutRect(x, y, w, h, t);
        return false;
    }

    bool cmdPutRectFill()
    {
        int t = (int)vmStack.Pop().Real;
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.PutRectFill(x, y, w, h, t);
        return false;
    }

    bool cmdShiftTilemap()
    {
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.ShiftTilemap(x, y);
        return false;
    }

    bool cmdShiftTilemapRelative()
    {
        int dy = (int)vmStack.Pop().Real;
        int dx = (int)vmStack.Pop().Real;
        basicView.ShiftTilemapRelative(dx, dy);
        return false;
    }

    bool cmdRollTilemap()
    {
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.RollTilemap(direction, pixels);
        return false;
    }

    bool cmdRollTilemapWindow()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.RollTilemap(direction, x, y, w, h, pixels);
        return false;
    }

    bool cmdScrollTilemap()
    {
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.ScrollTilemap(direction, pixels);
        return false;
    }

    bool cmdScrollTilemapWindow()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.ScrollTilemap(direction, x, y, w, h, pixels);
        return false;
    }

    // (background color)
    bool cmdTBackground()
    {
        uint color = (uint)vmStack.Pop().Real;
        basicView.TBackground(color);
        return false;
    }

    bool cmdTMirror()
    {
        // Any non-zero value enables the flag, and the same applies to TFlip and TRotate.
        bool mirror = vmStack.Pop().Real != 0;
        basicView.TMirror(mirror);
        return false;
    }

    bool cmdTFlip()
    {
        bool flip = vmStack.Pop().Real != 0;
        basicView.TFlip(flip);
        return false;
    }

    bool cmdTRotate()
    {
        bool rotate = vmStack.Pop().Real != 0;
        basicView.TRotate(rotate);
        return false;
    }

    // (tileset)
    // Clears a tilemap window.
    bool cmdTCls()
    {
        int tileset = (int)vmStack.Pop().Real;
        basicView.TCls(tileset);
        return false;
    }

    public bool cmdTLocateXLegacy()
    {
        int tx = (int)vmStack.Pop().Real;
        // The column is shifted down by one before TLocateX, so 1 becomes 0 and 0 becomes -1.
        basicView.TLocateX(tx - 1);
        return false;
    }

    public bool cmdTLocateYLegacy()
    {
        int ty = (int)vmStack.Pop().Real;
        // The row is shifted down by one, as in cmdTLocateXLegacy.
        basicView.TLocateY(ty - 1);
        return false;
    }

    // (default)
    // Returns a string from the user.
    bool cmdTInput()
    {
        string str;
        // The default buffer is popped only when isInputWaiting is clear. A repeat call while the
        // flag is set does not pop again, so it cannot consume unrelated stack values.
        if (!isInputWaiting)
        {
            isInputWaiting = true;
            // get the default input
            string defaultBuffer = vmStack.Pop().String;
            basicView.TSetDefaultInputBuffer(defaultBuffer);
        }
        // While TInput reports true, nothing is pushed and the command returns true. The result
        // string is pushed only after TInput returns false.
        if (basicView.TInput())
        {
            return true;
        }
        str = basicView.TGetInputBuffer();
        vmStack.Push(new Value(str));
        // Clearing the flag lets the next call pop its own default.
        isInputWaiting = false;
        return false;
    }

    // (text)
    // Prints text onto a tilemap window.
    bool cmdTPrint()
    {
        string str = vmStack.Pop().ToString();
        basicView.TPrint(str);
        return false;
    }

    // (real value)
    // Prints a real value with a leading sign space and a trailing space.
    bool cmdTPrintRealLegacy()
    {
        // Non-negative numbers get a space in the sign position, while negatives use the minus
        // there. For example, 3 gives " 3 ", 0.5 gives " .5 ", -0.25 gives "-.25 " and 0 gives " 0
        // ".
        double realNumber = (double)vmStack.Pop().Real;
        // ToString follows the current culture, so the "0." and "-0." prefix tests only match
        // where the decimal separator is a dot.
        string str = realNumber.ToString();

        // If the number is 0 or positive, add an extra space
        if (realNumber >= 0)
        {
            if (str.StartsWith("0."))
            {
                str = " " + str.Substring(1); // Replaces the leading "0" with a space
            }
            else
            {
                str = " " + str;
            }
        }
        else if (str.StartsWith("-0."))
        {
            str = "-" + str.Substring(2); // Removes "0" from "-0." but keeps the "."
        }

        // The trailing space is always added, after any sign handling.
        basicView.TPrint(str + " ");
        return false;
    }

    // (comma)
    // Moves the cursor to the next output zone.
    bool cmdTPrintComma()
    {
        // The zone width is not taken from the stack; it comes from the zone field.
        basicView.TPrintComma(zone);
        return false;
    }


    // (spaces)
    // Prints the specified number of space characters.
    bool cmdTPrintSpc()
    {
        int spaces = (int)vmStack.Pop().Real;
        // This check comes before new string(), which would throw ArgumentOutOfRangeException on a
        // negative count. Zero prints an empty string, and -0.5 truncates to 0 and passes.
        if (spaces < 0) {
            throw new BasicException(BasicError.IllegalQuantity);
        }
        string outstr = new string(' ',spaces);
        basicView.TPrint(outstr);
        return false;
    }

    // (tabstop)
    // Advances the cursor to a specific column in the current line.
    bool cmdTPrintTab()
    {
        int tabstop = (int)vmStack.Pop().Real;
        // The single-argument form passes true, while cmdTPrintTabXY uses the overload that takes
        // a line stop.
        basicView.TPrintTab(tabstop, true);
        return false;
    }

    // (tabstop; linestop)
    // Advances the cursor to a specific position that is defined using an x- and y-component.
    bool cmdTPrintTabXY()
    {
        int linestop = (int)vmStack.Pop().Real;
        int tabstop = (int)vmStack.Pop().Real;
        basicView.TPrintTab(tabstop, linestop);
        return false;
    }

    // Moves the turtle to the first column of the next text line.
    bool cmdTPrintEnter()
    {
        basicView.TPrintLine();
        return false;
    }

    // (flags; first ink; second ink; background; bckgnd. alpha)
    // Prints a line of characters that has all properties defined manually.
    bool cmdTPrintLine()
    {
        // Flags are on top. Bits 0 to 3, as BitGet reads them, say which optional arguments were
        // pushed: first ink, second ink, background and background alpha. A clear bit means that
        // value is not on the stack and must not be popped.
        uint flags = (uint)vmStack.Pop().Real;

        uint? backalpha = null;
        if (Util.BitGet(flags, 3)) {
            // The pops must run from bit 3 down to bit 0, with the text between bit 2 and bit 1,
            // to mirror the push order. Moving one test misaligns every later pop.
            backalpha = (uint)vmStack.Pop().Real;
        }

        uint? background = null;
        if (Util.BitGet(flags, 2)) {
            background = (uint)vmStack.Pop().Real;
        }

        string text = vmStack.Pop().String;

        int? secondInk = null;
        if (Util.BitGet(flags, 1)) {
            secondInk = (int)vmStack.Pop().Real;
        }

        int? firstInk = null;
        if (Util.BitGet(flags, 0)) {
            firstInk = (int)vmStack.Pop().Real;
        }

        // Any optional value whose bit is clear reaches TPrintLine as null.
        basicView.TPrintLine(firstInk, secondInk, text, background, backalpha);
        return false;
    }

    // (code)
    // Prints a syntax highlighted program line. If the text starts with a number, that number is
    // taken as the line number; otherwise the whole text is printed as code without a line number.
    bool cmdTPrintCode()
    {
        string instr = vmStack.Pop().String;
        // This guards instr[0] below, and an empty string prints nothing.
        if (instr == "") {return false;}  // Return false if the string is empty

        int linenum = 0;
        string linenumStr = "";
        string str = "";
        char firstChar = instr[0];
        // "10 PRINT X" gives line 10 and code "PRINT X". "10" alone gives line 10 and empty code.
        // "12AB CD" fails to parse and prints as code with line -1. A number too large for int
        // also fails TryParse and is treated as code.
        if (firstChar >= '0' && firstChar <= '9')
        {
            int spaceIndex = instr.IndexOf(' ');
            if (spaceIndex == -1)
            {
                linenumStr = instr;
                str = "";
            }
            else
            {
                linenumStr = instr.Substring(0, spaceIndex);
                str = instr.Substring(spaceIndex + 1);
            }
            // On failure the split is undone by rejoining with one space. With no space in the
            // input this leaves a trailing one, so "1x" becomes "1x ".
            if (!int.TryParse(linenumStr, out linenum))
            {
                str = linenumStr + " " + str;
                linenumStr = "";
                linenum = -1;
            }
        }
        else
        {
            // A line number of -1 is passed whenever the text has no leading number.
            linenum = -1;
            str = instr;
        }
        printSyntaxHighlightLineTilemap(syntaxHighlighter, linenum, str, -1, -1);
        restoreColors();
        return false;
    }

    // (offset; character index)
    // Sets the character index of the text character at the specified offset.
    bool cmdTPokeTile()
    {
        int charIndex = (int)vmStack.Pop().Real;
        int offset = (int)vmStack.Pop().Real;
        basicView.TPokeTile(offset, charIndex);
        return false;
    }

    // (offset; color)
    // Sets the foreground color of the text at the specified offset.
    bool cmdTPokeInk()
    {
        uint color = (uint)vmStack.Pop().Real;
        int offset = (int)vmStack.Pop().Real;
        basicView.TPokeInk(offset, color);
        return false;
    }

    // (offset; color)
    // Sets the background highlight color of the text at the specified offset.
    bool cmdTPokeHighlight()
    {
        uint color = (uint)vmStack.Pop().Real;
        int offset = (int)vmStack.Pop().Real;
        basicView.TPokeHighlight(offset, color);
        return false;
    }

    // (offset; attributes)
    // Sets the attributes for the text character at the specified offset.
    bool cmdTPokeAttributes()
    {
        int attribs = (int)vmStack.Pop().Real;
        int offset = (int)vmStack.Pop().Real;
        basicView.TPokeAttributes(offset, attribs);
        return false;
    }

    // (x; y; text; transparent; horizontal alignment; vertical alignment)
    // Pastes a 'text' onto the screen at position 'x', 'y'.
    bool cmdTPaste()
    {
        int valign = (int)vmStack.Pop().Real;
        int halign = (int)vmStack.Pop().Real;
        // Any non-zero value makes the paste transparent. Valign is on top here, as in cmdText and
        // unlike the blit commands.
        bool transparent = vmStack.Pop().Real != 0;
        string text = vmStack.Pop().String;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.TPaste(x, y, text, transparent, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    // Resets the CEL transformation.
    bool cmdCelReset()
    {
        basicView.CelReset();
        return false;
    }

    // (x-offset; y-offset)
    // Translates the destination of all succeeding CEL commands by the specified offsets in pixels.
    bool cmdCelTranslate()
    {
        // Values are narrowed from double to float before reaching the CEL transform.
        float yOffset = (float)vmStack.Pop().Real;
        float xOffset = (float)vmStack.Pop().Real;
        basicView.CelTranslate(xOffset, yOffset);
        return false;
    }

    // (x-factor; y-factor)
    // Scales the destination of all succeeding CEL commands by the specified ratios.
    bool cmdCelScale()
    {
        float yFactor = (float)vmStack.Pop().Real;
        float xFactor = (float)vmStack.Pop().Real;
        basicView.CelScale(xFactor, yFactor);
        return false;
    }

    // (angle)
    // Rotates the destination of all succeeding CEL commands by the specified angle.
    bool cmdCelRotate()
    {
        float angle = (float)vmStack.Pop().Real;
        basicView.CelRotate(angle);
        return false;
    }

    // (x-factor; y-factor)
    // Shears the destination of all succeeding CEL commands by the specified factors.
    bool cmdCelShear()
    {
        float yFactor = (float)vmStack.Pop().Real;
        float xFactor = (float)vmStack.Pop().Real;
        basicView.CelShear(xFactor, yFactor);
        return false;
    }

    // (source; x-offset; y-offset)
    // Draws a bitmap at the specified offsets using the current transformation of CEL.
    bool cmdCelBlitBitmap()
    {
        // The offsets are truncated to int, although the CEL transform commands take floats.
        int yOffset = (int)vmStack.Pop().Real;
        int xOffset = (int)vmStack.Pop().Real;
        int sprite = (int)vmStack.Pop().Real;
        basicView.CelPasteBitmap(sprite, xOffset, yOffset);
        return false; 
    }

    // (center; near plane; far plane; left; right; bottom; top)
    // Creates a perspective-corrected view frustum at the specified bounds.
    bool cmdViewFrustum()
    {
        double top = (double)vmStack.Pop().Real;
        double bottom = (double)vmStack.Pop().Real;
        double right = (double)vmStack.Pop().Real;
        double left = (double)vmStack.Pop().Real;
        double far = (double)vmStack.Pop().Real;
        double near = (double)vmStack.Pop().Real;
        // Center is the first argument, so it is popped last.
        int center = (int)vmStack.Pop().Real;
        basicView.ViewFrustum(center, near, far, left, right, bottom, top);
        return false;
    }

    // (center; near plane; far plane; left; right; bottom; top; x; y; width; height)
    // Creates a perspective-corrected view frustum at the specified bounds inside a window.
    bool cmdViewFrustumWindow()
    {
        // The window's x, y, width and height follow the seven frustum arguments, so they are
        // popped first.
        int height = (int)vmStack.Pop().Real;
        int width = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        double top = (double)vmStack.Pop().Real;
        double bottom = (double)vmStack.Pop().Real;
        double right = (double)vmStack.Pop().Real;
        double left = (double)vmStack.Pop().Real;
        double farPlane = (double)vmStack.Pop().Real;
        double nearPlane = (double)vmStack.Pop().Real;
        int center = (int)vmStack.Pop().Real;
        basicView.ViewFrustum(center, nearPlane, farPlane, left, right, bottom, top, x, y, width, height);
        return false;
    }

    // (destination; filter)
    // Applies a filter to a bitmap.
    bool cmdFilterBitmap()
    {
        // Both arguments are strings, so the destination is named rather than numbered.
        string filterName = vmStack.Pop().String;
        string dst = vmStack.Pop().String;
        basicView.FilterBitmap(dst, filterName);
        return false;
    }

    // (id)
    // Selects the active bitmap.
    bool cmdBitmapSelect()
    {
        int id = (int)vmStack.Pop().Real;
        basicView.BitmapSelect(id);
        return false;
    }

    // (width; height)
    // Creates a new bitmap with the specified width and height for the currently selected bitmap.
    bool cmdBitmapNew()
    {
        int height = (int)vmStack.Pop().Real;
        int width = (int)vmStack.Pop().Real;
        basicView.BitmapNew(width, height);
        return false;
    }

    // (media; texture)
    // Scans the media for images according to the texture expression and uses them to generate
    // new bitmaps.
    bool cmdBitmapTexture()
    {
        string texture = vmStack.Pop().String;
        string media = vmStack.Pop().String;
        basicView.BitmapTexture(media, texture);
        return false;
    }

    // (bitmap id)
    // Copies an existing bitmap into the currently selected bitmap.
    bool cmdBitmapCopyBitmap()
    {
        int bitmap = (int)vmStack.Pop().Real;
        basicView.BitmapCopy(bitmap);
        return false;
    }

    // (name)
    // Loads a bitmap from the specified media file into the currently selected bitmap.
    bool cmdBitmapLoad()
    {
        string name = vmStack.Pop().String;
        // Loads resolve the name through findMedia, while cmdBitmapSave uses getFullPath instead.
        string fileName = findMedia(name);
        basicView.BitmapLoad(fileName);
        return false;
    }

    // (name)
    // Loads a sprite sheet from the specified media file into the currently selected bitmap.
    bool cmdBitmapLoadSheet()
    {
        string ssname = vmStack.Pop().String;
        string fileName = findMedia(ssname);
        // This passes an empty strip, whereas cmdBitmapLoadSheetStrip passes the caller's strip.
        basicView.BitmapLoadSheet(fileName, "");
        return false;
    }

    // (name; strip)
    // Loads a sprite sheet from the specified media file into the currently selected bitmap, laid out
    // according to the strip value.
    bool cmdBitmapLoadSheetStrip()
    {
        string strip = vmStack.Pop().String;
        string name = vmStack.Pop().String;
        string fileName = findMedia(name);
        basicView.BitmapLoadSheet(fileName, strip);
        return false;
    }

    // (name)
    // Saves the pixels in the currently selected bitmap into a file.
    bool cmdBitmapSave()
    {
        string name = vmStack.Pop().String;
        string fileName = getFullPath(name);
        basicView.BitmapSave(fileName);
        return false;
    }

    // (scale)
    // Rescales the content of the currently selected bitmap with the given scale factor.
    bool cmdBitmapRescale()
    {
        // The scale is a whole percentage, so 150.7 becomes 150.
        int percentScale = (int)vmStack.Pop().Real;
        basicView.BitmapRescale(percentScale);
        return false;
    }

    // (x-scale; y-scale)
    // Rescales the content of the currently selected bitmap with the supplied scale factors.
    bool cmdBitmapRescaleBoth()
    {
        int yPercentScale = (int)vmStack.Pop().Real;
        int xPercentScale = (int)vmStack.Pop().Real;
        basicView.BitmapRescale(xPercentScale, yPercentScale);
        return false;
    }

    // Deletes the underlying bitmap of the currently selected bitmap
    bool cmdBitmapFree()
    {
        basicView.BitmapFree();
        return false;
    }

    // (id)
    // Selects a loaded font for drawing operations.
    bool cmdFontSelect()
    {
        int font = (int)vmStack.Pop().Real;
        basicView.FontSelect(font);
        return false;
    }

    // (name; size)
    // Loads a font from the specified media file.
    bool cmdFontLoad()
    {
        int size = (int)vmStack.Pop().Real;
        string file = vmStack.Pop().String;
        string fileName = findMedia(file);
        basicView.FontLoad(fileName, size);
        return false;
    }

    // Frees the currently selected font.
    bool cmdFontFree()
    {
        basicView.FontFree();
        return false;
    }

    // (tileset)
    // Sets the active tileset in use.
    bool cmdTilesetSelect()
    {
        int tileset = (int)vmStack.Pop().Real;
        basicView.TilesetSelect(tileset);
        return false;
    }

    // (tile width; tile height)
    // Allocates a new tile set with the specified tile dimensions.
    bool cmdTilesetNew()
    {
        int tileHeight = (int)vmStack.Pop().Real;
        int tileWidth = (int)vmStack.Pop().Real;
        basicView.TilesetNew(tileWidth, tileHeight);
        return false;
    }

    // (tile width; tile height; tile selected; tileset)
    // Allocates a new tile set with the specified tile dimensions and tile selection.
    bool cmdTilesetNewExt()
    {
        // The order is (tileWidth, tileHeight, num_tiles, tileset), with the tileset id on top.
        int tileset = (int)vmStack.Pop().Real;
        int num_tiles = (int)vmStack.Pop().Real;
        int tileHeight = (int)vmStack.Pop().Real;
        int tileWidth = (int)vmStack.Pop().Real;

        basicView.TilesetNew(tileWidth, tileHeight, num_tiles, tileset);
        return false;
    }

    }
}

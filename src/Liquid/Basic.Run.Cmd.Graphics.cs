/*
 * Gives the interpreter its drawing commands. Each handler pops its arguments off vmStack, last
 * argument first, so a value pushed earlier is popped later. It converts reals with truncating
 * casts, for example (int)3.9 is 3 and (int)-2.7 is -2, and forwards them to basicView. Every
 * handler here returns false. The line commands share gx1 and gy1 as the pen position that the
 * LineTo variants continue from.
 */
using System;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Takes no arguments, so the value stack is left untouched.
        /// </summary>
        bool cmdClearBitmap()
    {
        basicView.ClearBitmap();
        return false;
    }

    /// <summary>
    /// Pops y, x, h, w, so the program pushes w, h, x, y. The view receives them in that same w, h,
    /// x, y order, unlike Rect, which receives x, y, w, h.
    /// </summary>
    bool cmdClip()
    {
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        basicView.Clip(w, h, x, y);
        return false;
    }

    /// <summary>
    /// The real is truncated to int and then cast to PixelOperator. C# accepts any int here, even
    /// one with no named member of the enum.
    /// </summary>
    bool cmdPixelOperator()
    {
        PixelOperator mode = (PixelOperator)(int)vmStack.Pop().Real;
        basicView.SetPixelOperator(mode);
        return false;
    }

    /// <summary>
    /// The mask is popped as a real and cast to uint before being handed to the view.
    /// </summary>
    bool cmdPixelMask()
    {
        uint mask = (uint)vmStack.Pop().Real;
        basicView.SetPixelMask(mask);
        return false;
    }

    bool cmdSetFont()
    {
        int font = (int)vmStack.Pop().Real;
        basicView.SetFont(font);
        return false;
    }

    bool cmdSetTileset()
    {
        int tileset = (int)vmStack.Pop().Real;
        basicView.SetTileset(tileset);
        return false;
    }

    /// <summary>
    /// The value is popped before the offset, so the program pushes the offset first and the value
    /// second.
    /// </summary>
    bool cmdPoke()
    {
        uint value = (uint)vmStack.Pop().Real;
        int offset = (int)vmStack.Pop().Real;
        basicView.Poke(offset, value);
        return false;
    }

    /// <summary>
    /// The first value popped is named from and the second to. Passing (to, from) therefore keeps
    /// the order in which the program pushed them.
    /// </summary>
    bool cmdSwapPixels()
    {
        uint from = (uint)vmStack.Pop().Real;
        uint to = (uint)vmStack.Pop().Real;
        basicView.SwapPixels(to, from);
        return false;
    }

    /// <summary>
    /// Six values are popped. The two colours are pushed before the window corners (x0, y0) and
    /// (x1, y1), so they are popped last.
    /// </summary>
    bool cmdSwapPixelsWindow()
    {
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        uint from = (uint)vmStack.Pop().Real;
        uint to = (uint)vmStack.Pop().Real;
        basicView.SwapPixels(to, from, x0, y0, x1, y1);
        return false;
    }

    /// <summary>
    /// Pops y then x, so the program pushes x then y.
    /// </summary>
    bool cmdPlot()
    {
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Plot(x, y);
        return false;
    }

    /// <summary>
    /// Pops width, y, x, so the start point is pushed before the length.
    /// </summary>
    bool cmdHLine()
    {
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.HLine(x, y, w);
        return false;
    }

    /// <summary>
    /// Pops the same layout as HLine, with a height in place of the width.
    /// </summary>
    bool cmdVLine()
    {
        int h = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.VLine(x, y, h);
        return false;
    }

    bool cmdLine()
    {
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        basicView.Line(x0, y0, x1, y1);
        gx1 = x1;
        gy1 = y1;

        return false;
    }

    /// <summary>
    /// Takes only the end point. The start comes from gx1 and gy1, which are then moved to the new
    /// end, so a chain of calls draws connected segments.
    /// </summary>
    bool cmdLineTo()
    {
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        basicView.Line(gx1, gy1, x1, y1);
        gx1 = x1;
        gy1 = y1;
        return false;
    }

    /// <summary>
    /// The stipple pattern is popped as a real and cast to uint.
    /// </summary>
    bool cmdLineStipple()
    {
        uint stipple = (uint)vmStack.Pop().Real;
        basicView.SetLineStipple(stipple);
        return false;
    }

    /// <summary>
    /// Same stack layout as cmdLine, and it updates the same pen position. Smooth and plain line
    /// calls can therefore be mixed in one chain.
    /// </summary>
    bool cmdSmoothLine()
    {
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        basicView.SmoothLine(x0, y0, x1, y1);
        gx1 = x1;
        gy1 = y1;

        return false;
    }

    /// <summary>
    /// Starts at the shared pen position, exactly like cmdLineTo, and advances it to (x1, y1).
    /// </summary>
    bool cmdSmoothLineTo()
    {
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        basicView.SmoothLine(gx1, gy1, x1, y1);
        gx1 = x1;
        gy1 = y1;
        return false;
    }

    /// <summary>
    /// A single integer size is popped and passed on.
    /// </summary>
    bool cmdBrush()
    {
        int size = (int)vmStack.Pop().Real;
        basicView.Brush(size);
        return false;
    }

    /// <summary>
    /// The bitmap is identified by a truncated numeric id.
    /// </summary>
    bool cmdBrushBitmap()
    {
        int bitmapId = (int)vmStack.Pop().Real;
        basicView.BrushBitmap(bitmapId);
        return false;
    }

    /// <summary>
    /// The colour is the only argument and is cast to uint.
    /// </summary>
    bool cmdFill()
    {
        uint color = (uint)vmStack.Pop().Real;
        basicView.Fill(color);
        return false;
    }

    /// <summary>
    /// Takes nothing from the stack.
    /// </summary>
    bool cmdFillInk()
    {
        basicView.FillInk();
        return false;
    }

    /// <summary>
    /// Pops six integers: two points, then a width and height pushed last. The view receives false
    /// as the last argument, while cmdStripFill passes true.
    /// </summary>
    bool cmdStrip()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        basicView.Strip(x0, y0, x1, y1, w, h, false);
        return false;
    }

    /// <summary>
    /// Identical stack layout to cmdStrip; only the final flag differs.
    /// </summary>
    bool cmdStripFill()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        basicView.Strip(x0, y0, x1, y1, w, h, true);
        return false;
    }

    /// <summary>
    /// Pops h, w, y, x, so the program pushes x, y, w, h. The false flag separates this from
    /// cmdRectFill.
    /// </summary>
    bool cmdRect()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Rect(x, y, w, h, false);
        return false;
    }

    /// <summary>
    /// Same stack layout as cmdRect, with the flag set to true.
    /// </summary>
    bool cmdRectFill()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Rect(x, y, w, h, true);
        return false;
    }

    /// <summary>
    /// Takes no arguments from the stack.
    /// </summary>
    bool cmdAreaClr()
    {
        basicView.AreaClr();
        return false;
    }

    /// <summary>
    /// Pops y then x, so the program pushes x then y.
    /// </summary>
    bool cmdArea()
    {
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Area(x, y);
        return false;
    }

    /// <summary>
    /// Pops dy then dx, so the program pushes dx then dy.
    /// </summary>
    bool cmdAreaStep()
    {
        int dy = (int)vmStack.Pop().Real;
        int dx = (int)vmStack.Pop().Real;
        basicView.AreaStep(dx, dy);
        return false;
    }

    /// <summary>
    /// Takes no arguments from the stack.
    /// </summary>
    bool cmdAreaFill()
    {
        basicView.AreaFill();
        return false;
    }

    /// <summary>
    /// Pops radius, y, x, so the centre is pushed before the radius.
    /// </summary>
    bool cmdCircle()
    {
        int r = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Circle(x, y, r, false);
        return false;
    }

    /// <summary>
    /// Same layout as cmdCircle, with the flag set to true.
    /// </summary>
    bool cmdCircleFill()
    {
        int r = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Circle(x, y, r, true);
        return false;
    }

    /// <summary>
    /// Same stack layout as cmdRect, but the view's Ellipse method receives it.
    /// </summary>
    bool cmdEllipse()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Ellipse(x, y, w, h, false);
        return false;
    }

    /// <summary>
    /// Same layout as cmdEllipse, with the flag set to true.
    /// </summary>
    bool cmdEllipseFill()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Ellipse(x, y, w, h, true);
        return false;
    }

    /// <summary>
    /// Pops seven values. The three angles stay double and are not truncated, while the centre and
    /// radii are cast to int, so an angle of 45.5 arrives intact.
    /// </summary>
    bool cmdArc()
    {
        double endAngle = vmStack.Pop().Real;
        double startAngle = vmStack.Pop().Real;
        double angle = vmStack.Pop().Real;
        int ry = (int)vmStack.Pop().Real;
        int rx = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Arc(x, y, rx, ry, angle, startAngle, endAngle);
        return false;
    }

    /// <summary>
    /// Pops five values. The angle is pushed last and kept as double.
    /// </summary>
    bool cmdRadialLine()
    {
        double angle = vmStack.Pop().Real;
        int ry = (int)vmStack.Pop().Real;
        int rx = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.RadialLine(x, y, rx, ry, angle);
        return false;
    }

    /// <summary>
    /// Like cmdArc but without the leading angle argument: six values, with the start and end
    /// angles as doubles.
    /// </summary>
    bool cmdSlice()
    {
        double endAngle = vmStack.Pop().Real;
        double startAngle = vmStack.Pop().Real;
        int ry = (int)vmStack.Pop().Real;
        int rx = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Slice(x, y, rx, ry, startAngle, endAngle, false);
        return false;
    }

    /// <summary>
    /// Same layout as cmdSlice, with the flag set to true.
    /// </summary>
    bool cmdSliceFill()
    {
        double endAngle = vmStack.Pop().Real;
        double startAngle = vmStack.Pop().Real;
        int ry = (int)vmStack.Pop().Real;
        int rx = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Slice(x, y, rx, ry, startAngle, endAngle, true);
        return false;
    }

    /// <summary>
    /// Pops eight integers forming four points. The program pushes x0, y0 first and x3, y3 last.
    /// </summary>
    bool cmdBezierCurve()
    {
        int y3 = (int)vmStack.Pop().Real;
        int x3 = (int)vmStack.Pop().Real;
        int y2 = (int)vmStack.Pop().Real;
        int x2 = (int)vmStack.Pop().Real;
        int y1 = (int)vmStack.Pop().Real;
        int x1 = (int)vmStack.Pop().Real;
        int y0 = (int)vmStack.Pop().Real;
        int x0 = (int)vmStack.Pop().Real;
        basicView.BezierCurve(x0, y0, x1, y1, x2, y2, x3, y3);
        return false;
    }

    /// <summary>
    /// Pops y then x for the starting point.
    /// </summary>
    bool cmdFloodFill()
    {
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.FloodFill(x, y);
        return false;
    }

    /// <summary>
    /// Pops valign before halign, so the program pushes x, y, text, halign, valign. Both alignment
    /// numbers are cast to their enums without range checks.
    /// </summary>
    bool cmdText()
    {
        int valign = (int)vmStack.Pop().Real;
        int halign = (int)vmStack.Pop().Real;
        string text = vmStack.Pop().String;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Print(x, y, text, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// Same stack layout as cmdText.
    /// </summary>
    bool cmdPaste()
    {
        int valign = (int)vmStack.Pop().Real;
        int halign = (int)vmStack.Pop().Real;
        string text = vmStack.Pop().String;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.Paste(x, y, text, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// Pops halign before valign, the reverse of cmdText. Here the program pushes id, x, y, valign,
    /// halign.
    /// </summary>
    bool cmdBlitBitmap()
    {
        int halign = (int)vmStack.Pop().Real;
        int valign = (int)vmStack.Pop().Real;
        int dstY = (int)vmStack.Pop().Real;
        int dstX = (int)vmStack.Pop().Real;
        int bitmapId = (int)vmStack.Pop().Real;
        basicView.BlitBitmap(dstX, dstY, bitmapId, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// Pops nine values. The source window (sx, sy, sw, sh) is pushed after the bitmap id and
    /// before the destination.
    /// </summary>
    bool cmdBlitBitmapWindow()
    {
        int halign = (int)vmStack.Pop().Real;
        int valign = (int)vmStack.Pop().Real;
        int dstY = (int)vmStack.Pop().Real;
        int dstX = (int)vmStack.Pop().Real;
        int sh = (int)vmStack.Pop().Real;
        int sw = (int)vmStack.Pop().Real;
        int sy = (int)vmStack.Pop().Real;
        int sx = (int)vmStack.Pop().Real;
        int bitmapId = (int)vmStack.Pop().Real;
        basicView.BlitBitmap(dstX, dstY, bitmapId, sx, sy, sw, sh, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// The subtexture is popped as a string, between the destination and the bitmap id.
    /// </summary>
    bool cmdBlitBitmapSubtexture()
    {
        int halign = (int)vmStack.Pop().Real;
        int valign = (int)vmStack.Pop().Real;
        int dstY = (int)vmStack.Pop().Real;
        int dstX = (int)vmStack.Pop().Real;
        string subtextureId = vmStack.Pop().String;
        int bitmapId = (int)vmStack.Pop().Real;
        basicView.BlitBitmap(dstX, dstY, bitmapId, subtextureId, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// Same layout as cmdBlitBitmap, with a tile index in place of the bitmap id.
    /// </summary>
    bool cmdBlitTile()
    {
        int halign = (int)vmStack.Pop().Real;
        int valign = (int)vmStack.Pop().Real;
        int dstY = (int)vmStack.Pop().Real;
        int dstX = (int)vmStack.Pop().Real;
        int tileIndex = (int)vmStack.Pop().Real;
        basicView.BlitTile(dstX, dstY, tileIndex, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// The tiles argument is a string and is pushed first.
    /// </summary>
    bool cmdBlitTiles()
    {
        int halign = (int)vmStack.Pop().Real;
        int valign = (int)vmStack.Pop().Real;
        int dstY = (int)vmStack.Pop().Real;
        int dstX = (int)vmStack.Pop().Real;
        string tiles = vmStack.Pop().String;
        basicView.BlitTiles(dstX, dstY, tiles, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// Same layout as cmdBlitBitmap, with a tilemap id in place of the bitmap id.
    /// </summary>
    bool cmdBlitTilemap()
    {
        int halign = (int)vmStack.Pop().Real;
        int valign = (int)vmStack.Pop().Real;
        int dstY = (int)vmStack.Pop().Real;
        int dstX = (int)vmStack.Pop().Real;
        int tilemapId = (int)vmStack.Pop().Real;
        basicView.BlitTilemap(dstX, dstY, tilemapId, (HorizontalAlignment)halign, (VerticalAlignment)valign);
        return false;
    }

    /// <summary>
    /// Pops y then x.
    /// </summary>
    bool cmdShiftBitmap()
    {
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        basicView.ShiftBitmap(x, y);
        return false;
    }

    /// <summary>
    /// Pops dy then dx, so the program pushes dx then dy.
    /// </summary>
    bool cmdShiftBitmapRelative()
    {
        int dy = (int)vmStack.Pop().Real;
        int dx = (int)vmStack.Pop().Real;
        basicView.ShiftBitmapRelative(dx, dy);
        return false;
    }

    /// <summary>
    /// Direction is pushed before the pixel count. It is truncated to int and then cast to
    /// ScrollDirection.
    /// </summary>
    bool cmdRollBitmap()
    {
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.RollBitmap(direction, pixels);
        return false;
    }

    /// <summary>
    /// Direction and pixel count are pushed first, then the x, y, w, h window, so the window is
    /// popped first.
    /// </summary>
    bool cmdRollBitmapWindow()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.RollBitmap(direction, x, y, w, h, pixels);
        return false;
    }

    /// <summary>
    /// Same stack layout as cmdRollBitmap.
    /// </summary>
    bool cmdScrollBitmap()
    {
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.ScrollBitmap(direction, pixels);
        return false;
    }

    /// <summary>
    /// Same stack layout as cmdRollBitmapWindow.
    /// </summary>
    bool cmdScrollBitmapWindow()
    {
        int h = (int)vmStack.Pop().Real;
        int w = (int)vmStack.Pop().Real;
        int y = (int)vmStack.Pop().Real;
        int x = (int)vmStack.Pop().Real;
        int pixels = (int)vmStack.Pop().Real;
        ScrollDirection direction = (ScrollDirection)(int)vmStack.Pop().Real;
        basicView.ScrollBitmap(direction, x, y, w, h, pixels);
        return false;
    }

    /// <summary>
    /// Any nonzero real counts as true, so 0.5 gives true, even though (int)0.5 would give 0.
    /// </summary>
    bool cmdSmoothBitmap()
    {
        bool smooth = vmStack.Pop().Real != 0;
        basicView.SmoothBitmap(smooth);
        return false;
    }
    }
}

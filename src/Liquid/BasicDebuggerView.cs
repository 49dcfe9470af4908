/*
 * Implements a debugger panel for a BASIC interpreter, with five tabs switched by arrow buttons:
 * the program listing with the current line highlighted, variable values, a resource tree,
 * previews of the render layers, and previews of single sprites. Play, Pause, Slow and Stop
 * buttons at the bottom set the interpreter's pause and stepping flags. Holding Slow makes
 * interrupt request repeated steps. The shared lineMappings table turns BASIC line numbers into
 * listing rows; UpdateProgram rebuilds it when the interpreter raises programChanged, and
 * UpdateLine and IsBreakpoint read it. Constructor creates every child object and must run before
 * the view is used, and shutdown frees them all through the object pool.
 */
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
  public class BasicDebuggerView :
    View
  {
    public const uint OUTLINE =	0xFFFF00FF;

    /// <summary>
    /// The interpreter whose Code, Variables, BasicView and flags this view reads and drives; it is
    /// set in Constructor and dropped in shutdown.
    /// </summary>
    protected BasicInterpreter basicInterpreter;
    /// <summary>
    /// Index into tabs: 0 Code, 1 Variables, 2 Resources, 3 Render Stack, 4 Sprites. The switches
    /// in onClicked, onMouseWheel and render all use these same numbers.
    /// </summary>
    protected int tab;
    protected string[] tabs;

    protected Dictionary<int, int> lineMappings;
    /// <summary>
    /// Last line number reported through UpdateLine; Pause and Slow highlight it, and the status
    /// bar prints it.
    /// </summary>
    protected int currLineNumber;
    protected int lastLineNumber;
    protected int currLinePosition;
    /// <summary>
    /// Listing model shown by codeView; UpdateProgram replaces it whole each time the program
    /// changes.
    /// </summary>
    protected Code code;
    protected CodeView codeView;
    /// <summary>
    /// Cached drawing of the variable list; renderVariables stamps it into the client area instead
    /// of printing every row each frame.
    /// </summary>
    protected Bitmap variablesBitmap;
    protected VSB variablesVSB;
    /// <summary>
    /// Count, scroll position and scroll range at the last full redraw of variablesBitmap; if any
    /// of them differs from the current values, the next render redraws everything.
    /// </summary>
    protected int variablesCnt;
    protected int variablesTop;
    protected int variablesMax;
    protected BasicResourceTreeView resourceTreeView;
    protected VSB renderStackVSB;
    protected VSB spritesVSB;
    /// <summary>
    /// Hold-to-repeat state for the Slow button: isButtonDown is set on press, and interrupt uses
    /// lastTime (0 means not yet set) and sloMo to time the repeated steps.
    /// </summary>
    protected bool isButtonDown;
    protected int lastTime;
    protected bool sloMo;
    /// <summary>
    /// Texture drawn behind every preview so that transparent areas can be seen.
    /// </summary>
    protected Texture checkerboard;

    public BasicDebuggerView(Exec.Sandbox sandbox, int id) :
      base(sandbox, id)
    { }

    public override string Inspect()
    {
      return $"BasicDebuggerView (Size: {width}x{height})";
    }

    /// <summary>
    /// Builds the child views. The client area runs from y 40 down to height minus 105, leaving a
    /// 40-pixel top bar, a 40-pixel button bar and a 25-pixel status strip; with height 600,
    /// codeView is 495 pixels tall.
    /// </summary>
    public void Constructor(int width, int height, BasicInterpreter basicInterpreter)
    {
      base.Constructor(width, height);

      SetBorderColor(0xFF000000);
      SetBackgroundColor(0xF0303030);
      SetForegroundColor(0xFFFFFFFF);

      this.basicInterpreter = basicInterpreter;
      tab = 0;
      tabs = new string[]
      {
        "Code",
        "Variables",
        "Resources",
        "Render Stack",
        "Sprites"
      };

      lineMappings = new Dictionary<int, int>();
      code = sandbox.ObjectFactory.NewCode(true, thisId);

      // Centered on the view's horizontal middle with its top at y 40; its transparent background
      // lets the panel's own background show through.
      codeView = sandbox.ObjectFactory.NewCodeView(width, height - 80 - 25, code, false, thisId);
      codeView.Show();
      codeView.Move(width / 2, 40);
      codeView.VAlign(VerticalAlignment.Top);
      codeView.SetBackgroundColor(0x00000000);

      variablesBitmap = sandbox.ObjectFactory.NewBitmap(width, height - 40, thisId);

      // Each scroll bar is 16 pixels wide, as tall as the client area, and pinned by its top-right
      // corner to the view's right edge at y 40.
      int w = 16, h = height - 80 - 25, mn = 0, mx = h;
      variablesVSB = sandbox.ObjectFactory.NewVSB(w, h, 0, h, mn, mx, thisId);
      variablesVSB.Move(width, 40);
      variablesVSB.HAlign(HorizontalAlignment.Right);
      variablesVSB.VAlign(VerticalAlignment.Top);
      variablesVSB.SetBorderColor(0xFF000000);
      variablesCnt = 0;
      variablesTop = 0;
      variablesMax = 0;

      Font font = sandbox.GetResourceFont("Code", 15);
      variablesBitmap.SetFont(font);

      resourceTreeView = sandbox.ObjectFactory.NewBasicResourceTreeView(width, height - 80 - 25, basicInterpreter.BasicView, thisId);
      resourceTreeView.Move(width / 2, 40);
      resourceTreeView.VAlign(VerticalAlignment.Top);
      resourceTreeView.SetBackgroundColor(0x00000000);

      // This starts the render stack range at 288 * 4 + 16 = 1168, the same total renderStack
      // computes for four 256-pixel previews, each with a 32-pixel caption gap, below a 16-pixel
      // margin.
      mn = 0; mx = 288 * 4 + 16;
      renderStackVSB = sandbox.ObjectFactory.NewVSB(w, h, 0, h, mn, mx, thisId);
      renderStackVSB.Move(width, 40);
      renderStackVSB.HAlign(HorizontalAlignment.Right);
      renderStackVSB.VAlign(VerticalAlignment.Top);
      renderStackVSB.SetBorderColor(0xFF000000);

      mn = 0; mx = height - 80 - 25;
      spritesVSB = sandbox.ObjectFactory.NewVSB(w, h, 0, h, mn, mx, thisId);
      spritesVSB.Move(width, 40);
      spritesVSB.HAlign(HorizontalAlignment.Right);
      spritesVSB.VAlign(VerticalAlignment.Top);
      spritesVSB.SetBorderColor(0xFF000000);

      checkerboard = sandbox.ObjectFactory.NewTexture(thisId);
      checkerboard.Checkerboard(8, 8, 0xFF101010, 0xFF202020);

      // Double clicks are accepted so that onDoubleClicked can toggle breakpoints in the listing.
      acceptDoubleClick = true;
      // eventHandler reacts to both events: programChanged rebuilds the listing, and
      // clearVariables forces a full redraw of the variables.
      SubscribeEvent(basicInterpreter, "programChanged");
      SubscribeEvent(basicInterpreter, "clearVariables");
    }

    /// <summary>
    /// Resizes or moves each child to the new client area. Setting variablesCnt to -1 can never
    /// match a real count, so the next renderVariables does a full redraw on the resized bitmap.
    /// </summary>
    public override void Resize(int width, int height)
    {
      codeView.Resize(width, height - 80 - 25);
      codeView.Move(width / 2, 40);
      variablesBitmap.Resize(width, height - 40);
      variablesVSB.Move(width, 40);
      variablesCnt = -1;
      resourceTreeView.Resize(width, height - 80 - 25);
      resourceTreeView.Move(width / 2, 40);
      renderStackVSB.Move(width, 40);
      spritesVSB.Move(width, 40);
      base.Resize(width, height);
    }

    /// <summary>
    /// Puts the interpreter in the paused state, with the same flags the Pause button sets, but
    /// without moving the highlight.
    /// </summary>
    public void PauseDebugging()
    {
      basicInterpreter.IsProgramPaused = true;
      basicInterpreter.IsProgramSingleStepping = false;
      basicInterpreter.TakeStepInProgram = false;
      lastLineNumber = -1;
    }

    /// <summary>
    /// Starts single stepping with one step pending. Unlike the Slow button, it leaves isButtonDown
    /// false, so interrupt never repeats the step.
    /// </summary>
    public void SingleStepDebugging()
    {
      basicInterpreter.IsProgramPaused = false;
      basicInterpreter.IsProgramSingleStepping = true;
      basicInterpreter.TakeStepInProgram = true;
      isButtonDown = false;
      lastTime = 0;
      sloMo = false;
      lastLineNumber = -1;
    }

    /// <summary>
    /// Rebuilds the listing from the interpreter's sorted code, so rows come out in ascending
    /// line-number order. The local code shadows the field, which is why the field is written as
    /// this.code.
    /// </summary>
    public void UpdateProgram()
    {
      SortedList<int, string> code = basicInterpreter.Code;

      //Update the code
      lineMappings.Clear();
      currLineNumber = 0;
      lastLineNumber = -1;
      currLinePosition = 0;

      // The old listing and code view go back to the pool before replacements are made. A new
      // codeView is created because a code view takes its Code when it is created.
      sandbox.ObjectPool.Free(this.code);
      this.code = null;

      this.code = sandbox.ObjectFactory.NewBasicCode(true, thisId);
      List<string> lines = new List<string>();
      foreach (KeyValuePair<int, string> kvp in code)
      {
        int  lineNumber = kvp.Key;
        string line = kvp.Value;
        lineMappings[lineNumber] = lines.Count;
        lines.Add($"{lineNumber:D5} {line}");
      }
      this.code.SetLines(lines.ToArray());

      // Visibility is carried over, so a rebuild while another tab is open does not make the
      // listing appear over that tab.
      bool isCodeVisible = codeView.IsVisible;
      sandbox.ObjectPool.Free(codeView);
      codeView = null;

      codeView = sandbox.ObjectFactory.NewCodeView(width, height - 80 - 25, this.code, false, thisId);
      if (isCodeVisible)
        codeView.Show();
      codeView.Move(cx, 40);
      codeView.VAlign(VerticalAlignment.Top);
      codeView.SetBackgroundColor(0x00000000);
    }

    /// <summary>
    /// Called with the interpreter's current line and position. The highlight is recomputed only
    /// when the line number changes, while the position is stored on every call.
    /// </summary>
    public void UpdateLine(int lineNumber, int linePosition)
    {
      if (lineNumber != currLineNumber)
      {
        //Update the currLineNumber
        currLineNumber = lineNumber;
        currLinePosition = 0;

        //Highlight the appropriate line in the code
        if (lineMappings.ContainsKey(lineNumber))
        {
          int codeLineNumber = lineMappings[lineNumber];
          // The cursor follows the line only while paused or stepping, so a running program does
          // not keep dragging the cursor; the highlight moves in every case.
          if (basicInterpreter.IsProgramPaused || basicInterpreter.IsProgramSingleStepping)
            code.MoveCursorToLine(codeLineNumber);
          code.HighlightLine = codeLineNumber;
        }
        else
        {
          // A line number with no mapping, such as 0 before any program is loaded, removes the
          // highlight.
          code.HighlightLine = -1;
        }
        // Marks the code view as out of date so the new highlight is shown.
        codeView.InSync = false;
      }
      currLinePosition = linePosition;
    }

    /// <summary>
    /// Draws nothing here; on the Code tab the shown codeView child fills the client area.
    /// </summary>
    private void renderCode(Ortho gl, int x, int y)
    {
      //Do Nothing
    }

    /// <summary>
    /// Returns the name unchanged; updateVariablesBitmap passes every name through it before
    /// printing.
    /// </summary>
    private string expandVariable(string name)
    {
      return name;
    }

    /// <summary>
    /// Full redraw of the variable list at scroll offset yo, in 25-pixel rows. Names go in the left
    /// half, and values go in the right half over a darker band, with one ink for strings and
    /// another for all other types.
    /// </summary>
    private void updateVariablesBitmap(int yo)
    {
      Bitmap bitmap = variablesBitmap;
      bitmap.Clear(0x00000000);
      bitmap.Clip(0, 0, bitmap.Width - 1, bitmap.Height - 1);

      bitmap.Ink = 0x40000000;
      bitmap.RectangleFill(bitmap.Width / 2, y1, bitmap.Width - 1, y2);

      int x = 4;
      int y = -yo + 4;

      Font font = bitmap.Font;
      int screenWidth = bitmap.Width / 2;
      // Names are cut to the number of space widths that fit in half the bitmap, minus one; a
      // 400-pixel bitmap with a 9-pixel space gives 200 / 9 - 1 = 21 characters.
      int noOfCharsToPrint = screenWidth / font.GetWidth(' ') - 1;

      Dictionary<string, BasicInterpreter.Variable> variables = basicInterpreter.Variables;
      foreach (KeyValuePair<string, BasicInterpreter.Variable> kvp in variables)
      {
        string variableName = kvp.Key;
        BasicInterpreter.Variable variable = kvp.Value;

        // Rows entirely above the top are skipped but still advance y. With yo = 100, y starts at
        // -96, three rows are skipped (-96, -71, -46), and the fourth is drawn at -21, partly
        // clipped.
        if (y < -25)
        {
          y += 25;
          if (y >= bitmap.Height)
            break;
          continue;
        }

        variableName = expandVariable(variableName);
        bitmap.Ink = 0xFFFFFFFF;
        bitmap.Print(x, y, variableName.Substring(0, Math.Min(variableName.Length, noOfCharsToPrint)), HorizontalAlignment.Left, VerticalAlignment.Top);

        Value value = variable.Value;
        bitmap.Ink = (value.Type == ValueType.String) ? 0xFF288CDC : 0xFF50C88C;
        bitmap.Print(screenWidth + 4, y, value.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
        bitmap.Ink = 0xFFFFFFFF;

        y += 25;
        if (y >= bitmap.Height)
          break;
      }
    }

    /// <summary>
    /// Repaints only the value cells of variables flagged IsUpdated, and clears each flag. Rows are
    /// laid out by the same walk over Variables as the full redraw, and renderVariables picks the
    /// full redraw whenever the count, position or range changes.
    /// </summary>
    private void updateVariablesPartialBitmap(int yo)
    {
      Bitmap bitmap = variablesBitmap;
      int y = -yo + 4;

      Font font = bitmap.Font;
      int screenWidth = bitmap.Width / 2;
      int noOfCharsToPrint = screenWidth / font.GetWidth(' ') - 1;

      Dictionary<string, BasicInterpreter.Variable> variables = basicInterpreter.Variables;
      // A copy is enumerated, as the loop writes entries back into the dictionary.
      foreach (KeyValuePair<string, BasicInterpreter.Variable> kvp in new List<KeyValuePair<string, BasicInterpreter.Variable>>(variables))
      {
        string variableName = kvp.Key;
        BasicInterpreter.Variable variable = kvp.Value;

        if (y < -25)
        {
          y += 25;
          if (y >= bitmap.Height)
            break;
          continue;
        }

        if (variable.IsUpdated)
        {
          Value value = variable.Value;

          bitmap.Ink = 0x40000000;
          // Covers the old value text with the band color before the new value is printed.
          bitmap.RectangleFill(screenWidth, y - 1, bitmap.Width - 1, y + 23);

          bitmap.Ink = (value.Type == ValueType.String) ? 0xFF288CDC : 0xFF50C88C;
          bitmap.Print(screenWidth + 4, y, value.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
          bitmap.Ink = 0xFFFFFFFF;

          variable.IsUpdated = false;
          // Stores the variable back under its name with IsUpdated cleared, so the next partial
          // pass leaves that row alone.
          variables[variableName] = variable;
        }

        y += 25;
        if (y >= bitmap.Height)
          break;
      }
    }

    /// <summary>
    /// Sets the scroll range, then picks a full or a partial redraw of the cached bitmap before
    /// stamping it at the client top.
    /// </summary>
    private void renderVariables(Ortho gl, int x, int y)
    {
      VSB vsb = variablesVSB;
      int p = vsb.Position;
      int q = vsb.EndPosition;
      int min = 0;
      int count = basicInterpreter.Variables.Count;
      // The range becomes 25 pixels per variable once that reaches the bar's current maximum, and
      // is otherwise the client height. With height 600, 30 variables give 750 and 10 variables
      // give 495.
      int max = (count * 25 >= vsb.Max) ? count * 25 : height - 80 - 25;
      vsb.Change(p, q, min, max);

      if (count != variablesCnt || p != variablesTop || max != variablesMax)
      {
        updateVariablesBitmap(vsb.Position);
        variablesCnt = count;
        variablesTop = p;
        variablesMax = max;
      }
      else
      {
        updateVariablesPartialBitmap(vsb.Position);
      }

      gl.Ink = 0xFFFFFFFF;
      gl.Stamp(2, y, variablesBitmap);
    }

    private void renderResourceTreeView(Ortho gl, int x, int y)
    {
      //Rendering part is already handled by the BasicResourceTreeView
    }

    /// <summary>
    /// Shows the background color in a box fitted from a 1280 by 800 screen into 256 by 256,
    /// centered horizontally and 128 pixels below y1. The color is handed to ClipBegin, and the
    /// clip is closed at once.
    /// </summary>
    private void renderBackground(Ortho gl, int x1, int y1, uint color)
    {
      int cx = this.cx;
      int cy = y1 + 128;
      const int rw = 1280, rh = 800;
      int w, h; double sx, sy;
      Sprockets.Graphics.CalcImageScale(rw, rh, 256, 256, out w, out h, out sx, out sy);

      gl.PushMatrix();
      gl.Translate(cx, cy);

      int w2 = w / 2, h2 = h / 2;
      gl.ClipBegin(-w2, -h2, w2, h2, color, thisId, 0);
      gl.ClipEnd();

      gl.PopMatrix();
    }

    /// <summary>
    /// Previews the interpreter's screen sprite: the origin moves to the box center, the
    /// checkerboard is drawn clipped to the fitted box, and then the origin moves to the box's
    /// top-left corner and is scaled so that 1280 by 800 screen coordinates fit the box.
    /// </summary>
    private void renderScreen(Ortho gl, int x1, int y1)
    {
      BasicView basicView = basicInterpreter.BasicView;

      int w, h;
      double sx, sy;
      Sprockets.Graphics.CalcImageScale(1280, 800, 256, 256, out w, out h, out sx, out sy);

      int cx = this.cx;
      int cy = y1 + 128;
      int w2 = w / 2, h2 = h / 2;

      gl.PushMatrix();
      gl.Translate(cx, cy);

      gl.PushMatrix();
      gl.ClipBegin(-w2, -h2, w2, h2, 0x00000000, thisId, 0);

      gl.Ink = 0x80FFFFFF;
      gl.Stamp(0, 0, checkerboard, true);

      gl.Translate(-w2, -h2);
      gl.Scale(sx, sy);

      BasicView.FatScreen screen = basicView.Screen;
      // With screen mode None, only the checkerboard is shown.
      if (screen.Mode != BasicView.Mode.None)
      {
        Sprite sprite = screen.Sprite;
        if (sprite != null && sprite.IsVisible)
        { 
          // The font is saved and set back around VRender, so the captions printed next keep the
          // debugger's font.
          Font font = gl.Font;
          sprite.VRender(sprite.LiquidClass, gl);
          gl.SetFont(font);
        }
      }

      gl.ClipEnd();
      gl.PopMatrix();

      // Registers the preview box as region 0 of this view.
      gl.DepthLink(thisId, 0);
      gl.GhostRectangle(-w2, -h2, w2, h2);

      gl.PopMatrix();
    }

    /// <summary>
    /// Same preview as renderScreen, but for the one sprite passed in.
    /// </summary>
    private void renderSprite(Ortho gl, int x1, int y1, Sprite sprite)
    {
      BasicView basicView = basicInterpreter.BasicView;

      int w, h;
      double sx, sy;
      Sprockets.Graphics.CalcImageScale(1280, 800, 256, 256, out w, out h, out sx, out sy);

      int cx = this.cx;
      int cy = y1 + 128;
      int w2 = w / 2, h2 = h / 2;

      gl.PushMatrix();
      gl.Translate(cx, cy);

      gl.PushMatrix();
      gl.ClipBegin(-w2, -h2, w2, h2, 0x00000000, thisId, 0);

      gl.Ink = 0x80FFFFFF;
      gl.Stamp(0, 0, checkerboard, true);

      gl.Translate(-w2, -h2);
      gl.Scale(sx, sy);

      if (sprite != null && sprite.IsVisible)
      {
        Font font = gl.Font;
        sprite.VRender(sprite.LiquidClass, gl);
        gl.SetFont(font);
      }

      gl.ClipEnd();
      gl.PopMatrix();

      gl.DepthLink(thisId, 0);
      gl.GhostRectangle(-w2, -h2, w2, h2);

      gl.PopMatrix();
    }

    /// <summary>
    /// Draws all visible sprites together in one scaled preview; slot 0 of Sprites is skipped, just
    /// as in renderSprites.
    /// </summary>
    private void renderAllSprites(Ortho gl, int x1, int y1)
    {
      BasicView basicView = basicInterpreter.BasicView;

      int w, h;
      double sx, sy;
      Sprockets.Graphics.CalcImageScale(1280, 800, 256, 256, out w, out h, out sx, out sy);

      int cx = this.cx;
      int cy = y1 + 128;
      int w2 = w / 2, h2 = h / 2;

      gl.PushMatrix();
      gl.Translate(cx, cy);

      gl.PushMatrix();
      gl.ClipBegin(-w2, -h2, w2, h2, 0x00000000, thisId, 0);

      gl.Ink = 0x80FFFFFF;
      gl.Stamp(0, 0, checkerboard, true);

      gl.Translate(-w2, -h2);
      gl.Scale(sx, sy);

      BasicView.FatSprite[] sprites = basicView.Sprites;
      for (int i = 1; i < sprites.Length; i++)
      {
        BasicView.FatSprite fatSprite = sprites[i];
        Sprite sprite = fatSprite.Sprite;
        if (sprite != null && sprite.IsVisible)
        {
          Font font = gl.Font;
          // Each sprite is drawn with a border in the same solid color so that its bounds show,
          // and its own border is restored afterwards.
          uint border = sprite.Border;
          sprite.Border = 0xFFFFFFFF;
          sprite.VRender(sprite.LiquidClass, gl);
          sprite.Border = border;
          gl.SetFont(font);
        }
      }

      gl.ClipEnd();
      gl.PopMatrix();

      gl.DepthLink(thisId, 0);
      gl.GhostRectangle(-w2, -h2, w2, h2);

      gl.PopMatrix();
    }

    /// <summary>
    /// Previews the text screen scaled to the textmap bitmap's own size; nothing is drawn when the
    /// textmap has no bitmap.
    /// </summary>
    private void renderTextScreen(Ortho gl, int x1, int y1, Textmap textmap)
    {
      Bitmap textmapBitmap = textmap.Bitmap;
      if (textmapBitmap != null)
      {
        int cx = this.cx;
        int cy = y1 + 128;
        int cw = textmapBitmap.Width, ch = textmapBitmap.Height;

        int w, h;
        double sx, sy;
        Sprockets.Graphics.CalcImageScale(cw, ch, 256, 256, out w, out h, out sx, out sy);

        gl.PushMatrix();
        gl.Translate(cx, cy);

        int w2 = w / 2, h2 = h / 2;
        gl.ClipBegin(-w2, -h2, w2, h2, 0x00000000, thisId, 0);

        gl.Ink = 0x80FFFFFF;
        // The checkerboard is drawn at a corner offset of -128, -128 and not centered as in the
        // other previews.
        gl.Stamp(-128, -128, checkerboard, false);

        Bitmap textmapBackground = textmap.Background;
        if (textmapBackground != null)
        {
          Tileset tilesetFont = textmap.Tileset;

          gl.PushMatrix();
          // The background holds one pixel per tile, so it is scaled up by the tile size; with 8
          // by 16 tiles, each background pixel covers an 8 by 16 cell.
          gl.Scale(sx * tilesetFont.TileWidth, sy * tilesetFont.TileHeight);
          gl.Ink = 0xFFFFFFFF;
          gl.Stamp(0, 0, textmapBackground, true);
          gl.PopMatrix();
        }

        gl.Scale(sx, sy);
        gl.Ink = 0xFFFFFFFF;
        gl.Stamp(0, 0, textmapBitmap, true);

        gl.ClipEnd();
        gl.PopMatrix();
      }
    }

    /// <summary>
    /// Stacks four captioned previews (Background, Screen, Sprites, Text Screen), each taking 256 +
    /// 32 = 288 pixels below a 16-pixel margin, and scrolls them with renderStackVSB.
    /// </summary>
    private void renderStack(Ortho gl, int x, int y)
    {
      BasicView basicView = basicInterpreter.BasicView;

      VSB vsb = renderStackVSB;
      int p = vsb.Position;
      int q = vsb.EndPosition;
      int min = 0, max = 16;

      //Background
      max += 256 + 32;

      //Screen
      max += 256 + 32;

      //Sprites
      max += 256 + 32;

      //Text screen
      max += 256 + 32;

      vsb.Change(p, q, min, max);

      int x1 = cx - 256 / 2, x2 = cx + 256 / 2;
      // The sections start at yo; at y = 40 with scroll position 300 they begin at -244, 44, 332
      // and 620.
      int yo = y - vsb.Position + 16;

      gl.Ink = 0xFFFFFFFF;

      // A section is drawn only when its 288-pixel span overlaps the view's y1 to y2 range, so
      // off-screen previews cost nothing.
      if (yo + 256 + 32 > y1 && yo < y2)
      {
        string msg = "Background";
        // The background color is read from the view's background-color attribute.
        uint color = (uint)basicView.GetAttribute("background-color").CastToColor();
        renderBackground(gl, x1, yo, color);
        gl.Ink = 0xFFFFFFFF;
        gl.Print(cx, yo + 256 + 16, msg, HorizontalAlignment.Center, VerticalAlignment.Center);
        gl.Ink = 0xFF000000;
        gl.Rectangle(x1, yo, x2, yo + 256);
      }
      yo += 256 + 32;

      BasicView.FatScreen screen = basicView.Screen;
      if (yo + 256 + 32 > y1 && yo < y2)
      { 
        string msg = "Screen";
        uint color = 0xFF000000;
        renderScreen(gl, x1, yo);
        gl.Ink = 0xFFFFFFFF;
        gl.Print(cx, yo + 256 + 16, msg, HorizontalAlignment.Center, VerticalAlignment.Center);
        gl.Ink = color;
        gl.Rectangle(x1 - 1, yo - 1, x1 + 256, yo + 256);
      }
      yo += 256 + 32;

      if (yo + 256 + 32 > y1 && yo < y2)
      { 
        string msg = "Sprites";
        uint color = 0xFF000000;
        renderAllSprites(gl, x1, yo);
        gl.Ink = 0xFFFFFFFF;
        gl.Print(cx, yo + 256 + 16, msg, HorizontalAlignment.Center, VerticalAlignment.Center);
        gl.Ink = color;
        gl.Rectangle(x1 - 1, yo - 1, x1 + 256, yo + 256);
      }
      yo += 256 + 32;

      if (yo + 256 + 32 > y1 && yo < y2)
      { 
        Textmap textmap = basicView.Textmap;
        renderTextScreen(gl, x1, yo, textmap);
        gl.Ink = 0xFFFFFFFF;
        gl.Print(cx, yo + 256 + 16, "Text Screen", HorizontalAlignment.Center, VerticalAlignment.Center);
        gl.Ink = 0xFF000000;
        gl.Rectangle(x1, yo, x2, yo + 256);
      }
    }

    /// <summary>
    /// Lists every visible sprite from slot 1 on as its own captioned preview, in two passes: the
    /// first sizes the scroll range at 16 + 288 per visible sprite (880 for three), and the second
    /// draws.
    /// </summary>
    private void renderSprites(Ortho gl, int x, int y)
    {
      BasicView basicView = basicInterpreter.BasicView;

      VSB vsb = spritesVSB;
      int p = vsb.Position;
      int q = vsb.EndPosition;
      int min = 0, max = 16;

      BasicView.FatSprite[] sprites = basicView.Sprites;
      for (int i = 1; i < sprites.Length; i++)
      {
        BasicView.FatSprite fatSprite = sprites[i];
        Sprite sprite = fatSprite.Sprite;
        if (sprite != null && sprite.IsVisible)
        { 
          //Sprite
          max += 256 + 32;
        }
      }

      vsb.Change(p, q, min, max);

      int x1 = cx - 256 / 2, x2 = cx + 256 / 2;
      int yo = y - vsb.Position + 16;

      gl.Ink = 0xFFFFFFFF;
      for (int i = 1; i < sprites.Length; i++)
      {
        BasicView.FatSprite fatSprite = sprites[i];
        Sprite sprite = fatSprite.Sprite;
        if (sprite != null && sprite.IsVisible)
        {
          if (yo + 256 + 32 > y1 && yo < y2)
          {
            int sx = sprite.GetAttribute("x-position").CastToInt();
            int sy = sprite.GetAttribute("y-position").CastToInt();

            // The caption shows the slot index and the sprite's x-position and y-position
            // attributes.
            string msg = $"Sprite {i} ({sx}, {sy})";
            uint color = 0xFF000000;
            renderSprite(gl, x1, yo, sprite);
            gl.Ink = 0xFFFFFFFF;
            gl.Print(cx, yo + 256 + 16, msg, HorizontalAlignment.Center, VerticalAlignment.Center);
            gl.Ink = color;
            gl.Rectangle(x1 - 1, yo - 1, x1 + 256, yo + 256);
          }
          yo += 256 + 32;
          // Once a section starts below y2, no later sprite can be visible, so the loop stops.
          if (yo > y2)
            break;
        }
      }
    }

    /// <summary>
    /// Handles presses on the button regions -3 to -6 that render registers; the base handler runs
    /// afterwards in every case.
    /// </summary>
    public override void onMouseDown(Object from, Object to, int region)
    {
      if (to == this)
      {
        switch (region)
        {
          //Play
          case -3:
            // Play on a running program clears the pause and step flags so it runs freely;
            // otherwise it starts the program.
            if (basicInterpreter.IsProgramRunning)
            {
              basicInterpreter.IsProgramPaused = false;
              basicInterpreter.IsProgramSingleStepping = false;
              basicInterpreter.TakeStepInProgram = false;
              lastLineNumber = -1;
            }
            else 
            {
              basicInterpreter.RunProgram();
              lastLineNumber = -1;
            }
            break;

          //Pause
          case -4:
            if (basicInterpreter.IsProgramRunning)
            {
              // Pause highlights and moves the cursor to the current line before pausing, so the
              // stopped line is in view.
              if (lineMappings.ContainsKey(currLineNumber))
              {
                int codeLineNumber = lineMappings[currLineNumber];
                code.MoveCursorToLine(codeLineNumber);
                code.HighlightLine = codeLineNumber;
              }
              else
              {
                code.HighlightLine = -1;
              }
              basicInterpreter.IsProgramPaused = true;
              basicInterpreter.IsProgramSingleStepping = false;
              basicInterpreter.TakeStepInProgram = false;
              lastLineNumber = -1;
            }
            break;

          //Slow
          case -5:
            if (basicInterpreter.IsProgramRunning)
            {
              //Highlight the appropriate line in the code
              if (lineMappings.ContainsKey(currLineNumber))
              {
                int codeLineNumber = lineMappings[currLineNumber];
                code.MoveCursorToLine(codeLineNumber);
                code.HighlightLine = codeLineNumber;
              }
              else
              {
                code.HighlightLine = -1;
              }
              basicInterpreter.IsProgramPaused = false;
              basicInterpreter.IsProgramSingleStepping = true;
              basicInterpreter.TakeStepInProgram = true;
              // Slow starts single stepping with one step pending and marks the button as held,
              // which lets interrupt switch to repeated steps after one second.
              isButtonDown = true;
              lastTime = 0;
              sloMo = false;
              lastLineNumber = -1;
            }
            else
            {
              // When nothing is running, Slow starts the program in debug mode.
              basicInterpreter.DebugProgram();
              lastLineNumber = -1;
            }
            break;

          //Stop
          case -6:
            if (basicInterpreter.IsProgramRunning)
            {
              basicInterpreter.IsProgramPaused = false;
              basicInterpreter.IsProgramSingleStepping = false;
              basicInterpreter.TakeStepInProgram = false;
              // The flags are cleared before StopProgram, so a later run does not start paused or
              // stepping.
              basicInterpreter.StopProgram();
              lastLineNumber = -1;
            }
            break;
        }
      }

      base.onMouseDown(from, to, region);
    }

    /// <summary>
    /// Any mouse-up on the view ends the hold-to-repeat stepping.
    /// </summary>
    public override void onMouseUp(Object from, Object to, int region)
    {
      if (to == this)
      {
        isButtonDown = false;
        lastTime = 0;
        sloMo = false;
      }
      base.onMouseUp(from, to, region);
    }

    /// <summary>
    /// Scrolls the bar of the current tab; Code and Resources have none here. Each unit of delta
    /// moves 800 / 8 = 100 pixels, so delta 1 moves up by 100, and the position is clamped at 0
    /// from below.
    /// </summary>
    public override void onMouseWheel(Object from, Object to, int delta)
    {
      if (to == this)
      {
        VSB vsb = null;

        switch (tab)
        {
          case 1:
            vsb = variablesVSB;
            break;
          case 3:
            vsb = renderStackVSB;
            break;
          case 4:
            vsb = spritesVSB;
            break;
        }

        if (vsb != null)
        {
          int p = vsb.Position;
          p -= delta * 800 / 8;
          if (p < 0)
            p = 0;
          vsb.SetPosition(p);
        }
      }
      base.onMouseWheel(from, to, delta);
    }

    /// <summary>
    /// The arrow regions -1 and -2 hide the current tab's child, step the tab index with
    /// wrap-around (left from tab 0 goes to 4), and show the new tab's child.
    /// </summary>
    public override void onClicked(Object from, Object to, int region)
    {
      if (to == this)
      {
        //Left and Right arrow buttons
        if (region == -1 || region == -2)
        {
          switch (tab)
          {
            case 0:
              codeView.Hide();
              break;
            case 1:
              variablesVSB.Hide();
              break;
            case 2:
              resourceTreeView.Hide();
              break;
            case 3:
              renderStackVSB.Hide();
              break;
            case 4:
              spritesVSB.Hide();
              break;
          }

          if (region == -1)
          {
            tab--;
            if (tab < 0)
              tab = tabs.Length - 1;
          }
          else
          {
            tab++;
            if (tab >= tabs.Length)
              tab = 0;
          }

          switch (tab)
          {
            case 0:
              codeView.Show();
              break;
            case 1:
              variablesVSB.Show();
              break;
            case 2:
              resourceTreeView.Show();
              break;
            case 3:
              renderStackVSB.Show();
              break;
            case 4:
              spritesVSB.Show();
              break;
          }
        }
        // Every click on this view returns here, so the base handler only sees clicks aimed at
        // other targets.
        return;
      }
      base.onClicked(from, to, region);
    }

    /// <summary>
    /// A line is a breakpoint when its listing row has an entry in codeView.BackgroundColors; the
    /// color stored there is not checked, and unmapped lines are never breakpoints.
    /// </summary>
    public bool IsBreakpoint(int lineNumber)
    {
      if (lineMappings.ContainsKey(lineNumber))
      {
        Dictionary<int,uint> backgroundColors = codeView.BackgroundColors;

        int codeLineNumber = lineMappings[lineNumber];
        if (backgroundColors.ContainsKey(codeLineNumber))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Double clicks on the listing toggle a colored background entry for the row under the cursor,
    /// and that entry is what IsBreakpoint checks. The selection is cleared afterwards, and the
    /// view is marked for refresh.
    /// </summary>
    public override void onDoubleClicked(Object from, Object to, int region)
    {
      if (to == codeView)
      {
        int cursorIndex = code.CursorIndex;
        int lineNumber = codeView.Code.GetLineNumberAt(cursorIndex);
        Dictionary<int, uint> backgroundColors = codeView.BackgroundColors;
        if (backgroundColors.ContainsKey(lineNumber))
          backgroundColors.Remove(lineNumber);
        else
          backgroundColors.Add(lineNumber, 0xFF0000FF);
        code.Unselect();
        codeView.InSync = false;
        return;
      }
      base.onDoubleClicked(from, to, region);
    }

    /// <summary>
    /// While Slow is held, nothing more happens for the first second after the press. After that,
    /// sloMo requests a step whenever more than 50 ms have passed, which gives roughly 20 steps per
    /// second.
    /// </summary>
    protected override void interrupt(int deltaTime)
    {
      base.interrupt(deltaTime);

      if (isButtonDown)
      {
        int systemClock = Program.SystemClock;
        if (lastTime == 0)
          lastTime = systemClock;

        //Slo-Mo is about 20 steps/sec
        if (!sloMo)
        {
          if (systemClock - lastTime > 1000)
            sloMo = true;
        }
        else
        {
          if (systemClock - lastTime > 50)
          {
            basicInterpreter.TakeStepInProgram = true;
            lastTime = systemClock;
          }
        }
      }
    }

    /// <summary>
    /// On clearVariables, the cache is zeroed; since the scroll range is never 0, the next
    /// renderVariables always does a full redraw and removes the old rows.
    /// </summary>
    protected override void eventHandler(Event evt)
    {
      base.eventHandler(evt);

      if (evt.Type == "programChanged")
      {
        UpdateProgram();
      }
      else if (evt.Type == "clearVariables")
      {
        variablesCnt = 0;
        variablesTop = 0;
        variablesMax = 0;
      }
    }

    /// <summary>
    /// Draws the bars, the arrow and button regions, the title, and the current tab's content,
    /// clipped to the client area as region 1, followed by the status bar.
    /// </summary>
    protected override void render(Ortho gl)
    {
      base.render(gl);

      Font courier = sandbox.GetResourceFont("Code", 15);
      gl.SetFont(courier);

      int x = 4;
      int y = 16;

      //Top and bottom black bars
      gl.Ink = 0x80000000;
      gl.DepthLink(thisId, -7);
      gl.RectangleFill(0, 0, width - 1, 39);
      gl.RectangleFill(0, height - 40, width - 1, height - 1);
      gl.DepthLink(thisId, 0);

      //Left and Right arrow buttons
      Image image = sandbox.GetResourceImage("left");
      // Each control gets a hover ink and a ghost rectangle linked to its negative region number,
      // and those numbers are what onClicked and onMouseDown receive.
      gl.Ink = (uint) (IsHoverOnly && GetHoverRegion == -1 ? 0xFF00FFFF : 0xFFFFFFFF);
      gl.Stamp(x1 + 4, y1 + y - 6, image);
      gl.DepthLink(thisId, -1);
      gl.GhostRectangle(x1, y1 + y, x1 + 24, y1 + y + 24);
      image = sandbox.GetResourceImage("right");
      gl.Ink = (uint) (IsHoverOnly && GetHoverRegion == -2 ? 0xFF00FFFF : 0xFFFFFFFF);
      gl.Stamp(x2 - 24 + 4, y1 + y - 6, image);
      gl.DepthLink(thisId, -2);
      gl.GhostRectangle(x2 - 24 - 1, y1 + y, x2 - 1, y1 + y + 24);
      gl.DepthLink(thisId, 0);

      //Draw the title bar
      gl.Ink = 0xFF00FF00;
      gl.Print(cx, y, tabs[tab], HorizontalAlignment.Center, VerticalAlignment.Top);
      y += 24;

      //Draw the buttons
      gl.Ink = (uint) (IsHoverOnly && GetHoverRegion == -3 ? 0xFF00FF00 : 0xFFFFFFFF);
      gl.Stamp(cx - 80, height - 40, sandbox.GetResourceImage("BasicPlay"));
      gl.DepthLink(thisId, -3);
      gl.GhostRectangle(cx - 80, height - 40, cx - 60 + 39, height - 1);

      gl.Ink = (uint) (IsHoverOnly && GetHoverRegion == -4 ? 0xFF00FFFF : 0xFFFFFFFF);
      gl.Stamp(cx - 40, height - 40, sandbox.GetResourceImage("BasicPause"));
      gl.DepthLink(thisId, -4);
      gl.GhostRectangle(cx - 40, height - 40, cx - 20 + 39, height - 1);

      gl.Ink = (uint) (IsHoverOnly && GetHoverRegion == -5 ? 0xFF0080FF : 0xFFFFFFFF);
      gl.Stamp(cx, height - 40, sandbox.GetResourceImage("BasicSlow"));
      gl.DepthLink(thisId, -5);
      gl.GhostRectangle(cx, height - 40, cx + 20 + 39, height - 1);

      gl.Ink = (uint) (IsHoverOnly && GetHoverRegion == -6 ? 0xFF0000FF : 0xFFFFFFFF);
      gl.Stamp(cx + 40, height - 40, sandbox.GetResourceImage("BasicStop"));
      gl.DepthLink(thisId, -6);
      gl.GhostRectangle(cx + 40, height - 40, cx + 60 + 39, height - 1);

      //Draw the bottom status bar
      gl.DepthLink(thisId, 0);

      //Line above the plus button bar
      gl.Ink = 0xFF000000;
      gl.Line(1, 39, width - 1, 39);
      gl.Line(1, height - 40, width - 1, height - 40);
      gl.Line(1, height - 40 - 25, width - 1, height - 40 - 25);

      //Client region
      gl.Ink = 0xFFFFFFFF;
      gl.ClipBegin(x1, y, x2, height - 40 - 25, 0x00000000, thisId, 1);

      switch (tab)
      {
        //Render the code
        case 0:
          renderCode(gl, x, y);
          break;

        //Draw the variables
        case 1:
          renderVariables(gl, x, y);
          break;

        //Draw the resource tree view
        case 2:
          renderResourceTreeView(gl, x, y);
          break;

        //Draw the render stack
        case 3:
          renderStack(gl, x, y);
          break;

        //Draw the sprites
        case 4:
          renderSprites(gl, x, y);
          break;
      }

      gl.ClipEnd();

      //Draw the status bar
      uint statusColor, msgColor;
      string statusMsg, msgMsg;

      // The status is checked in priority order: paused, then single stepping, then running, then
      // stopped.
      if (basicInterpreter.IsProgramPaused)
      {
        statusColor = 0xFF00FFFF;
        statusMsg = "PAUSED";
      }
      else if (basicInterpreter.IsProgramSingleStepping)
      {
        statusColor = 0xFF0080FF;
        statusMsg = "SINGLE STEPPING";
      }
      else if (basicInterpreter.IsProgramRunning)
      {
        statusColor = 0xFF00FF00;
        statusMsg = "RUNNING";
      }
      else
      {
        statusColor = 0xFF0000FF;
        statusMsg = "STOPPED";
      }

      msgColor = 0xFFFFFFFF;
      msgMsg = $"LN: {currLineNumber:D5}  LP: {currLinePosition:D3}  ERR: {((int) basicInterpreter.Error):D3}";

      gl.Ink = statusColor;
      gl.Print(x1 + 4, height - 20 - 25 - 5, statusMsg, HorizontalAlignment.Left, VerticalAlignment.Center);
      gl.Ink = msgColor;
      gl.Print(x2 - 4, height - 20 - 25 - 5, msgMsg, HorizontalAlignment.Right, VerticalAlignment.Center);
    }

    /// <summary>
    /// Returns the listing, the code view, the bitmap, the three scroll bars, the resource tree and
    /// the checkerboard to the pool, and drops the interpreter reference.
    /// </summary>
    protected override void shutdown()
    {
      basicInterpreter = null;

      sandbox.ObjectPool.Free(code);
      code = null;

      sandbox.ObjectPool.Free(codeView);
      codeView = null;

      sandbox.ObjectPool.Free(variablesBitmap);
      variablesBitmap = null;

      sandbox.ObjectPool.Free(variablesVSB);
      variablesVSB = null;

      sandbox.ObjectPool.Free(resourceTreeView);
      resourceTreeView = null;

      sandbox.ObjectPool.Free(renderStackVSB);
      renderStackVSB = null;

      sandbox.ObjectPool.Free(spritesVSB);
      spritesVSB = null;

      sandbox.ObjectPool.Free(checkerboard);
      checkerboard = null;

      base.shutdown();

      tabs = null;
    }
  }
}

/*
 * Shows a movable fatal-error box for a crashed process: a fixed 480 by 480 control drawn in
 * bitmap mode, with a text view of the call stack laid over the band between its lower rules.
 * refreshBitmap draws the bitmap text while the control is out of sync, and prefresh picks a new
 * backdrop color on every render pass. A mouse press starts a drag that interrupt follows until
 * release. A double click stops the crashed process and asks the compositor to clear the report.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

public class ErrorReport : Control
{
	protected Text text;
	protected TextView textView;

	protected Process crashedProcess;
	protected ErrorCode errorCode;
	protected string errorData;
	protected string filename;
	protected int lineNumber;

	/// <summary>
	/// Drag state: X and Y hold the control position and clickedX, clickedY the mouse position
	/// captured on mouse down; interrupt moves the box by the mouse delta from these.
	/// </summary>
	protected bool isMoving;
	protected int X;
	protected int Y;
	protected int clickedX;
	protected int clickedY;

	public ErrorReport(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return "ErrorReport"; }

	public void Constructor(Process crashedProcess, ErrorCode errorCode, string errorData, string filename = "", int lineNumber = 0)
	{
		Constructor(480, 480);

		UseBitmap();
		acceptDoubleClick = true;

		SetBorderColor(0xff000000);

		this.crashedProcess = crashedProcess;
		this.errorCode = errorCode;
		// An empty string becomes a placeholder; a null value passes through, and refreshBitmap
		// prints it as empty.
		this.errorData = errorData != "" ? errorData : "(no additional data available)";
		this.filename = filename;
		this.lineNumber = lineNumber;

		// Print our call stack.
		string[] lines = printCallStack();

		// Set up our text view.
		Font font = sandbox.GetResourceFont("Code", 15);
		text = sandbox.ObjectFactory.NewText(thisId);
		text.SetFont(font);
		text.SetLines(lines);

		textView = sandbox.ObjectFactory.NewTextView(400, 190, text, thisId);
		textView.SetBackgroundColor(0xC0000000);
		textView.Show();
		textView.HAlign(HorizontalAlignment.Left);
		textView.VAlign(VerticalAlignment.Top);
      // With height 480 this places the 400 by 190 view at (40, 200), filling the band between the
      // rules refreshBitmap draws at y 190 and 400, whose x range of 40 to 440 matches the view
      // width.
      textView.Move(40, (height / 2) - 40);
	}

	// This is effectively a stub, as this build of Liquid has no code to show.
	private void printCallFrame(List<string> text, int pc)
	{
		text.Add("auto generated code");
	}

	private string[] printCallStack()
	{
		List<string> text = new() { "main()" };
		return text.ToArray();
	}

	private void shadowPrint(int x, int y, string text, uint color = 0xffffffff)
	{
		// Draws a dark translucent copy one pixel down and right, then the text itself on top; the
		// bitmap ink stays at color afterwards.
		bitmap.Ink = 0xE0000000;
		bitmap.Print(x + 1, y + 1, text, HorizontalAlignment.Center, VerticalAlignment.Center);
		bitmap.Ink = color;
		bitmap.Print(x, y, text, HorizontalAlignment.Center, VerticalAlignment.Center);
	}
	
	public override void onMouseDown(Object from, Object to, int region)
	{
		if (to == this)
		{
			sandbox.Compositor.MoveToTop(this);
			isMoving = true;
			// The starting position comes from the position attributes, so the drag is relative to
			// where the box was, not to the mouse.
			X = GetAttribute("x-position").CastToInt();
			Y = GetAttribute("y-position").CastToInt();
			clickedX = Input.MouseXPosition;
			clickedY = Input.MouseYPosition;
			return;
		}
		
		base.onMouseDown(from, to, region);
	}
	
	public override void onMouseUp(Object from, Object to, int region)
	{
		if (to == this)
		{
			isMoving = false;
			return;
		}
		
		base.onMouseUp(from, to, region);
	}
	
	public override void onDoubleClicked(Object from, Object to, int region)
	{
		if (to == this)
		{
			crashedProcess.SetState(ProcessState.Stopped);
			sandbox.Compositor.ClearErrorReport(this);
			return;
		}
		
		base.onDoubleClicked(from, to, region);
	}

	protected override void prefresh()
	{
		base.prefresh();

		// Calculate a dynamic color for the backdrop.
		uint color = Color.Negative(Color.Plasma);
		// This runs on each render pass, so the backdrop can vary while the bitmap text is not
		// redrawn, because inSync is left untouched; all three state keys get the same color.
		SetBackgroundColor(color);
	}

	protected override void refreshBitmap()
	{
		base.refreshBitmap();

		// Get the name of the process that just crashed.
		string crashedProcessName = crashedProcess != null ? crashedProcess.LiquidClass.ToString() : "";

		// Calculate the center of the control.
		int cx = bitmap.Width / 2;
		int cy = bitmap.Height / 2;
		// cy starts at the top row (480 / 2 - 240 = 0); the steps below give text rows at 30, 70,
		// 100, 140, 170, 420 and 450 and rules at 120, 190 and 400.
		cy -= 240;

		// Display the error banner.
		Font font = sandbox.GetResourceFont("Sans", 20, FontFamily.Style.Bold);
		bitmap.SetFont(font);

		cy += 30;
		shadowPrint(cx, cy, "F A T A L   E R R O R !", 0xffffffff);

		cy += 40;
		bitmap.Ink = 0xff000000;
		font = sandbox.GetResourceFont("Sans", 15);
		bitmap.SetFont(font);
		bitmap.Print(cx, cy, "An error has been raised that cannot be handled.", HorizontalAlignment.Center, VerticalAlignment.Center);

		cy += 30;
		if (crashedProcessName != "")
		{
			bitmap.Print(cx, cy, "IOW, the " + crashedProcessName + " crashed.", HorizontalAlignment.Center, VerticalAlignment.Center);
		}

		cy += 20;
		bitmap.HLine(cx - 200, cx + 200, cy);

		cy += 20;
		font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
		bitmap.SetFont(font);
		bitmap.Print(cx, cy, $"{errorCode}", HorizontalAlignment.Center, VerticalAlignment.Center);

		cy += 30;
		font = sandbox.GetResourceFont("Sans", 15);
		bitmap.SetFont(font);
		bitmap.Print(cx, cy, errorData ?? "", HorizontalAlignment.Center, VerticalAlignment.Center);

		cy += 20;
		bitmap.HLine(cx - 200, cx + 200, cy);

		cy += 200 + 10;
		bitmap.HLine(cx - 200, cx + 200, cy);

		cy += 20;
		if (crashedProcessName != "")
		{
			bitmap.Print(cx, cy, "The " + crashedProcessName + " will be automatically unloaded.", HorizontalAlignment.Center, VerticalAlignment.Center);
		}

		cy += 30;
		bitmap.Print(cx, cy, "Double click this box to discard the error.", HorizontalAlignment.Center, VerticalAlignment.Center);
	}
	
	protected override void interrupt(int deltaTime)
	{
		base.interrupt(deltaTime);
		
		if (isMoving)
		{
			int dx = Input.MouseXPosition - clickedX;
			int dy = Input.MouseYPosition - clickedY;
			Move(X + dx, Y + dy);
		}
	}

	protected override void shutdown()
	{
		sandbox.ObjectPool.Free(text);
		text = null;

		sandbox.ObjectPool.Free(textView);
		textView = null;

		base.shutdown();
	}
}

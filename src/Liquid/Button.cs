using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

/// <summary>
/// Push button that draws a centred caption and sends a "clicked" message when pressed.
/// </summary>
public class Button : Control
{
	protected string caption;
	public string Caption { get { return caption; } }

	public Button(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return "Button"; }

	public void Constructor(int width, int height, string caption, Font font = null)
	{
		// The base constructor checks the size and sets up the font and colours before the display
		// list is made.
		Constructor(width, height, font);

		// Change into retained mode.
		UseDisplayList();

		// Set up our caption.
		this.caption = caption;

		// Set our styling.
		SetBorderColor(0xFFADADAD, 0xFFD77800, 0xFF995400);
		// The three colours are for normal, hover and pressed states in turn.
		SetBackgroundColor(0xFFE0E0E0, 0xFFFAF0E6, 0xFFF7E4CC);
	}

	public void SetCaption(string caption)
	{
		this.caption = caption;
		// The caption change is redrawn on the next render, which rebuilds the display list.
		inSync = false;
	}

	public override void onClicked(Object from, Object to, int region)
	{
		if (to == this)
		{
			// When we are clicked, we emit the "clicked" event.
			EchoMessage("clicked");
		}
	}

	// Called when we are being used in DisplayList mode.
	protected override void refreshDisplayList()
	{
		DisplayList displayList = this.displayList;

		// Restart our recording.
		displayList.Clear();

		// Calculate our colors.
		uint foregroundColor = aForegroundColor.CastToColor();

		// Set the font.
		displayList.SetFont(an);

		// Calculate the width of our text.
		int captionWidth = an.GetWidth(caption);
		int fontHeight = an.GetHeight();

		// Display our caption.
		int y = this.cy - fontHeight / 2;
		displayList.Ink = foregroundColor;
		displayList.Print(cx - captionWidth / 2, y + 1, caption, HorizontalAlignment.Left, VerticalAlignment.Top);

		// Finalize the recording.
		displayList.Compile();
	}

	// Called when we are being used in RealTime mode.
	protected override void render(Ortho gl)
	{
		base.render(gl);

		// If we are in DisplayList mode, we don't render anything because the refreshDisplayList method will have taken care of us.
		if (renderComponent != RenderComponent.RealTime)
		{
			return;
		}

		// Calculate our colors.
		uint foregroundColor = aForegroundColor.CastToColor();

		// Render our text based on the font.
		gl.SetFont(an);

		// Calculate the width of our text.
		int captionWidth = an.GetWidth(caption);
		int fontHeight = an.GetHeight();

		// Display our caption.
		int y = this.cy - fontHeight / 2;
		gl.Ink = foregroundColor;
		gl.Print(cx - captionWidth / 2, y + 1, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
	}
}

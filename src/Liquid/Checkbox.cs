using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

/// <summary>
/// Checkbox with a toggled state, drawn as a box image followed by its caption.
/// </summary>
public class Checkbox : Control
{
	protected bool state;
	protected string caption;
	public bool State { get { return state; } }
	public string Caption { get { return caption; } }

	public Checkbox(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return "Checkbox"; }

	public void Constructor(int width, int height, string caption, Font font = null)
	{
		Constructor(width, height, font);

		// Change into retained mode.
		UseDisplayList();

		// Set up our caption.
		this.caption = caption;

		// Set the default state.
		state = false;
	}

	public void Check()
	{
		state = true;
		inSync = false;
	}

	public void SetCaption(string caption)
	{
		this.caption = caption;
		inSync = false;
	}

	public void Toggle()
	{
		state = !state;
		inSync = false;
	}

	public void Uncheck()
	{
		state = false;
		inSync = false;
	}

	public override void onClicked(Object from, Object to, int region)
	{
		if (to == this)
		{
			// The state flips before "clicked" is sent, so listeners read the new State.
			Toggle();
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

		// Set our font.
		displayList.SetFont(an);

		// Calculate the width of our text.
		int fontHeight = an.GetHeight();

		// Display our box.
		int y = this.cy - fontHeight / 2;
		displayList.Ink = 0xffffffff;

		if (!state)
		{
			// The 16-pixel box image is placed 8 pixels from the left edge and centred on cy.
			displayList.Stamp(x1 + 8, cy - 8, sandbox.GetResourceImage("Checkbox1"));
		}
		else
		{
			displayList.Stamp(x1 + 8, cy - 8, sandbox.GetResourceImage("Checkbox2"));
		}

		// Display our caption.
		displayList.Ink = foregroundColor;
		// The caption starts 32 pixels in, clear of the box image.
		displayList.Print(x1 + 1 + 32, y + 1, caption, HorizontalAlignment.Left, VerticalAlignment.Top);

		// Finalize the recording.
		displayList.Compile();
	}
}

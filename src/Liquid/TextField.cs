using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

/// <summary>
/// Single-line editable text. With keyboard focus it takes printable keys at its cursor and the
/// editing keys; every other key (Enter included) travels on to its parents.
/// </summary>
public class TextField : Control
{
	protected string text;
	protected int cursorIndex;

	/// <summary>
	/// The text as typed so far; Form saves it as the field's caption.
	/// </summary>
	public string Caption { get { return text; } }

	public TextField(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return $"TextField (\"{text}\")"; }

	public void Constructor(int width, int height, string text, Font font = null)
	{
		// A null font gets the Control default.
		Constructor(width, height, font);

		this.text = text ?? "";
		cursorIndex = this.text.Length;

		SetBorderColor(0xFFADADAD, 0xFFD77800, 0xFF995400);
		SetBackgroundColor(0xFFFFFFFF);
	}

	public string GetText()
	{
		return text;
	}

	public override void onKeyDown(Object from, Object to, int key)
	{
		if (to == this && !Input.ControlKey && !Input.AltKey)
		{
			switch ((LiquidKey)key)
			{
				case LiquidKey.Left:
					if (cursorIndex > 0) cursorIndex--;
					return;
				case LiquidKey.Right:
					if (cursorIndex < text.Length) cursorIndex++;
					return;
				case LiquidKey.Home:
					cursorIndex = 0;
					return;
				case LiquidKey.End:
					cursorIndex = text.Length;
					return;
				case LiquidKey.Backspace:
					if (cursorIndex > 0)
					{
						text = text.Remove(cursorIndex - 1, 1);
						cursorIndex--;
					}
					return;
				case LiquidKey.Delete:
					if (cursorIndex < text.Length)
					{
						text = text.Remove(cursorIndex, 1);
					}
					return;
				default:
					// Only printable ASCII, 32 to 126, is inserted.
					if ((key >= 32) && (key <= 126))
					{
						text = text.Insert(cursorIndex, ((char)key).ToString());
						cursorIndex++;
						return;
					}
					break;
			}
		}

		base.onKeyDown(from, to, key);
	}

	protected override void render(Ortho gl)
	{
		base.render(gl);

		uint color = aForegroundColor.CastToColor();

		gl.SetFont(an);
		int textHeight = an.GetHeight();
		int textY = cy - textHeight / 2;

		// The text slides left once the cursor would pass the right edge, so the cursor stays in
		// view; the control's clip cuts off the rest.
		int cursorX = an.GetWidth(text.Substring(0, cursorIndex));
		int scroll = Math.Max(0, cursorX - (x2 - x1 - 6));
		int textX = x1 + 3 - scroll;

		gl.Ink = color;
		gl.Print(textX, textY + 1, text, HorizontalAlignment.Left, VerticalAlignment.Top);

		if (HasFocus)
		{
			gl.Line(textX + cursorX, textY, textX + cursorX, textY + textHeight);
		}
	}
}

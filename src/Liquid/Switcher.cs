using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

/// <summary>
/// Panel along the left edge below the header that holds the SwitcherView. It waits off screen
/// at x = -Width; Toggle slides it in, or out and then hides it. The Compositor draws it itself
/// while it is visible.
/// </summary>
public class Switcher : Control
{
	public const int WIDTH = 320;
	private const int DURATION = 250;

	protected SwitcherView switcherView;
	protected bool isClosing;

	public SwitcherView SwitcherView => switcherView;

	public Switcher(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return "Switcher"; }

	public new void Constructor()
	{
		int height = Program.ScreenHeight;

		Constructor(WIDTH, height, null);
		IncludeInRenderTree = false;
		HAlign(HorizontalAlignment.Left);
		VAlign(VerticalAlignment.Top);
		SetBorderColor(0xFF000000);

		switcherView = sandbox.ObjectFactory.NewSwitcherView(WIDTH, height, thisId);
		switcherView.HAlign(HorizontalAlignment.Left);
		switcherView.VAlign(VerticalAlignment.Top);
		switcherView.SetBackgroundColor(0xF0202020);
		switcherView.Show();
		// The root node, named after the sandbox, that the process nodes hang from.
		switcherView.Add(0, -1, Color.White, sandbox.Name, true);

		isClosing = false;
	}

	public void Toggle()
	{
		int y = GetAttribute("y-position").CastToInt();

		if (!isVisible || isClosing)
		{
			Show();
			MoveTo(0, y, DURATION, false);
			isClosing = false;
		}
		else
		{
			MoveTo(-width, y, DURATION, false);
			isClosing = true;
		}
	}

	protected override void interrupt(int deltaTime)
	{
		base.interrupt(deltaTime);

		// Hidden only once the slide out has finished exactly off screen.
		Attribute x = GetAttribute("x-position");
		if (isClosing && !x.IsInTransition && x.CastToInt() == -width)
		{
			Hide();
			isClosing = false;
		}
	}

	protected override void shutdown()
	{
		sandbox.ObjectPool.Free(switcherView);
		switcherView = null;
		base.shutdown();
	}
}

/*
 * Full-screen view used by App. It renders the object tree of its owning process, translated by
 * the view's position. Constructor clears the border and background colours and keeps the owning
 * process as an AppKit.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid;

public class AppView: View
{
	protected AppKit		appKit;

	public AppView(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

    public override string Inspect()
    {
        int width = (isScrollView == false) ? this.width : documentWidth;
        int height = (isScrollView == false) ? this.height : documentHeight;

        return $"AppView (Size: {width}x{height})";
    }

	public void Constructor(int width, int height)
	{
		Constructor(width, height, null);
		SetBorderColor(0);
		SetBackgroundColor(0);
		appKit = process as AppKit;
	}

	protected override void renderChildren(Ortho gl)
	{
		gl.PushMatrix();
		// Scroll offsets apply only while unlocked; a locked view translates by its position
		// alone.
		if (isLocked == false)
			gl.Translate(x1 - xOffset, y1 - yOffset);
		else
			gl.Translate(x1, y1);
		sandbox.ObjectTrees.RenderChildren(appKit.ThisId, gl);
		gl.PopMatrix();
	}

    protected override void shutdown()
    {
        base.shutdown();
		appKit = null;
    }
}

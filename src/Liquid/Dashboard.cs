/*
 * Builds a full-screen app with a black background and a dashboard wallpaper, then places one
 * DashboardView inside it. shutdown returns that view to the object pool before base cleanup runs.
 */
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid {
  public class Dashboard : App {

    protected DashboardView dashboardView;

    public Dashboard(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "Dashboard";
    }

    public void Constructor(string arguments) {
      base.Constructor(arguments);
      menuBar.Active    = false;
      menuBar.Draggable = false;
      Background(0xFF000000);
      Background(Program.AssetsPath + @"Wallpaper/Dashboard.jpg", true);

      int width  = screen.BackingStore.Width;
      int height = screen.BackingStore.Height;

      // The view is 100 units smaller than the backing store on each axis, so a 1920x1080 store
      // gives 1820x980.
      dashboardView = sandbox.ObjectFactory.NewDashboardView(width - 100, height - 100, thisId);
      dashboardView.Show();
      // Move gets the screen center, shifted down by half of Program.MenuBarHeight.
      dashboardView.Move(width / 2, height / 2 + Program.MenuBarHeight / 2);
    }

    protected override void setLiquidClass() {
      name = "Dashboard";
    }

    protected override void shutdown() {
      // The view is freed before base.shutdown, and the field is nulled so it no longer refers to
      // the pooled object.
      sandbox.ObjectPool.Free(dashboardView);
      dashboardView = null;
      base.shutdown();
    }

  }
}

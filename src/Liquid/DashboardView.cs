/*
 * Lists every other sandbox as a stack of 200-high DashboardItems and scrolls them with the mouse
 * wheel. Items are rebuilt whenever Program.Exec reports a workload change. refresh then clamps
 * the scroll offset and moves each item into place before the base view renders. Clicking an item
 * either toggles the dashboard or switches to that sandbox.
 */
using System;
using System.Collections.Generic;

using OpenTK.Graphics.OpenGL;

using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid {

  public class DashboardView : View {
    private const int HEIGHT = 200;
    /// <summary>
    /// The scroll position. Row n is placed at -yOffset + n * 200.
    /// </summary>
    private int yOffset;
    private List<DashboardItem> dashboardItems;

    public DashboardView(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "DashboardView";
    }

    public void Constructor(int width, int height) {
      Constructor(width, height, null);
      SetBorderColor(0xFF000000);
      SetBackgroundColor(0x80000000);
      yOffset = 0;
      dashboardItems = new List<DashboardItem>();
      loadDashboardItems();
    }

    private DashboardItem add(Sandbox monitor) {
      // Each item is as wide as the view.
      DashboardItem item = sandbox.ObjectFactory.NewDashboardItem(width, HEIGHT, monitor, thisId);
      dashboardItems.Add(item);
      return item;
    }

    private void clearDashboardItems() {
      // Items are pooled objects, so they are freed back to the pool before the list is emptied.
      foreach (var item in dashboardItems) {
        sandbox.ObjectPool.Free(item);
      }

      dashboardItems.Clear();
    }

    private void loadDashboardItems() {
      clearDashboardItems();

      foreach (var monitor in Program.Exec.Sandboxes) {
        // The sandbox hosting the dashboard is left out of the list.
        if (monitor != sandbox) {
          add(monitor);
        }
      }
    }

    private void refresh() {
      if (Program.Exec.WorkloadChanged) {
        loadDashboardItems();
        Program.Exec.ResetWorkloadChanged();
      }

      // This counts all sandboxes, including the one left out of the list. Example: 5 sandboxes
      // and a view 600 high give 1000, so yOffset is capped at 399.
      int virtualHeight = Program.Exec.Sandboxes.Count * HEIGHT;

      if (yOffset > virtualHeight - height - 1) {
        yOffset = virtualHeight - height - 1;
      }

      // This check comes after the upper cap, so when the content is shorter than the view, a
      // negative cap becomes 0.
      if (yOffset < 0) {
        yOffset = 0;
      }

      int yPos = -yOffset;

      for (int n = 0; n < dashboardItems.Count; n++) {
        DashboardItem item = dashboardItems[n];

        item.Show();
        item.Move(0, yPos);
        yPos += HEIGHT;
      }
    }

    public override void onClicked(Object from, Object to, int region) {
      foreach (var item in dashboardItems) {
        if (to == item) {
          Sandbox monitor = item.Monitor;

          // Clicking the sandbox that is already active toggles the dashboard instead of
          // reselecting it.
          if (Program.RenderEngine.ActiveSandbox == monitor) {
            Program.RenderEngine.ToggleDashboard();
          } else {
            Program.RenderEngine.GotoSandbox(monitor);
          }
        }
      }
    }

    public override void onMouseWheel(Object from, Object to, int delta) {
      foreach (var item in dashboardItems) {
        if (to == item) {
          // Each wheel notch moves 50 units, and a positive delta lowers yOffset. The value is
          // clamped on the next refresh.
          yOffset -= (delta * 50);
        }
      }
    }

    protected override void render(Ortho gl) {
      if (Program.Exec.WorkloadChanged) {
        loadDashboardItems();
        Program.Exec.ResetWorkloadChanged();
      }

      refresh();
      base.render(gl);
    }

    protected override void shutdown() {
      // Items are freed before the list is dropped and base shutdown runs.
      clearDashboardItems();
      dashboardItems = null;
      base.shutdown();
    }

  }

}

/*
 * Sets up an App-derived program with a gray background, no beep, a close confirmation caption and
 * an about box. Messages and shutdown go straight to the base class.
 */
using System.Windows.Forms;


using BrivoZo.Exec;

namespace BrivoZo.Liquid {
  public class Bench : App {

    public Bench(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "Bench";
    }

    /// <summary>
    /// The base Constructor runs first. init runs last, after the menu bar, background and caption
    /// settings are applied.
    /// </summary>
    public void Constructor(string arguments) {
      base.Constructor(arguments);
      menuBar.Draggable = false;
      Background(0xFF808080);
      beep           = false;
      closeCaption   = "Are you sure you want to close this Sandbox?";
      AboutBox(name, "Copyright 2025 by Sam Sample", "All Rights Reserved Worldwide");

      init();
    }

    protected override void setLiquidClass() {
      // name is later passed to AboutBox as its first argument.
      name = "Bench";
    }

    private void init() {
      int width  = screen.BackingStore.Width;
      int height = screen.BackingStore.Height;
    }

    protected override void messageHandler(Message message) {
      base.messageHandler(message);
    }

    protected override void shutdown() {
      base.shutdown();
    }

  }
}

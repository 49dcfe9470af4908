/*
 * Sets up the app with a wallpaper, beep on, a close caption and an about box. It also handles two
 * self-addressed messages that fade and then hide a logo sprite. shutdown frees the sprite.
 */
using System;

using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid {
  public class Workbench : App {

    protected Sprite sprite;

    public Workbench(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "Workbench";
    }

    public void Constructor(string arguments) {
      base.Constructor(arguments);
      menuBar.Draggable = false;

      Background(Program.AssetsPath + @"Wallpaper/Workbench.jpg", true);

      beep         = true;
      closeCaption = "This will close all Sandboxes. Are you sure you want to exit BrivoZo?";
      AboutBox(name, "Copyright 2025 by Sam Sample", "All Rights Reserved Worldwide");

      init();
    }

    protected override void setLiquidClass() {
      name = "Workbench";
    }


    private void init() {
      int width  = screen.BackingStore.Width;
      int height = screen.BackingStore.Height;
    }

    protected override void messageHandler(Message message) {
      if (message.To == this) {
        switch (message.Type) {
          case "fadeOutLogo":
            // Fades over 500 and schedules hideLogo after the same 500, so the hide follows the
            // end of the fade.
            sprite.AlphaTo(0, 500);
            sandbox.Router.DelayMessage(this, this, "hideLogo", "", thisId, 500);
            return;

          case "hideLogo":
            sprite.Hide();
            return;
        }
      }

      // Messages not handled above, or not addressed to this app, go to the base handler.
      base.messageHandler(message);
    }

    protected override void shutdown() {

      sandbox.ObjectPool.Free(sprite);
      sprite = null;
      base.shutdown();
    }

  }
}

/*
 * Builds the global bar across the top of the display. Its left toolbar holds the Switcher and
 * Liquid BASIC buttons plus live readouts, and its right toolbar creates sandboxes, moves between
 * them and toggles the dashboard. The constructor stores the item handles returned for the
 * readouts and the Add button. UpdateToolBars rewrites the readout texts and enables or disables
 * the Add group, while onClicked dispatches presses by toolbar and region id. The memory readout
 * is throttled through a static timestamp shared by every instance.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    /// <summary>Global GUI element</summary>
    public class SandBar : GraphicElement
    {
        /// <summary>
        /// The default background color of the sandbar when in debug mode is an opaque gray.
        /// It is not intended to be changed at runtime.
        /// </summary>
        public const uint DEBUG_BACKGROUND_COLOR = 0xFFBEBEBEU;

        protected ToolBar leftToolBar;
        protected ToolBar rightToolBar;
        protected bool allowNewSandboxes;
        /// <summary>
        /// Item handles returned by AddText and AddButton, passed back to SetText, EnableItem and
        /// DisableItem.
        /// </summary>
        protected int toolBarMouseXY;
        protected int toolBarPointingAtItIndex;
        protected int toolBarProcessesInUseIndex;
        protected int toolBarObjectsInUseIndex;
        protected int toolBarPoolResourcesInUseIndex;
        protected int toolBarMemoryInUseIndex;
        protected int toolBarFPS;
        protected int toolBarMouseZ;
        protected int toolBarIdIndex;
        protected int toolBarReferenceCountIndex;
        protected int toolBarFocusIdIndex;
        protected int toolBarAdd;
        protected int toolBarProjectApp;
        protected int toolBarCreator;
        protected int toolBarSchema;
        protected int toolBarTrainer;
        protected int sandboxesIndex;

        /// <summary>
        /// Static, so all SandBar instances share one memory-readout throttle; 0 means no sample
        /// has been taken yet.
        /// </summary>
        private static long lastTime = 0;

        public SandBar(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        /// <summary>
        /// Programmer-friendly description.
        /// </summary>
        /// <returns>The string "SandBar"</returns>
        public override string Inspect()
        {
            return "SandBar";
        }

        public void Constructor()
        {
            /* Superconstructor */
            base.Constructor();

            /* Instance variables */
            allowNewSandboxes = true;

            Font font11 = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

            // Left toolbar anchored at x 0; its button ids 101 and 108 are reused by the right
            // toolbar for other actions, so onClicked tells them apart by which toolbar was hit.
            leftToolBar = sandbox.ObjectFactory.NewToolBar(0, Program.ToolBarHeight, HorizontalAlignment.Left, thisId);
            leftToolBar.Show();
            leftToolBar.Move(0, 0);
            leftToolBar.AddButton("Switcher", 101, "Switcher", null, "");
            leftToolBar.AddSeparator();
            leftToolBar.AddButton("Code", 108, "Liquid BASIC", null, "");
            leftToolBar.AddSeparator();
            // Each readout starts with placeholder text that UpdateToolBars overwrites.
            toolBarMouseXY = leftToolBar.AddText(font11, "0,0", 80, "Mouse X,Y", 0xffe0e0e0);
            leftToolBar.AddSeparator();
            toolBarPointingAtItIndex = leftToolBar.AddText(font11, "Object", 320, "You're pointing at it", 0xffe0e0e0);
            leftToolBar.AddSeparator();
            toolBarProcessesInUseIndex = leftToolBar.AddText(font11, "0", 80, "Processes In Use", 0xffe0e0e0);
            leftToolBar.AddSeparator();
            toolBarObjectsInUseIndex = leftToolBar.AddText(font11, "0", 80, "Objects In Use", 0xffe0e0e0);
            leftToolBar.AddSeparator();
            toolBarMemoryInUseIndex = leftToolBar.AddText(font11, "0 MB", 80, "Memory In Use", 0xffe0e0e0);
            leftToolBar.AddSeparator();
            toolBarFPS = leftToolBar.AddText(font11, "FPS", 80, "Frames Per Second", 0xffe0e0e0);
            leftToolBar.AddSeparator();
            
            rightToolBar = sandbox.ObjectFactory.NewToolBar(0, Program.ToolBarHeight, HorizontalAlignment.Right, thisId);
            rightToolBar.Show();
            // Anchored at the screen's right edge, like MenuBar's toolbar.
            rightToolBar.Move(Program.ScreenWidth - 1, 0);
            rightToolBar.AddSeparator();
            toolBarAdd = rightToolBar.AddButton("Add", 101, "New Sandbox", null, "");
            rightToolBar.AddSeparator();
            rightToolBar.AddButton("Home", 106, "Home", null, "");
            rightToolBar.AddButton("Left", 107, "Previous Sandbox", null, "");
            rightToolBar.AddButton("Right", 108, "Next Sandbox", null, "");
            rightToolBar.AddSeparator();
            sandboxesIndex = rightToolBar.AddText(font11, "1 of 1", 80, "Sandboxes", 0xffe0e0e0);
            rightToolBar.AddSeparator();
            // Region 109 toggles the dashboard in onClicked.
            rightToolBar.AddPlasma(109, "Dashboard");

            // Above MenuBar's int.MaxValue - 1.
            Priority = int.MaxValue;
        }

        public void UpdateToolBars()
        {
            // Caps sandboxes at 16: with 16 open, the Add group is disabled here and Add is
            // ignored in onClicked.
            allowNewSandboxes = Program.Exec.Sandboxes.Count < 16;

            Framebuffer fb = sandbox.Root.DefaultFramebuffer;

            leftToolBar.SetText(toolBarMouseXY, $"{Input.MouseXPosition},{Input.MouseYPosition}");

            // A clicked object takes precedence over the hovered one; id 0 means nothing was hit,
            // and -1 is reported as TitleBar.
            int hitThing = sandbox.MouseClicked;
            int hitRegion = sandbox.MouseClickedRegion;
            if (hitThing == 0)
            {
                hitThing = sandbox.MouseHover;
                hitRegion = sandbox.MouseHoverRegion;
            }

            string hitInspect = "";
            if (hitThing > 0 && sandbox.ObjectPool[hitThing] != null)
            {
                Object obj = sandbox.ObjectPool[hitThing];
                // Toolbars describe the item at the given region rather than themselves.
                if (obj is ToolBar)
                {
                    hitInspect = ((ToolBar)obj).Inspect(hitRegion);
                }
                else
                {
                    hitInspect = obj.ToString();
                }
            }
            else if (hitThing == -1)
            {
                hitInspect = "TitleBar";
            }

            leftToolBar.SetText(toolBarFPS, $"FPS: {Program.RenderEngine.FPS}");
            leftToolBar.SetText(toolBarProcessesInUseIndex, $"{sandbox.ProcessCount}");
            leftToolBar.SetText(toolBarObjectsInUseIndex, $"{sandbox.ObjectPool.Count}");
            // Process memory is read on the first call and then only once the clock has moved
            // 5000000 past the last sample; the process handle is disposed by the using block.
            if (lastTime == 0 || sandbox.Clock >= lastTime + 5000000L)
            {
                string memoryInUse;
                using (var ramCounter = System.Diagnostics.Process.GetCurrentProcess())
                {
                    long memory = ramCounter.PrivateMemorySize64;
                    memoryInUse = $"{Util.FormatMemory(memory)}";
                }
                leftToolBar.SetText(toolBarMemoryInUseIndex, $"{memoryInUse}");
                lastTime = sandbox.Clock;
            }
            leftToolBar.SetText(toolBarPointingAtItIndex, $"{hitInspect}");

            if (allowNewSandboxes)
            {
                rightToolBar.EnableItem(toolBarAdd);
                rightToolBar.EnableItem(toolBarProjectApp);
                rightToolBar.EnableItem(toolBarCreator);
                rightToolBar.EnableItem(toolBarSchema);
                rightToolBar.EnableItem(toolBarTrainer);
            }
            else
            {
                rightToolBar.DisableItem(toolBarAdd);
                rightToolBar.DisableItem(toolBarProjectApp);
                rightToolBar.DisableItem(toolBarCreator);
                rightToolBar.DisableItem(toolBarSchema);
                rightToolBar.DisableItem(toolBarTrainer);
            }
            // SandboxIndex is zero-based, so index 0 with 3 sandboxes reads "1 of 3".
            rightToolBar.SetText(sandboxesIndex, $"{Program.RenderEngine.SandboxIndex + 1} of {Program.Exec.Sandboxes.Count}");
        }

        public override void onClicked(Object from, Object to, int region)
        {
            // The dashboard toggle works even while the dashboard is active; every other button is
            // ignored then.
            if (to == rightToolBar && region == 109)
            {
                Program.RenderEngine.ToggleDashboard();
            }
            else
            {
                if (!Program.RenderEngine.IsDashboardActive)
                {
                    if (to == leftToolBar)
                    {
                        switch (region)
                        {
                            case 101:
                                sandbox.Compositor.Switcher.Toggle();
                                break;
                            case 108:
                                sandbox.Root.OpenBasicInterpreter("");
                                break;
                        }
                    }
                    else if (to == rightToolBar)
                    {
                        switch (region)
                        {
                            case 101:
                                // The limit is checked again at click time, as well as by
                                // disabling the button in UpdateToolBars.
                                if (allowNewSandboxes)
                                {
                                    Program.Exec.LoadBench("");
                                }
                                break;
                            case 106:
                                Program.RenderEngine.GoHome();
                                break;
                            case 107:
                                Program.RenderEngine.PreviousSandbox();
                                break;
                            case 108:
                                Program.RenderEngine.NextSandbox();
                                break;
                        }
                    }
                }
            }
        }

        protected override void render(Ortho gl)
        {
            int x1 = Program.ScreenWidth - 1;
            // Rows 0 to MenuBarHeight - 2 are filled white and the black rule goes on row
            // MenuBarHeight - 1.
            int y1 = Program.MenuBarHeight;
            gl.Ink = 0xffffffff;
            gl.RectangleFill(0, 0, x1, y1 - 2);
            gl.Ink = 0xff000000;
            gl.Line(0, y1 - 1, x1, y1 - 1);
        }

        protected override void shutdown()
        {
            // Both toolbars were created for this bar in the constructor and are freed before
            // base.shutdown.
            sandbox.ObjectPool.Free(leftToolBar);
            leftToolBar = null;
            sandbox.ObjectPool.Free(rightToolBar);
            rightToolBar = null;
            base.shutdown();
        }
    }
}

/*
 * Schedules a set of sandboxes in time slices and routes keyboard, mouse and wheel input to
 * objects in the sandbox the render engine is showing. Each Load method builds a sandbox around
 * one process, calls Run on it and, except for the admin one, registers it through AddSandbox,
 * which also hands it to the render engine. The admin sandbox is never put in the list or the
 * queues. Epoch runs admin first, then rotates the other sandboxes through two queues until a time
 * budget is spent, removing any that finish. The input handlers share static state recording which
 * sandbox and object received a press, so the matching release goes to the same place.
 */
namespace BrivoZo.Exec
{
    using System.Collections.Generic;
    using Liquid;
    using DSL;
    using Sprockets;
    using OpenTK;

    /// <summary>
    /// Drives the Liquid system, but maintains the list of sandboxes and their job statuses.
    /// </summary>
    public class Exec
    {
        /// <summary>
        /// Value of Program.AtomicClock when the object was built or when the latest Epoch began;
        /// Epoch measures its time budget from it.
        /// </summary>
        private long time;
        /// <summary>
        /// Set whenever a sandbox is added or removed and cleared only by ResetWorkloadChanged, so
        /// a caller can poll it between epochs.
        /// </summary>
        private bool workloadChanged;
        /// <summary>
        /// Every sandbox added through AddSandbox, in insertion order; Epoch treats index 0
        /// specially and Kill empties the list from the front.
        /// </summary>
        private List<Sandbox> sandboxes;
        /// <summary>
        /// Sandboxes still due to run in the current epoch. Any left over when the budget runs out
        /// stay here and run first in the next epoch, ahead of those moved from waitQueue.
        /// </summary>
        private LinkedQueue<Sandbox> thisQueue;
        /// <summary>
        /// Sandboxes that already ran this epoch; Epoch moves them all to the back of thisQueue
        /// when it starts.
        /// </summary>
        private LinkedQueue<Sandbox> waitQueue;
        /// <summary>
        /// Built by LoadAdmin and evolved directly at the start of each Epoch, outside the queues,
        /// so LoadAdmin must run before the first Epoch.
        /// </summary>
        private Sandbox admin;
        private Dashboard dashboard;
        private Sandbox home;
        private Workbench workbench;
        private BasicInterpreter basicInterpreter;
        /// <summary>
        /// Static, so shared by every Exec: the sandbox that got the last key down, checked by
        /// KeyUp so a release is only forwarded to that same sandbox.
        /// </summary>
        private static Sandbox keySandbox;
        /// <summary>
        /// Sandbox that received the last mouse press or move on an object; MouseUp delivers to an
        /// object only while the active sandbox is still this one, then clears it.
        /// </summary>
        private static Sandbox mouseSandbox;
        /// <summary>
        /// Object that received the last key down or key press; KeyUp sends its release here rather
        /// than to whatever has focus now.
        /// </summary>
        private static Object keyFocus;
        /// <summary>
        /// SystemClock time of the last qualifying button release, used for the 500-unit
        /// double-click window; 0 means no release is pending.
        /// </summary>
        private static int mouseUpEventTime;
        private static int mouseRightUpEventTime;
        /// <summary>
        /// SystemClock value of the last wheel event that was handled; a second wheel event with
        /// the same value is dropped.
        /// </summary>
        private static int mouseWheelEventTime;

        public long Time { get { return time; } }
        public bool WorkloadChanged { get { return workloadChanged; } }
        public List<Sandbox> Sandboxes { get { return sandboxes; } }
        public Sandbox Admin { get { return admin; } }
        public Sandbox Home { get { return home; } }
        public BasicInterpreter BasicInterpreter { get { return basicInterpreter; } }
        public Sandbox KeySandbox { get { return keySandbox; } }
        public Sandbox MouseSandbox { get { return mouseSandbox; } }
        public Object KeyFocus { get { return keyFocus; } set { keyFocus = value; } }
        
        public Exec()
        {
            time = Program.AtomicClock;

            sandboxes = new List<Sandbox>();
            thisQueue = new LinkedQueue<Sandbox>();
            waitQueue = new LinkedQueue<Sandbox>();
        }

        public void AddSandbox(Sandbox sandbox)
        {
            sandboxes.Add(sandbox);
            // The render engine has to know the sandbox before GotoSandbox can switch to it, which
            // the Load methods do right after this call.
            Program.RenderEngine.AddSandbox(sandbox);
            // Going into thisQueue rather than waitQueue lets it run in the current round of Epoch
            // if the budget allows.
            thisQueue.Enqueue(sandbox);
            workloadChanged = true;
        }

        public void RemoveSandbox(Sandbox sandbox)
        {
            // Dropping it from both queues means Epoch never evolves it again, whichever queue it
            // was waiting in.
            thisQueue.Remove(sandbox);
            waitQueue.Remove(sandbox);
            sandboxes.Remove(sandbox);
            Program.RenderEngine.RemoveSandbox(sandbox);
            workloadChanged = true;
        }

        public void ResetWorkloadChanged()
        {
            workloadChanged = false;
        }

        public void LoadAdmin(string arguments)
        {
            // The admin sandbox is not passed to AddSandbox, so it has no entry in sandboxes or in
            // the render engine and is only driven by Epoch.
            admin = new Sandbox("Admin");
            dashboard = admin.ObjectFactory.NewDashboard(arguments);
            admin.AddProcess(dashboard);
            dashboard.Run();
        }

        public bool LoadBasicInterpreter(string arguments)
        {
            // Each home loader overwrites home; an earlier home sandbox stays in sandboxes and
            // keeps being scheduled.
            home = new Sandbox("Home");
            basicInterpreter = home.ObjectFactory.NewBasicInterpreter(arguments, 0);
            home.AddProcess(basicInterpreter);
            // Run is called before the sandbox is registered and shown; every loader keeps this
            // order.
            basicInterpreter.Run();

            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);

            // Always returns true; no load failure is reported here.
            return true;
        }

        public bool LoadBasicInterpreter(string path, string arguments)
        {
            home = new Sandbox("Home");
            // Same sequence as the other overload, with a path passed to the interpreter as well.
            basicInterpreter = home.ObjectFactory.NewBasicInterpreter(path, arguments, 0);
            home.AddProcess(basicInterpreter);
            basicInterpreter.Run();

            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);

            return true;
        }

        public bool LoadHome(string arguments)
        {
            home = new Sandbox("Home");
            workbench = home.ObjectFactory.NewWorkbench(arguments);
            home.AddProcess(workbench);
            workbench.Run();

            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);

            return true;
        }

        public void LoadBench(string arguments)
        {
            // Bench sandboxes are kept in no field of their own; they are reachable only through
            // sandboxes.
            Sandbox sandbox = new Sandbox("Sandbox");
            Bench bench = sandbox.ObjectFactory.NewBench(arguments);
            sandbox.AddProcess(bench);
            bench.Run();

            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void KeyDown(int key)
        {
            // Input is updated for every key event, even when no sandbox is active or the signal
            // is lost.
            Input.KeyDown(key);
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                // Recorded before the SignalLost check, so KeyUp can still match this sandbox and
                // clear the lost signal.
                keySandbox = activeSandbox;
                if (activeSandbox.Compositor.SignalLost)
                {
                    return;
                }
                keyFocus = activeSandbox.Focus;
                if (keyFocus != null)
                {
                    Process process = keyFocus.GetParentProcess();
                    if (process != null)
                    {
                        // The key code is sent as a decimal string, e.g. key 65 becomes "65".
                        process.SendMessage(keyFocus, "keyDown", key + "");
                    }
                }
            }
        }

        public void KeyUp(int key)
        {
            Input.KeyUp(key);
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                // Releases are forwarded only if the key went down in this same sandbox.
                if (activeSandbox == keySandbox)
                {
                    if (activeSandbox.Compositor.SignalLost)
                    {
                        // While the signal is lost, releases are swallowed; only a release of key
                        // code 32 clears the flag, and that release itself is not forwarded.
                        if (key == 32)
                        {
                            activeSandbox.Compositor.SignalLost = false;
                        }
                        return;
                    }
                    if (keyFocus != null)
                    {
                        Process process = keyFocus.GetParentProcess();
                        if (process != null)
                        {
                            process.SendMessage(keyFocus, "keyUp", key + "");
                        }
                    }
                }
            }

            // This is reset on a key up in another sandbox, so a release after switching
            // sandboxes is not forwarded.
            if (activeSandbox != keySandbox)
            {
                keySandbox = null;
            }
        }

        public void KeyPress(int key)
        {
            Input.KeyPressed(key);
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                if (activeSandbox.Compositor.SignalLost)
                {
                    return;
                }
                // Unlike KeyDown, this leaves keySandbox alone but still refreshes keyFocus, so a
                // later KeyUp goes to the object that got the last press.
                keyFocus = activeSandbox.Focus;
                if (keyFocus != null)
                {
                    Process process = keyFocus.GetParentProcess();
                    if (process != null)
                    {
                        process.SendMessage(keyFocus, "keyPressed", key + "");
                    }
                }
            }
        }

        public void MouseMove(int x, int y)
        {
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                // Hover values are read from the sandbox before Input is told of the move. A value
                // of -1 stops here, 0 means no object so nothing is sent, and any other value
                // indexes ObjectPool.
                int mouseHover = activeSandbox.MouseHover;
                int mouseHoverRegion = activeSandbox.MouseHoverRegion;
                Input.MouseMove(x, y);
                if (mouseHover == -1)
                {
                    return;
                }
                if (mouseHover != 0)
                {
                    mouseSandbox = activeSandbox;
                    Object target = activeSandbox.ObjectPool[mouseHover];
                    if (target != null)
                    {
                        Process process = target.Process;
                        if (process != null)
                        {
                            // The parameter is the hovered region, not the pointer coordinates.
                            process.SendMessage(target, "mouseMove", mouseHoverRegion + "");
                        }
                    }
                }
            }
        }

        public void MouseDown(bool isPressed, int button = 0)
        {
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                int mouseHover = activeSandbox.MouseHover;
                int mouseHoverRegion = activeSandbox.MouseHoverRegion;
                // Only buttons 0 and 1 update Input; any other nonzero button still records the
                // click and sends mouseRightDown.
                if (button == 0)
                {
                    Input.MouseDown(isPressed);
                }
                else if (button == 1)
                {
                    Input.MouseRightDown(isPressed);
                }
                // Stores the pressed object and region even for -1 or 0, so MouseUp can compare
                // the press and release targets.
                activeSandbox.SetMouseClicked(mouseHover, mouseHoverRegion);
                if (mouseHover == -1)
                {
                    return;
                }
                if (mouseHover != 0)
                {
                    // Marks this sandbox as owning the press; MouseUp checks it before delivering
                    // release events.
                    mouseSandbox = activeSandbox;
                    Object target = activeSandbox.ObjectPool[mouseHover];
                    if (target != null)
                    {
                        Process process = target.Process;
                        if (process != null)
                        {
                            if (button == 0)
                            {
                                process.SendMessage(target, "mouseDown", mouseHoverRegion + "");
                                // A left press also sends focus to the object, with the same
                                // region parameter.
                                process.SendMessage(target, "focus", mouseHoverRegion + "");
                            }
                            else
                            {
                                process.SendMessage(target, "mouseRightDown", mouseHoverRegion + "");
                            }
                        }
                    }
                }
            }
        }

        public void MouseUp(bool isPressed, int button = 0)
        {
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                int mouseHover = activeSandbox.MouseHover;
                int mouseHoverRegion = activeSandbox.MouseHoverRegion;
                // Press target recorded by MouseDown, read before ClearMouseClicked wipes it.
                int mouseClicked = activeSandbox.MouseClicked;
                int mouseClickedRegion = activeSandbox.MouseClickedRegion;
                if (button == 0)
                {
                    Input.MouseUp(isPressed);
                }
                else
                {
                    Input.MouseRightUp(isPressed);
                }
                activeSandbox.ClearMouseClicked();
                //
                // outside
                //
                if (mouseClicked == -1)
                {
                    // Counts only when the release is also outside: hover equals the -1 press
                    // value and the regions match.
                    if (mouseHover == mouseClicked && mouseHoverRegion == mouseClickedRegion)
                    {
                        // Two such releases within 500 SystemClock units minimize the game window;
                        // e.g. with 1000 stored, a release at 1400 minimizes, one at 1600 just
                        // stores 1600. Resetting to 0 stops a third release from counting as
                        // another double-click.
                        if (mouseUpEventTime != 0 && Program.SystemClock <= mouseUpEventTime + 500)
                        {
                            Program.GameWindow.WindowState = OpenTK.WindowState.Minimized;
                            if (button == 0)
                            {
                                mouseUpEventTime = 0;
                            }
                            else
                            {
                                mouseRightUpEventTime = 0;
                            }
                        }
                        else
                        {
                            if(button == 0)
                            {
                                mouseUpEventTime = Program.SystemClock;
                            }
                            else
                            {
                                mouseRightUpEventTime = Program.SystemClock;
                            }
                        }
                    }
                }
                //
                // on an object
                //
                else if (mouseClicked != 0)
                {
                    // Release events go only to the sandbox that received the press; mouseSandbox
                    // stays null when MouseDown hit -1 or 0.
                    if (activeSandbox == mouseSandbox)
                    {
                        Object target = activeSandbox.ObjectPool[mouseClicked];
                        if (target != null)
                        {
                            Process process = target.Process;
                            if (process != null)
                            {
                                if (button == 0)
                                {
                                    // mouseUp goes to the pressed object even if the pointer has
                                    // moved off it; the click events below need press and release
                                    // on the same object and region.
                                    process.SendMessage(target, "mouseUp", mouseClickedRegion + "");
                                }
                                else
                                {
                                    process.SendMessage(target, "mouseRightUp", mouseClickedRegion + "");
                                }
                                if (mouseHover == mouseClicked && mouseHoverRegion == mouseClickedRegion)
                                {
                                    // A double-click needs the sandbox to accept it for this
                                    // object and a stored click within 500 units; e.g. a click
                                    // stored at 2000 and a release at 2300 gives doubleClicked.
                                    // Otherwise a single click is sent and its time stored to open
                                    // the window.
                                    if (activeSandbox.AcceptDoubleClick(mouseClicked)
                                    && mouseUpEventTime != 0 && Program.SystemClock <= mouseUpEventTime + 500)
                                    {
                                        if (button == 0)
                                        {
                                            process.SendMessage(target, "doubleClicked", mouseClickedRegion + "");
                                            mouseUpEventTime = 0;
                                        }
                                        else
                                        {
                                            process.SendMessage(target, "doubleRightClicked", mouseClickedRegion + "");
                                            mouseRightUpEventTime = 0;
                                        }
                                    }
                                    else
                                    {
                                        if (button == 0)
                                        {
                                            process.SendMessage(target, "clicked", mouseClickedRegion + "");
                                            mouseUpEventTime = Program.SystemClock;
                                        }
                                        else
                                        {
                                            process.SendMessage(target, "rightClicked", mouseClickedRegion + "");
                                            mouseUpEventTime = Program.SystemClock;
                                        }
                                    }
                                }
                            } //if we have a process
                        } //if we have a target
                    }
                }
            }
            // Cleared on every release, even without an active sandbox, so ownership of a press
            // never outlives its release.
            mouseSandbox = null;
        }

        public void MouseWheel(int delta)
        {
            // Allows at most one wheel event per SystemClock value.
            if(mouseWheelEventTime == Program.SystemClock)
            {
                return;
            }
            Sandbox activeSandbox = Program.RenderEngine.ActualSandbox;
            if (activeSandbox != null)
            {
                int mouseHover = activeSandbox.MouseHover;
                if ((mouseHover == -1))
                {
                    return;
                }
                if (mouseHover != 0)
                {
                    Object target = activeSandbox.ObjectPool[mouseHover];
                    if (target != null)
                    {
                        Process process = target.Process;
                        if (process != null)
                        {
                            process.SendMessage(target, "mouseWheel", delta + "");
                        }
                    }
                }
                // Recorded only when there is an active sandbox and the hover is not -1.
                mouseWheelEventTime = Program.SystemClock;
            }
        }

        public bool Epoch()
        {
            bool outcome = false;

            // The budget below is measured from this moment, before admin runs, so admin's time
            // counts against it.
            time = Program.AtomicClock;

            // Admin runs every epoch before the queued sandboxes, with the smaller slice.
            admin.Evolve(2000);
            admin.Sweep();

            long end = time;
            // Sandboxes that ran last epoch go behind any still left in thisQueue, so every
            // sandbox gets a turn before any gets a second one.
            while (waitQueue.Count != 0)
            {
                Sandbox sandbox = waitQueue.Dequeue();
                thisQueue.Enqueue(sandbox);
            }

            // Ends once 13333 AtomicClock units have passed since the epoch started or thisQueue
            // is empty; each sandbox runs at most once per call because survivors go to waitQueue.
            while (Program.AtomicClock < end + 13333L)
            {
                if (thisQueue.Count == 0)
                {
                    break;
                }
                Sandbox sandbox = thisQueue.Dequeue();
                // The sandbox the render engine has active gets 8000 per Evolve, every other one
                // 2000.
                int time = sandbox == Program.RenderEngine.ActiveSandbox ? 8000 : 2000;
                sandbox.Evolve(time);
                sandbox.Sweep();

                if (sandbox.IsDone)
                {
                    // Read before RemoveSandbox shifts the list. When the first sandbox in the
                    // list finishes, Epoch stops at once and returns true.
                    bool isAdmin = sandbox == sandboxes[0];
                    this.RemoveSandbox(sandbox);
                    sandbox.Kill();
                    if (isAdmin)
                    {
                        outcome = true;
                        break;
                    }
                }
                else
                {
                    // Survivors wait here until the next epoch.
                    waitQueue.Enqueue(sandbox);
                }
            }
            return outcome;
        }

        public void Kill()
        {
            // Always takes index 0 because RemoveSandbox shrinks the list on each pass.
            while (sandboxes.Count != 0)
            {
                Sandbox sandbox = sandboxes[0];
                this.RemoveSandbox(sandbox);
                sandbox.Kill();
            }
            // Admin is killed separately because it was never in sandboxes.
            admin.Kill();

            // After this the instance cannot be used again, since every list and queue is null.
            // The static input fields are cleared too, which affects any other Exec.
            sandboxes = null;
            thisQueue = null;
            waitQueue = null;
            admin = null;
            dashboard = null;
            home = null;
            workbench = null;
            basicInterpreter = null;
            keySandbox = null;
            mouseSandbox = null;
            keyFocus = null;
        }
    }
}

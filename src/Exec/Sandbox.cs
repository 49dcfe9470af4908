using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoZo.DSL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	// Sandbox represents a virtualized LiquidArk Operating System environment.
	public class Sandbox
	{
		public const int LOG_SIZE = 200;
		
		protected bool isCrashed;
		
		public bool IsCrashed
		{
			get { return isCrashed; }
			set { isCrashed = value; }
		}
		
		protected bool isDone;
		
		public bool IsDone
		{
			get { return isDone; }
			set { isDone = value; }
		}
		
		protected bool isPaused;
		
		public bool IsPaused
		{
			get { return isPaused; }
			set { isPaused =value; }
		}
		
		protected bool isWaiting;
		
		public bool IsWaiting
		{
			get { return isWaiting; }
		}
		
		protected long clock;
		
		public long Clock
		{
			get { return clock; }
		}
		
		protected long evolveTime;
		
		public long EvolveTime
		{
			get { return evolveTime; }
		}
		
		protected long gcTime;
		
		public long GCTime
		{
			get { return gcTime; }
		}
		
		protected long renderTime;
		
		public long RenderTime
		{
			get { return renderTime; }
			set { renderTime = value; }
		}

		protected string name;
		
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		
		protected Guid guid;
		
		public Guid GUID
		{
			get { return guid; }
		}
		
		protected LongPool longPool;
		
		public LongPool LongPool
		{
			get { return longPool; }
		}
		
		protected DoublePool doublePool;
		
		public DoublePool DoublePool
		{
			get { return doublePool; }
		}
		
		protected StringPool stringPool;
		
		public StringPool StringPool
		{
			get { return stringPool; }
		}
		
		protected ClassPool classPool;
		
		public ClassPool ClassPool
		{
			get { return classPool; }
		}
		
		protected ObjectPool objectPool;
		
		public ObjectPool ObjectPool
		{
			get { return objectPool; }
		}
		
		protected ObjectFactory objectFactory;
		
		public ObjectFactory ObjectFactory
		{
			get { return objectFactory; }
		}
		
		protected ObjectTrees objectTrees;
		
		public ObjectTrees ObjectTrees
		{
			get { return objectTrees; }
		}
		
		protected ResourceManager resourceManager;
		
		public ResourceManager ResourceManager
		{
			get { return resourceManager; }
		}
		
		protected GarbageCollector garbageCollector;
		
		public GarbageCollector GarbageCollector
		{
			get { return garbageCollector; }
		}
		
		private List<Process> processes;
		
		public List<Process> Processes
		{
			get { return processes; }
		}
		
		public int ProcessCount
		{
			// Counts only foreground processes; this relies on every background process also being
			// listed in processes, as the constructor's AddProcess of root suggests.
			get { return processes.Count - backgroundProcesses.Count; }
		}
		
		private List<BackgroundProcess> backgroundProcesses;
		
		public List<BackgroundProcess> BackgroundProcesses
		{
			get { return backgroundProcesses; }
		}
		
		public int BackgroundProcessCount
		{
			get { return backgroundProcesses.Count; }
		}
		
		/// <summary>
		/// Two run queues alternate: a round drains thisQueue into thatQueue, then the two are
		/// swapped, so each runnable process gets one turn per round.
		/// </summary>
		private LinkedQueue<Process> thisQueue;
		private LinkedQueue<Process> thatQueue;
		/// <summary>
		/// Suspended, waiting or crashed processes park here and are moved back to thisQueue at the
		/// start of the next timed slice.
		/// </summary>
		private LinkedQueue<Process> waitQueue;
		
		private DebugLogMode debugLogMode;
		
		public DebugLogMode DebugLogMode
		{
			get { return debugLogMode; }
		}
		
		private CircularBuffer<string> debugLog;
		
		public CircularBuffer<string> DebugLog
		{
			get { return debugLog; }
		}
		
		private bool showDebugLog;
		
		public bool ShowDebugLog
		{
			get { return showDebugLog; }
		}

		private bool showObjectPool;
		
		public bool ShowObjectPool
		{
			get { return showObjectPool; }
		}
		
		private List<int> snapshot;
		
		protected Root root;
		
		public Root Root
		{
			get { return root; }
		}
		
		protected Compositor compositor;
		
		public Compositor Compositor
		{
			get { return compositor; }
		}
		
		protected Router router;
		
		public Router Router
		{
			get { return router; }
		}
		
		// Mouse hover generates mouseEnter and mouseExit events.
		
		protected int mouseHover;
		protected int mouseHoverRegion;
		
		public int MouseHover
		{
			get { return mouseHover; }
		}
		
		public int MouseHoverRegion
		{
			get { return mouseHoverRegion; }
		}
		
		// Mouse clicked generates mouseDown and mouseUp events.
		
		protected int mouseClicked;
		protected int mouseClickedRegion;
		protected int mouseDoubleClicked;
		
		public int MouseClicked
		{
			get { return mouseClicked; }
		}
		
		public int MouseClickedRegion
		{
			get { return mouseClickedRegion; }
		}
		
		public int MouseDoubleClicked
		{
			get { return mouseDoubleClicked; }
			set { mouseDoubleClicked = value; }
		}
		
		// Focus supports keyboard input events.
		
		protected Liquid.Object focus;
		
		public Liquid.Object Focus
		{
			get { return focus; }
			set
			{
				// Setting null always clears focus; a disabled object is ignored and the previous
				// focus stays in place.
				if (value == null || value.IsEnabled)
				{
					focus = value;
				}
			}
		}

		// Sandbox constructor.
		public Sandbox(string name)
		{
			isCrashed      = false;
			isDone         = false;
			isPaused       = false;
			isWaiting      = false;
			clock          = Program.AtomicClock;
			evolveTime     = 0;
			gcTime         = 0;
			renderTime     = 0;
			// Pins the working directory to the executable's folder so relative resource paths
			// resolve the same way however the program was launched.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			this.name      = name;
			guid           = Guid.NewGuid();
			longPool       = new LongPool();
			doublePool     = new DoublePool();
			stringPool     = new StringPool();
			classPool      = new ClassPool();
			objectPool     = new ObjectPool(this);
			objectFactory  = new ObjectFactory(this);
			objectTrees    = new ObjectTrees(this);
			resourceManager = new ResourceManager(this);
			garbageCollector = new GarbageCollector(this);
			
			processes           = new List<Process>();
			backgroundProcesses = new List<BackgroundProcess>();
			thisQueue           = new LinkedQueue<Process>();
			thatQueue           = new LinkedQueue<Process>();
			waitQueue           = new LinkedQueue<Process>();
			
			debugLog     = new CircularBuffer<string>(LOG_SIZE);
			debugLogMode = DebugLogMode.None;
			showDebugLog = false;
			showObjectPool = false;
			
			// Root must exist before AddProcess is called, because AddProcess broadcasts through
			// root; root receives its own processAdd event.
			root = objectFactory.NewRoot("");
			AddProcess(root);
			root.Run();
			
			compositor = objectFactory.NewCompositor("");
			AddProcess(compositor);
			compositor.Run();
			
			router = objectFactory.NewRouter("");
			AddProcess(router);
			router.Run();
			
			mouseHover         = 0;
			mouseHoverRegion   = 0;
			mouseClicked       = 0;
			mouseClickedRegion = 0;
			mouseDoubleClicked = 0;
			focus              = null;
		}
		
		// LongPool methods:
		
		// newLong
		public int NewLong(int id, long data = 0)
		{
			return longPool.New(id, data);
		}
		
		// getLong
		public long GetLong(int index)
		{
			// Index 0 stands for an unset value and yields 0 without touching the pool.
			if (index == 0) return 0;
			return longPool[index];
		}
		
		// freeLong
		public void FreeLong(int index)
		{
			longPool.Free(index);
		}
		
		// DoublePool methods:
		
		// newDouble
		public int NewDouble(int id, double data = 0.0)
		{
			return doublePool.New(id, data);
		}
		
		// getDouble
		public double GetDouble(int index)
		{
			// Index 0 stands for an unset value and yields 0.0 without touching the pool.
			if (index == 0) return 0.0;
			return doublePool[index];
		}
		
		// freeDouble
		public void FreeDouble(int index)
		{
			doublePool.Free(index);
		}
		
		// StringPool methods:
		
		// newString
		public int NewString(int id, string data = "")
		{
			return stringPool.New(id, data);
		}
		
		// getString
		public string GetString(int index)
		{
			// Index 0 stands for an unset value and yields an empty string without touching the
			// pool.
			if (index == 0) return "";
			return stringPool[index];
		}
		
		// freeString
		public void FreeString(int index)
		{
			stringPool.Free(index);
		}
		
		// ResourceManager methods:
		
		// hasResourceShader
		public bool HasResourceShader(string key)
		{
			return resourceManager.HasShader(key);
		}
		
		// hasResourceFont
		public bool HasResourceFont(string key)
		{
			return resourceManager.HasFont(key);
		}
		
		// hasResourceFontFamily
		public bool HasResourceFontFamily(string key)
		{
			return resourceManager.HasFontFamily(key);
		}
		
		// getResourceShader
		public Shader GetResourceShader(string key)
		{
			return resourceManager.GetShader(key);
		}
		
		// getResourceImage
		public Image GetResourceImage(string key)
		{
			return resourceManager.GetImage(key);
		}
		
		// getResourceFont
		public Font GetResourceFont(string key)
		{
			return resourceManager.GetFont(key);
		}

		// getFontsList
		public List<string> GetFontList()
		{
			return resourceManager.GetFontList();
		}

		// getResourceFont
		public Font GetResourceFont(string key, int fontSize, FontFamily.Style style = FontFamily.Style.Regular)
		{
			// Throws if the family lookup returns null, since Get is called on the result
			// directly.
			return GetResourceFontFamily(key).Get(fontSize, style);
		}
		
		// getResourceFontFamily
		public FontFamily GetResourceFontFamily(string key)
		{
			return resourceManager.GetFontFamily(key);
		}
		
		// getResourceTileset
		public Tileset GetResourceTileset(string key)
		{
			return resourceManager.GetTileset(key);
		}

		// GetObjects returns all matching id's for all window, widget, and message objects.
		public List<Liquid.Object> GetObjects(bool sortChildren = false)
		{
			List<LiquidClass> ignoreClasses = new List<LiquidClass>() {
				LiquidClass.Message,
				LiquidClass.Event,
				LiquidClass.Attribute
			};
			
			List<Liquid.Object> result = new List<Liquid.Object>();
			
			foreach (Process process in GetProcesses())
			{
				int id = process.ThisId;
				
				// Background processes are left out, along with their children.
				if (objectPool.IsA(id, LiquidClass.BackgroundProcess))
				{
					continue;
				}
				
				result.Add(process);
				
				List<Liquid.Object> children = objectPool.GetProcessChildren(process);
				
				if (sortChildren)
				{
					children.Sort();
				}
				
				foreach (Liquid.Object child in children)
				{
					// Message, event and attribute objects are not windows or widgets, so they are
					// dropped from the result.
					bool filter = false;
					foreach (LiquidClass liquidClass in ignoreClasses)
					{
						if (objectPool.IsA(child.ThisId, liquidClass))
						{
							filter = true;
							break;
						}
					}
					if (filter)
					{
						continue;
					}
					result.Add(child);
				}
			}
			
			return result;
		}
		
		// getProcesses
		public List<Process> GetProcesses()
		{
			// Works on a sorted copy, so callers may add or remove processes while iterating;
			// Distinct drops any process that was added twice.
			List<Process> result = processes.Clone();
			result.Sort();
			return result.Distinct().ToList();
		}
		
		public List<Process> GetProcesses(Process parentProcess)
		{
			List<Process> result = new List<Process>();
			
			foreach (Process process in processes)
			{
				if (process.GetParent() == parentProcess)
				{
					result.Add(process);
				}
			}
			
			return result;
		}

		// addProcess
		public void AddProcess(Process process)
		{
			processes.Add(process);
			// Every call broadcasts processAdd, even when the process is already in the list.
			root.BroadcastEvent("processAdd", $"{process.ThisId}");
		}

		// scheduleProcess.
		public void Schedule(Process process)
		{
			BackgroundProcess backgroundProcess = process as BackgroundProcess;
			
			// Background processes are not queued; they run on every Evolve through
			// evolveBackgroundProcesses.
			if (backgroundProcess != null)
			{
				backgroundProcesses.Add(backgroundProcess);
			}
			else
			{
				thisQueue.Enqueue(process);
			}
		}
		
		// removeProcess
		public void RemoveProcess(Process process)
		{
			// A process may sit in any of the three queues, so all are searched before it leaves
			// the process list.
			thisQueue.Remove(process);
			thatQueue.Remove(process);
			waitQueue.Remove(process);
			
			BackgroundProcess backgroundProcess = process as BackgroundProcess;
			if (backgroundProcess != null)
			{
				backgroundProcesses.Remove(backgroundProcess);
			}
			
			processes.Remove(process);
			
			root?.BroadcastEvent("processRemove", $"{process.ThisId}");
		}
		
		// Evolve updates the environment state given the elapsed time.
		public void Evolve(int quantum)
		{
			// The clock is sampled once here; scheduler(quantum) runs until this value plus
			// quantum, e.g. clock 1000 with quantum 16 stops at 1016.
			clock = Program.AtomicClock;
			
			long start = clock;
			
			// When paused or crashed, only background processes advance; foreground queues are
			// left as they are.
			if (isPaused || isCrashed)
			{
				scheduler();
			}
			else
			{
				scheduler(quantum);
			}
			
			evolveTime = Program.AtomicClock - start;
		}
		
		// Sweep performs garbage collection any time a collectable object was freed.
		public void Sweep()
		{
			long start = Program.AtomicClock;
			
			garbageCollector.Run();
			
			gcTime = Program.AtomicClock - start;
		}
		
		// Composite iterates over the canvases in display list order:
		// - It asks Ark for all of the items to draw on each canvas.
		// - It then iterates over the list, rendering items in proper order.
		// - As it goes, it updates all Ark mouse hovering and mouse pressed state.
		// - It also updates all clip areas and caret movement.
		public void Composite()
		{
			compositor.Composite();
		}
		
		// acceptDoubleClick
		public bool AcceptDoubleClick(int id)
		{
			GraphicElement ge = objectPool[id] as GraphicElement;
			// Throws if id does not name a GraphicElement, because the as-cast result is used
			// without a null check.
			return ge.AcceptDoubleClick;
		}

		// Clear Mouse Hover
		public void ClearMouseHover()
		{
			mouseHover = 0;
			mouseHoverRegion = 0;
		}

		// Clear Mouse Clicked
		public void ClearMouseClicked()
		{
			mouseClicked = 0;
			mouseClickedRegion = 0;
			// QUIRK: Turn this off because double clicked only works for destructive client buffer reads.
			mouseDoubleClicked = 0;
		}

		// Set Mouse Hover
		public void SetMouseHover(int id, int region)
		{
			mouseHover = id;
			mouseHoverRegion = region;
		}

		// Set Mouse Clicked
		public void SetMouseClicked(int id, int region)
		{
			mouseClicked = id;
			// A new click always clears any pending double click.
			mouseClickedRegion = region;
			// QUIRK: Turn this off since it was only used once for a destructive read.
			mouseDoubleClicked = 0;
		}

		// Set Mouse Double Clicked
		public void SetMouseDoubleClicked(int id)
		{
			mouseDoubleClicked = id;
		}
		
		public void RecordObjects()
		{
			List<int> all = objectPool.GetAll();
			if (snapshot != null)
			{
				// The new objects since the previous call are collected, but the list is not used;
				// only the snapshot is kept.
				var diff = all.Except(snapshot).ToList();
				List<Liquid.Object> objects = new List<Liquid.Object>();
				foreach (int id in diff)
				{
					Liquid.Object obj = objectPool[id];
					objects.Add(obj);
				}
			}
			snapshot = all;
		}

		// showNextObjectPool
		public void ShowNextObjectPool()
		{
			// Cycles through three states: off, then shown with slot size 8, then slot size 4,
			// then off again.
			if (!showObjectPool)
			{
				showObjectPool = true;
				compositor.SlotSize = 8;
				return;
			}
			
			if (compositor.SlotSize == 8)
			{
				compositor.SlotSize = 4;
				return;
			}
			
			showObjectPool = false;
		}
		
		// setLog
		private void setLogMode(DebugLogMode debugLogMode)
		{
			this.debugLogMode = debugLogMode;
		}
		
		public void ShowNextLogMode()
		{
		}
		
		// toggleShowDebugLog
		public void ToggleShowDebugLog()
		{
			showDebugLog = !showDebugLog;
		}
		
		// Evolve all background processes.
		// Remove Root if stopped.
		private void evolveBackgroundProcesses()
		{
			foreach (BackgroundProcess background in backgroundProcesses)
			{
				// Evolve background processes.
				background.Continue();
				
				// Shutdown if any background process is finished or stopped.
				if (background.IsStopped || background.IsFinished)
				{
					// Only root finishing ends the sandbox; other finished background processes
					// stay in the list.
					if (background == root)
					{
						isDone = true;
						return;
					}
				}
			}
		}

		// scheduler
		private void scheduler()
		{
			isWaiting = false;

			evolveBackgroundProcesses();

			if (!isDone)
			{
				// Sleep.
				isWaiting = true;
			}
		}

		// Time Based Round Robin Multi-Tasking
		//
		// Process                         victim
		// *  90ms          interrupt <--- if in 210ms
		// *  10ms                        then wait until 200ms
		// !  20ms yield                  then goes to end of queue
		// *  45ms
		// *  64ms timeSlice
		// *  3
		// *  6
		// *  12            timeSlice <--- if in 30ms
		// finished                        then does not go to end of the queue
		private void scheduler(int quantum)
		{
			isWaiting = false;
			
			// Evolve background threads.
			evolveBackgroundProcesses();
			
			if (!isDone)
			{
				// Wake all waiting threads.
				while (waitQueue.Count != 0)
				{
					Process thread = waitQueue.Dequeue();
					thisQueue.Enqueue(thread);
				}
				
				// QUIRK: WHILE FOR FIXED TIME QUANTA OBJECT
				// Run scheduler for tick time.
				while (Program.AtomicClock < clock + quantum)
				{
					// Check for empty process queue.
					if (thisQueue.Count == 0)
					{
						if (thatQueue.Count == 0)
						{
							// Nobody home, so let the client sleep.
							isWaiting = true;
							return;
						}
						// Move the full backup queue to the main run queue.
						Util.Swap(ref thisQueue, ref thatQueue);
					}
					
					// Pop a process.
					Process process = thisQueue.Dequeue();
					
					// QUIRK: Evolve the process and check it's state only when it is runnable.
					// Don't evolve when it doesn't have permission to run, thus skipping this.
					if (process.IsRunning || process.IsYielding || process.IsWaiting)
					{
						process.Continue();
					}
					
					// Kill all processes if a special one (AppKit or AppletKit) finishes or stops.
					if (process.IsStopped || process.IsFinished)
					{
						if (process.IsA(LiquidClass.AppKit))
						{
							// Read before Free, because the process may no longer be usable once
							// freed.
							bool isRootAppKit = (process as AppKit).IsBackdrop;
							// Free the app and all it's sub-processes.
							objectPool.Free(process);
							if (isRootAppKit)
							{
								// The UD window and app both finished.
								isDone = true;
								return;
							}
						}
						else if (process.IsA(LiquidClass.AppletKit))
						{
							// Free the applet and all it's sub-processes.
							objectPool.Free(process);
							// An applet finished.
							isDone = true;
							return;
						}
						// Do not put back in queue.
						continue;
					}
					
					// Put any waiting processes to the end of the wait queue.
					if (process.IsSuspended || process.IsWaiting || process.IsCrashed)
					{
						waitQueue.Enqueue(process);
						continue;
					}
					
					// Shove to other queue.
					thatQueue.Enqueue(process);
				}
			}
		}
		
		// Release resources.
		public virtual void Kill()
		{
			List<Process> q1 = thisQueue.ToList();
			List<Process> q2 = thatQueue.ToList();
			List<Process> q3 = waitQueue.ToList();
			
			// Queues are copied first because Free can change them during the loop; only AppKit
			// and AppletKit are freed here, and their sub-processes go with them.
			foreach (Process process in q1.Concat(q2).Concat(q3).ToList())
			{
				if (process.IsA(LiquidClass.AppKit) || process.IsA(LiquidClass.AppletKit))
				{
					objectPool.Free(process);
				}
			}
			
			// Kill any killable objects leftover.
			garbageCollector.Run();
			
			// Router and compositor are freed before root, and the collector runs again so objects
			// they held are released before the pools are dropped.
			objectPool.Free(router);
			router = null;
			
			objectPool.Free(compositor);
			compositor = null;
			
			objectPool.Free(root);
			root = null;
			
			garbageCollector.Run();
			
			// After this point every pool is null, so any later call on this sandbox throws.
			longPool = null;
			doublePool = null;
			stringPool = null;
			classPool = null;
			objectPool = null;
			objectFactory = null;
			objectTrees = null;
			resourceManager = null;
			garbageCollector = null;
			
			processes = null;
			backgroundProcesses = null;
			thisQueue = null;
			thatQueue = null;
			waitQueue = null;
			
			debugLog = null;
			
			snapshot = null;
			
			focus = null;
		}
	}
}

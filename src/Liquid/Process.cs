/*
 * Runs a program as a state machine. A control block holds its state, quantum and register values,
 * alongside a 4096-slot int stack, a call-frame stack, a message queue and a queue of entities to
 * update. SetState enforces the allowed transitions and stamps start and end times, while
 * ForceState, RestoreState, Resume and ClearError write the state directly. Run hands the process
 * to sandbox.Schedule, and Continue runs the virtual Next step followed by Wait or an error
 * report. Closing goes through self-sent messages that end in stopFlag, which the next Continue
 * turns into Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;


using BrivoZo.Exec;
using BrivoZo;

namespace BrivoZo.Liquid {
  public class Process : Object {
    // === Process Control Block (PCB) ===
    public class ProcessControlBlock {
      public ProcessState State { get; set; }
      public bool         IRQ { get; set; }
      /// <summary>
      /// The time budget for one Update call, compared with elapsed Program.AtomicClock time. init
      /// sets it to 1000.
      /// </summary>
      public int          Quantum { get; set; }
      public int          Elapsed { get; set; }
      public int          PC { get; set; }
      public int          DS { get; set; }
      public int          A0 { get; set; } // Accumulator Int
      public int          A1 { get; set; } // Accumulator Int
      public SmartPointer BX { get; set; } // Backup Accumulator
      public int          B0 { get; set; } // Backup Accumulator Int
      public long         C0 { get; set; } // Accumulator Long
      public long         C1 { get; set; } // Accumulator Long
      public double       D0 { get; set; } // Accumulator Real
      public double       D1 { get; set; } // Accumulator Real
      public LiquidClass  SC { get; set; } // Self Class
      public int          SP { get; set; }
      public int          BP { get; set; }
      /// <summary>
      /// init sets this to 4096 and sizes both stack and stackIsObject from it.
      /// </summary>
      public int          SZ { get; set; }
      public int          ID { get; set; }
      public int          LastPC { get; set; }
    }

    /// <summary>
    /// Mark adds entries and Unmark removes them. Both are compiled in only when DEBUG is defined.
    /// </summary>
    protected List<Object> inUse = new List<Object>();
    /// <summary>
    /// Set by StopNow. When it is set, Continue calls Stop instead of stepping.
    /// </summary>
    protected bool         stopFlag;
    protected bool         autoClosed;
    protected string       name;
    protected bool         debugMode;
    /// <summary>
    /// While singleStep is set, Continue does nothing until takeNextStep or takeNextBabyStep is
    /// set. It clears both flags after one step.
    /// </summary>
    protected bool         singleStep;
    protected bool         takeNextStep;
    protected bool         takeNextBabyStep;
    /// <summary>
    /// Refreshed from Program.AtomicClock in init and on each Continue that gets past the
    /// single-step check. Sleep measures its alarm from it.
    /// </summary>
    protected long         clock;
    protected long         startTime;
    protected long         endTime;
    protected long         ao;
    protected int[]        stack;

    public struct CallFrame {
      public int BP { get; set; }
      public int ID { get; set; }
      public int DS { get; set; }
      public int PC { get; set; }
    }

    protected Stack<CallFrame> callStack;
    protected Queue<Message>   messageQueue;
    protected bool[]           stackIsObject;
    protected bool[]           dataSpaceIsObject;
    protected Queue<Entity>    updateUnits;
    /// <summary>
    /// Nonzero while a Sleep is pending. Sleep sets it to clock plus the delay and resets it to 0
    /// on wake.
    /// </summary>
    protected long             alarmClock;
    /// <summary>
    /// Suspend writes prevState and Resume reads it. SaveState and RestoreState use saveState.
    /// </summary>
    protected ProcessState     prevState;
    protected ProcessState     saveState;
    protected string           homeDirectory;
    protected string           currentDirectory;
    protected FileManager      fileManager;
    protected StringBuilder    stringBuilder;

    protected ErrorCode        errorCode;
    protected string           errorData;
    protected int              errorPC;
    /// <summary>
    /// Set once CreateErrorReport has run, so later calls do not create another report.
    /// </summary>
    protected bool             hasErrorReport;
    protected bool             success;
    protected int              exitCode;

    public ProcessControlBlock PCB { get; set; }

    public List<Object> InUse {
      get { return inUse; }
    }

    public bool IsCrashed {
      get { return PCB.State == ProcessState.Crashed; }
    }

    public bool IsErrorRaised {
      get { return ErrorCode != ErrorCode.None; }
    }

    public bool IsFinished {
      get { return PCB.State == ProcessState.Finished; }
    }

    public bool IsReady {
      get { return PCB.State == ProcessState.Ready; }
    }

    public bool IsRunning {
      get { return PCB.State == ProcessState.Running; }
    }

    public bool IsStopped {
      get { return PCB.State == ProcessState.Stopped; }
    }

    public bool IsSuspended {
      get { return PCB.State == ProcessState.Suspended; }
    }

    public bool IsWaiting {
      get { return PCB.State == ProcessState.Waiting; }
    }

    public bool IsYielding {
      get { return PCB.State == ProcessState.Yielding; }
    }

    public string Name {
      get { return name; }
    }

    public bool DebugMode {
      get { return debugMode; }
    }

    public bool SingleStep {
      get { return singleStep; }
      set { singleStep = value; }
    }

    public bool TakeNextStep {
      get { return takeNextStep; }
      set { takeNextStep = value; }
    }

    public bool TakeNextBabyStep {
      get { return takeNextBabyStep; }
      set { takeNextBabyStep = value; }
    }

    public long Clock {
      get { return clock; }
    }

    public long StartTime {
      get { return startTime; }
    }

    public long EndTime {
      get { return endTime; }
    }

    public long LastTime {
      get { return ao; }
      set { ao = value; }
    }

    public int[] Stack {
      get { return stack; }
    }

    public Stack<CallFrame> CallStack {
      get { return callStack; }
    }

    public Queue<Message> MessageQueue {
      get { return messageQueue; }
    }

    public bool[] StackIsObject {
      get { return stackIsObject; }
    }

    public bool[] DataspaceIsObject {
      get { return dataSpaceIsObject; }
    }

    public Queue<Entity> UpdateUnits {
      get { return updateUnits; }
    }

    public long AlarmClock {
      get { return alarmClock; }
      set { alarmClock = value; }
    }

    public string HomeDirectory {
      get { return homeDirectory; }
    }

    public string CurrentDirectory {
      get { return currentDirectory; }
    }

    public FileManager FileManager {
      get { return fileManager; }
    }

    public ErrorCode ErrorCode {
      get { return errorCode; }
    }

    public string ErrorData {
      get { return errorData; }
    }

    public int ErrorPC {
      get { return errorPC; }
    }

    public int ExitCode {
      get { return exitCode; }
    }

    public Process(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "Process " + name;
    }

    public void Constructor(string arguments) {
      Constructor();
      setLiquidClass();
      init("", arguments, Program.LiquidBasicPath);
    }

    protected virtual void setLiquidClass() {
      name = "";
    }

    private void init(string fullPath, string arguments, string homeDirectory) {
      // ID and DS both start as this object's id. The Quantum of 1000 is the Update time budget.
      PCB = new ProcessControlBlock(){SZ = 4096, DS = thisId, Quantum = 1000, ID = thisId};
      stopFlag           = false;
      autoClosed         = false;
      debugMode          = false;
      singleStep         = false;
      takeNextStep       = false;
      takeNextBabyStep   = false;
      clock              = Program.AtomicClock;
      startTime          = 0;
      endTime            = 0;
      ao                 = 0;
      stack              = new int[PCB.SZ];
      stackIsObject      = new bool[PCB.SZ];
      callStack          = new Stack<CallFrame>();
      messageQueue       = new Queue<Message>();
      updateUnits        = new Queue<Entity>();
      alarmClock         = 0;
      stringBuilder      = new StringBuilder();
      success            = true;
      exitCode           = 0;
      // Ready is set before anything can schedule the process, and Run accepts only this state.
      SetState(ProcessState.Ready);
      this.homeDirectory = homeDirectory;
      currentDirectory   = homeDirectory;
      // Each process gets its own pooled FileManager, which shutdown frees.
      fileManager        = sandbox.ObjectFactory.NewFileManager(thisId);
    }

    public void RestoreState() {
      // A crash is never undone by restoring. The state is written directly, without SetState's
      // checks or timestamps.
      if (PCB.State != ProcessState.Crashed) {
        PCB.State = saveState;
      }
    }

    public void SetState(ProcessState state) {
      // Allowed moves: from Ready only to Running or Stopped, from Crashed only to Stopped or
      // Crashed, from Stopped only to Stopped, and none from Finished. Other states may move
      // anywhere, so Ready to Waiting throws while Running to Waiting is accepted.
      bool badSwitch = false;
      ProcessState process = PCB.State;

      if (process == ProcessState.Ready && state != ProcessState.Running && state != ProcessState.Stopped) {
        badSwitch = true;
      }

      if (process == ProcessState.Crashed && state != ProcessState.Stopped && state != ProcessState.Crashed) {
        badSwitch = true;
      }

      if (process == ProcessState.Stopped && state != ProcessState.Stopped) {
        badSwitch = true;
      }

      if (process == ProcessState.Finished) {
        badSwitch = true;
      }

      if (badSwitch) {
        throw new Exception($"Bad context switch from {process} to {state}");
      }

      // Entering Running stamps startTime every time, so after a Waiting-to-Running cycle it holds
      // the latest start. Stopped, Crashed and Finished stamp endTime.
      if (state == ProcessState.Running) {
        startTime = sandbox.Clock;
      } else if (state == ProcessState.Stopped || state == ProcessState.Crashed || state == ProcessState.Finished) {
        endTime = sandbox.Clock;
      }

      PCB.State = state;
    }

    /// <summary>
    /// Skips the transition checks and leaves startTime and endTime untouched.
    /// </summary>
    public void ForceState(ProcessState state) {
      PCB.State = state;
    }

    public void SaveState() {
      saveState = PCB.State;
    }

    public void Continue() {
      // In single-step mode a call does nothing until a step flag is set.
      if (singleStep && !takeNextStep && !takeNextBabyStep) {
        return;
      }

      clock = Program.AtomicClock;

      if (!stopFlag) {
        // VInterrupt runs before Next on every stepped call. Both step flags are cleared
        // afterwards, so single-step mode takes one step per request.
        VInterrupt(liquidClass);
        Next();
        takeNextStep = takeNextBabyStep = false;

        // A finished process gets neither Wait nor an error report. A crash raised during Next
        // leads to the one-time report.
        if (!IsFinished) {
          if (IsWaiting) {
            Wait();
          } else if (IsCrashed) {
            CreateErrorReport();
          }
        }
      } else {
        // stopFlag turns this call into Stop, which leaves crashed or finished processes as they
        // are.
        Stop();
      }
    }

    public virtual void Next() {
    }

    public virtual void Wait() {
    }

    public virtual void RunMessagePump() {
      // Loops until the queue is empty, so messages enqueued during dispatch are handled in the
      // same pump.
      while (messageQueue.Count != 0) {
        Message message = messageQueue.Dequeue();
        message.Dispatch();
        // Each message is freed after dispatch. This pairs with the ObjectPool.Copy done in
        // EnqueueMessage.
        sandbox.ObjectPool.Free(message);
      }
    }

    public void CreateErrorReport() {
      if (!hasErrorReport) {
        sandbox.Compositor.CreateErrorReport(this, errorCode, errorData);
        hasErrorReport = true;
      }
    }

    public void AppendTextFile(string path, string contents) {
      string fullPath = process.FileManager.GetFullPath(path);

      try {
        File.AppendAllText(fullPath, contents + "\n");
      } catch (Exception) {
        process.RaiseError(ErrorCode.Denied);
      }
    }

    public void ClearError() {
      errorCode          = ErrorCode.None;
      errorData          = "";
      // Puts the process back in Running directly, even from Crashed, without SetState or
      // timestamps.
      PCB.State          = ProcessState.Running;
    }

    public virtual void Close() {
      // Virtual. The base version only sets autoClosed.
      autoClosed = true;
    }

    public void EnqueueMessage(Message message) {
      sandbox.ObjectPool.Copy(message);
      messageQueue.Enqueue(message);
    }

    public void Exit() {
      // Starts the close sequence. messageHandler turns processClose into a processRemoving
      // broadcast and a forceProcessExit message, and that message sets stopFlag.
      SendMessage(this, "processClose", "");
    }

    public void Fail() {
      // Differs from StopNow only by clearing success first.
      success = false;
      StopNow();
    }

    public List<string> GetDirectoryList(string searchPattern) {
      var list = new List<string>();

      try {
        // GetDirectories returns full paths, and the loop keeps only the part after the last
        // separator, so a path ending in Docs adds Docs. If GetDirectories throws, Denied is
        // raised and the list comes back empty.
        foreach (string directory in Directory.GetDirectories(currentDirectory, searchPattern)) {
          string d = directory;
          int n = d.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
          if (n != -1) {
            d = d.Substring(n + 1);
          }

          list.Add(d);
        }
      } catch {
        RaiseError(ErrorCode.Denied);
      }

      return list;
    }

    /// <summary>
    /// Works like the one-argument overload but searches the given directory. The parameter hides
    /// the currentDirectory field.
    /// </summary>
    public List<string> GetDirectoryList(string currentDirectory, string searchPattern) {
      var list = new List<string>();

      try {
        foreach (string directory in Directory.GetDirectories(currentDirectory, searchPattern)) {
          string d = directory;
          int n = d.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
          if (n != -1) {
            d = d.Substring(n + 1);
          }

          list.Add(d);
        }
      } catch {
        RaiseError(ErrorCode.Denied);
      }

      return list;
    }

    public List<string> GetFileList(string searchPattern) {
      var list = new List<string>();

      try {
        // Unlike GetDirectoryList, file entries keep their full paths. On failure the list comes
        // back empty.
        list = Directory.GetFiles(currentDirectory, searchPattern).ToList();
      } catch {
        RaiseError(ErrorCode.Denied);
      }

      return list;
    }

    public List<string> GetFileList(string currentDirectory, string searchPattern) {
      var list = new List<string>();

      try {
        list = Directory.GetFiles(currentDirectory, searchPattern).ToList();
      } catch {
        RaiseError(ErrorCode.Denied);
      }

      return list;
    }

    public virtual int GetMouseX() {
      return Sprockets.Input.MouseXPosition;
    }

    public virtual int GetMouseY() {
      return Sprockets.Input.MouseYPosition;
    }

    /// <summary>
    /// Calls to Mark and Unmark, including evaluation of their arguments, are removed when DEBUG is
    /// not defined.
    /// </summary>
    [Conditional("DEBUG")]
    public void Mark(Object markObject) {
      inUse.Add(markObject);
    }

    public virtual void Open() {
    }

    public void PurgeMessagesTo(int id) {
      // Rebuilds the queue without messages whose ThisId equals id. Messages addressed to the
      // object pooled under id are freed. The remaining messages keep their order.
      if (messageQueue != null) {
        Queue<Message> messageQueue2 = new Queue<Message>(messageQueue.Count);

        while (messageQueue.Count != 0) {
          Message message = messageQueue.Dequeue();
          Object receiver = sandbox.ObjectPool[id];

          if (message.ThisId != id) {
            if (message.To != receiver) {
              messageQueue2.Enqueue(message);
            } else {
              sandbox.ObjectPool.Free(message);
            }
          }
        }

        messageQueue = messageQueue2;
      }
    }

    public void RaiseError(ErrorCode errorCode, string errorData, int errorPC = -1) {
      this.errorCode = errorCode;
      this.errorData = errorData;
      this.errorPC = errorPC;
      // Records the error and moves to Crashed through SetState, which throws from Ready, Stopped
      // or Finished.
      SetState(ProcessState.Crashed);
    }

    public string ReadTextFile(string path) {
      string fullPath = process.FileManager.GetFullPath(path);

      if (!File.Exists(fullPath)) {
        // Only the file name goes into the error, not the full path. The empty string is returned
        // on any failure.
        process.RaiseError(ErrorCode.FileNotFound, Path.GetFileName(fullPath));
        return "";
      }

      string contents = "";

      try {
        contents = File.ReadAllText(fullPath);
        // The text passes through Util.CleanText before it is returned.
        contents = Util.CleanText(contents);
      } catch (Exception) {
        process.RaiseError(ErrorCode.Denied);
        return "";
      }

      return contents;
    }

    public void Resume() {
      if (!IsSuspended) {
        RaiseError(ErrorCode.Denied);
        return;
      }

      // Returns to the state Suspend saved, Running or Waiting, through ForceState, so SetState's
      // checks are bypassed.
      ForceState(prevState);
    }

    public void Run() {
      // Only a Ready process is scheduled. Any other state raises Denied.
      if (!IsReady) {
        RaiseError(ErrorCode.Denied);
        return;
      }

      SetState(ProcessState.Running);
      sandbox.Schedule(this);
    }

    public void SetCurrentDirectory(string path) {
      // The path is resolved through the file manager. The error carries the path as given, while
      // the stored value is the resolved one.
      string fullPath = fileManager.GetFullPath(path);

      if (!Directory.Exists(fullPath)) {
        RaiseError(ErrorCode.DirectoryNotFound, path);
        return;
      }

      currentDirectory = fullPath;
    }

    public void Sleep(int time) {
      if (IsRunning) {
        if (time < 1) {
          process.RaiseError(ErrorCode.IllegalQuantity);
          return;
        }

        // The delay is multiplied by 1000 before it is added to clock, so Sleep(2) at clock 5000
        // sets alarmClock to 7000.
        time *= 1000;
        alarmClock = clock + time;

        SetState(ProcessState.Waiting);
      } else {
        // Later calls while Waiting return until clock reaches alarmClock, then clear the alarm
        // and go back to Running.
        if (clock < alarmClock)
          return;

        alarmClock = 0;
        SetState(ProcessState.Running);
      }
    }

    public void Stop() {
      // Crashed and Finished are left unchanged; SetState would throw on Finished.
      if (!IsCrashed && !IsFinished) {
        SetState(ProcessState.Stopped);
      }
    }

    public void StopNow() {
      // Only sets the flag. The state changes at the next Continue.
      stopFlag = true;
    }

    public void Suspend() {
      if (!IsRunning && !IsWaiting) {
        RaiseError(ErrorCode.Denied);
        return;
      }

      // Remembers Running or Waiting so Resume can restore it.
      prevState = PCB.State;
      SetState(ProcessState.Suspended);
    }

    public void Tick() {
      // Flips between Running and Waiting. From any other state it requests Running, so SetState
      // decides and throws from Stopped or Finished.
      if (IsRunning) {
        SetState(ProcessState.Waiting);
      } else {
        SetState(ProcessState.Running);
      }
    }

    [Conditional("DEBUG")]
    public void Unmark(Object unmarkObject) {
      inUse.Remove(unmarkObject);
    }

    public void Update() {
      // A waiting process is only woken on this call, and updating starts on the next one.
      if (IsWaiting) {
        SetState(ProcessState.Running);
        return;
      }

      long clock = process.Clock;

      if (IsRunning) {
        // The queue is refilled only when Running. After Yielding, the next call continues with
        // the entities left in the queue.
        updateUnits.Clear();
        sandbox.ObjectTrees.GetUpdateUnits(thisId, updateUnits);
      }

      while (updateUnits.Count != 0) {
        Entity entity = updateUnits.Dequeue();
        entity.VUpdate(entity.LiquidClass);
        if (process.PCB.State == ProcessState.Crashed)
          return;

        // Elapsed time is measured from the clock value read at the start of this call and checked
        // after each entity. With the default quantum of 1000, reaching 1000 makes the process
        // yield with the rest still queued.
        if (Program.AtomicClock - clock >= process.PCB.Quantum) {
          SetState(ProcessState.Yielding);
          return;
        }
      }

      // Every queued entity has been updated, so the process waits until the next Update wakes it.
      SetState(ProcessState.Waiting);
    }

    public void WriteTextFile(string path, string contents) {
      string fullPath = process.FileManager.GetFullPath(path);

      try {
        // Overwrites the whole file. Unlike AppendTextFile, it adds no trailing newline.
        File.WriteAllText(fullPath, contents);
      } catch (Exception) {
        process.RaiseError(ErrorCode.Denied);
      }
    }

    public override void onKeyDown(Object from, Object to, int key) {
      // Alt+F2 asks the root to soft-kill this process instead of passing the key on.
      if (Sprockets.Input.AltKey && key == (int)System.Windows.Forms.Keys.F2) {
        sandbox.Root.SoftKill(this);
      } else {
        base.onKeyDown(from, to, key);
      }
    }

    protected override void messageHandler(Message message) {
      if (message.To == this) {
        switch (message.Type) {
          case "processCloseRequest":
            Exit();
            return;

          case "processClose":
            // processRemoving carries this id as text so listeners can tell which process is
            // leaving.
            sandbox.Root.BroadcastEvent("processRemoving", $"{thisId}");
            SendMessage(this, "forceProcessExit", "");
            return;

          case "forceProcessExit":
            StopNow();
            return;
        }
      }

      base.messageHandler(message);
    }

    protected override void dispose() {
      base.dispose();
    }

    protected override void shutdown() {
      // Processes returned by GetProcesses are freed only if this one did not finish.
      if (!IsFinished) {
        foreach (var process in sandbox.GetProcesses(this)) {
          sandbox.ObjectPool.Free(process);
        }
      }

      // The garbage collector runs both before and after the file manager is freed.
      sandbox.GarbageCollector.Run();
      sandbox.ObjectPool.Free(fileManager);
      fileManager = null;
      sandbox.GarbageCollector.Run();
      stack              = null;
      callStack          = null;
      messageQueue       = null;
      stackIsObject      = null;
      dataSpaceIsObject  = null;
      updateUnits        = null;
      stringBuilder      = null;

      // The process is removed from the sandbox after its own resources are released, and then
      // base cleanup runs.
      sandbox.RemoveProcess(this);
      base.shutdown();
    }

  }
}

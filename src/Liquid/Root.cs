/*
 * Root process of the sandbox. On construction it creates empty executable and media search path
 * lists, loads the sandbox resources, creates the default framebuffer and registers the process
 * lifecycle events, subscribing itself to processRemove. It also reads program file headers,
 * launches native programs and the basic interpreter, and closes or stops application processes
 * while leaving background processes alone. Resources are freed on dispose, and the framebuffer
 * and path lists on shutdown.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BrivoZo.Exec;
using Process = BrivoZo.Liquid.Process;

namespace BrivoZo.Liquid;

public class Root : BackgroundProcess
{
    protected List<string>    searchExePath;
    protected List<string>    searchMediaPath;
    protected string          loadError;
    protected DefaultFramebuffer defaultFramebuffer;

    public List<string> SearchExePath  => searchExePath;

    public List<string> SearchMediaPath => searchMediaPath;

    public string LoadError => loadError;

    public DefaultFramebuffer DefaultFramebuffer => defaultFramebuffer;

    public Root(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
        return "Root";
    }

    public void Constructor(string arguments)
    {
        base.Constructor(arguments);
        
        searchExePath   = new List<string>();
        searchMediaPath = new List<string>();
        loadError       = "";
        
        // Resources are loaded before the default framebuffer is created.
        sandbox.ResourceManager.LoadResources(thisId);
        defaultFramebuffer = sandbox.ObjectFactory.NewDefaultFramebuffer(thisId);
        
        RegisterEvent("processAdd");
        RegisterEvent("processRemove");
        RegisterEvent("processRemoving");
        SubscribeEvent(this, "processRemove");

    }
    
    protected override void setLiquidClass()
    {
        name = "Root";
    }

    public ProcessType ParseHeader(string path)
    {
        // The header is a string whose first four characters must be "LDXv" and next four "3.00",
        // followed by an int that must be 32, then the process type as an int. Any mismatch sets
        // loadError and returns ProcessType.None; a successful parse leaves an earlier loadError
        // unchanged. FileShare.ReadWrite lets other handles keep the file open for writing while
        // it is read.
        using (var file = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            var header = Reader.ReadString(file);
            if (header == null || header.Length < 8 || header.Substring(0, 4) != "LDXv")
            {
                loadError = "File header is corrupted";
                return ProcessType.None;
            }

            if (header.Substring(4, 4) != "3.00")
            {
                loadError = "Unsupported file version";
                return ProcessType.None;
            }

            var size = Reader.ReadInt(file);
            if (size != 32)
            {
                loadError = "Unsupported architecture";
                return ProcessType.None;
            }

            return (ProcessType)Reader.ReadInt(file);
        }
    }

    public void NativeLaunch(string path, string arguments)
    {
        // Starts an operating system process outside the sandbox.
        System.Diagnostics.Process.Start(path, arguments);
    }

    /// <summary>
    /// Open and run the basic interpreter.
    /// </summary>
    public void OpenBasicInterpreter(string arguments = "")
    {
        // The working directory is set before the process joins the sandbox, and Run is called
        // only once it has been added.
        BasicInterpreter newBasicInterpreter = sandbox.ObjectFactory.NewBasicInterpreter(arguments, thisId);
        newBasicInterpreter.SetCurrentDirectory(Program.LiquidBasicPath);
        sandbox.AddProcess(newBasicInterpreter);
        newBasicInterpreter.Run();
    }

    /// <summary>
    /// Kill applications only. Ignore possible background processes.
    /// </summary>
    public void SoftKill(Process process)
    {
        // Background processes are never asked to close; any other process is sent
        // processCloseRequest and left to close itself.
        if (process is BackgroundProcess)
        {
            return;
        }
        // Request a clean close
        SendMessage(process, "processCloseRequest", "");
    }

    /// <summary>
    /// Kill applications only. Ignore possible background processes.
    /// </summary>
    public void Kill(Process process)
    {
        // Background processes are skipped; any other process is stopped at once, with no close
        // request.
        if (process is BackgroundProcess)
        {
            return;
        }
        // Just kill it
        process.Stop();
    }

    protected override void dispose()
    {
        // The null-conditional calls let disposal proceed when the sandbox or its resource manager
        // is null.
        sandbox?.ResourceManager?.FreeResources();
        base.dispose();
    }

    protected override void shutdown()
    {
        // The framebuffer is freed before base.shutdown, and the path lists are dropped after it.
        sandbox.ObjectPool.Free(defaultFramebuffer);
        defaultFramebuffer = null;
        base.shutdown();
        searchExePath = null;
        searchMediaPath = null;
    }
}

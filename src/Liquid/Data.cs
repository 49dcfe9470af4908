/*
 * Models an object bound to a file on disk, tracking the full path, its directory, file name and
 * extension, plus a modified flag. The LiquidBasic methods (Create, CreateFile, OpenFile,
 * SaveFile, SaveFileAs) follow a common pattern. If unsaved changes exist they first try saveFile,
 * and they give up when an override leaves isModified set. Otherwise they call a protected virtual
 * step that subclasses can extend. Path changes go through initFileStructure(path), which
 * broadcasts dataPathChanged, and saveFile broadcasts dataSaved, so both events must be registered
 * by Constructor before any of these run.
 */
namespace BrivoZo.Liquid
{
    public class Data : Object
    {
        protected DataType dataType;
        /// <summary>
        /// Cleared by saveFile, loadFile and DiscardChanges and set by create; Create, CreateFile
        /// and OpenFile return false when it is still true after a save attempt.
        /// </summary>
        protected bool isModified;
        protected string path;
        protected string directory;
        protected string filename;
        protected string extension;
        protected string fileFilter;
        public DataType DataType => dataType;                   // Accessors
        public bool IsModified
        {
            get { return isModified; }
            set { isModified = value; }
        }
        public string Path => path;
        public string Directory => directory;
        public string Filename => filename;
        public string Extension => extension;
        public string FileFilter => fileFilter;

        public Data(Exec.Sandbox sandbox, int id) : base(sandbox, id) { }
        public override string Inspect() { return "Data (Path: \"" + path + "\")"; }
        /// <summary>
        /// Registers the two events that initFileStructure(path) and saveFile broadcast; without
        /// them those broadcasts raise EventNotRegistered.
        /// </summary>
        public new void Constructor()                           // Liquid constructors
        {
            base.Constructor();
            dataType = DataType.None;
            isModified = false;
            path = "";
            directory = "";
            filename = "";
            extension = "";
            fileFilter = "";
            RegisterEvent("dataPathChanged");
            RegisterEvent("dataSaved");
        }                                                       // Methods
        /// <summary>
        /// Resets only the four path parts, keeping fileFilter, and broadcasts nothing, unlike the
        /// overload that takes a path.
        /// </summary>
        protected void initFileStructure()                      // Here because subclasses cannot call base(path)
        {
            path = "";
            directory = "";
            filename = "";
            extension = "";
        }
        /// <summary>
        /// Splits the path with System.IO.Path, e.g. "C:\docs\a.txt" gives directory "C:\docs",
        /// filename "a.txt" and extension ".txt", then notifies subscribers with the new path.
        /// </summary>
        protected virtual void initFileStructure(string path)
        {
            this.path = path;
            directory = System.IO.Path.GetDirectoryName(path);
            filename = System.IO.Path.GetFileName(path);
            extension = System.IO.Path.GetExtension(path);
            BroadcastEvent("dataPathChanged", path);
        }
        protected virtual void create()
        {
            initFileStructure();
            isModified = true;
        }
        protected virtual void createFile(string path)
        {
            // The name is resolved to a full path and written at once through saveFile, so a new
            // file leaves isModified false.
            var fullPath = process.FileManager.GetFullPath(path);
            initFileStructure(fullPath);
            saveFile();
        }
        protected virtual void loadFile(string path)
        {
            var fullPath = process.FileManager.FindMedia(path);
            // FindMedia returns "" when nothing matches; the error then carries only the file
            // name, and the path fields and isModified keep their previous values.
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }
            initFileStructure(fullPath);
            isModified = false;
        }
        /// <summary>
        /// Only rebinds the path fields and fires dataPathChanged; nothing is written and
        /// isModified is left as it was.
        /// </summary>
        protected virtual void renameFile(string path)
        {
            var fullPath = process.FileManager.GetFullPath(path);
            initFileStructure(fullPath);
        }
        protected virtual void saveFile()
        {
            isModified = false;
            BroadcastEvent("dataSaved");
        }
        protected void saveFileAs(string path)
        {
            var fullPath = process.FileManager.GetFullPath(path);
            initFileStructure(fullPath);
            saveFile();
        }
        public bool Create()                        // LiquidBasic methods
        {
            // In this base class saveFile always clears isModified, so the early return only fires
            // when a subclass override leaves it true.
            if (isModified)
            {
                saveFile();
                if (isModified) return false;
            }
            create();
            return true;
        }
        public bool CreateFile(string path)
        {
            if (isModified)
            {
                saveFile();
                if (isModified) return false;
            }
            createFile(path);
            return true;
        }
        public void DiscardChanges()
        {
            isModified = false;
        }
        public bool OpenFile(string path)
        {
            if (isModified)
            {
                saveFile();
                if (isModified) return false;
            }
            // An empty path opens a file dialog filtered by fileFilter; cancelling it (an empty
            // result) returns false and loads nothing.
            if (path == "")
            {
                path = Program.OpenFileDialog(fileFilter, true);
                process.LastTime = Program.AtomicClock;
                if (path == "") return false;
            }
            // Returns true once loadFile runs; a missing file is reported through RaiseError
            // instead of the return value.
            loadFile(path);
            return true;
        }
        public void RenameFile(string path) { renameFile(path); }
        public bool SaveFile()
        {
            // Nothing unsaved means success without writing; a Data with no path yet is saved
            // through a dialog that defaults to the current extension.
            if (!isModified) return true;
            if (path != "") saveFile();
            else
            {
                var path = Program.SaveFileDialog(fileFilter, false, extension);
                process.LastTime = Program.AtomicClock;
                if (path == "") return false;
                saveFileAs(path);
            }
            // Reports whether the save step cleared isModified, so an override that leaves it set
            // yields false.
            return !isModified;
        }
        public bool SaveFileAs(string path)
        {
            // An empty path asks for one with the save dialog, and a cancelled dialog returns
            // false before any path fields change.
            if (path == "")
            {
                path = Program.SaveFileDialog(fileFilter, false, extension);
                process.LastTime = Program.AtomicClock;
                if (path == "") return false;
            }
            saveFileAs(path);
            return !isModified;
        }
    }
}

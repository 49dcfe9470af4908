/*
 * Wraps System.IO file and path handling for the runtime, resolving relative paths against the
 * current process directory through GetFullPath, which CopyFile, MoveFile, RemoveFile, the
 * existence tests and the search methods call first. Constructor fills four extension lists, and
 * these drive the image and sound tests, which in turn feed GetFileType, GetFilter, IsAsset and
 * the generated dialog filter strings. The single-file copy, move and remove operations report
 * failures through RaiseError and return a file count rather than throwing. GetFileSubType and
 * GetExecutableType describe a file by extension or, for .ldx, by reading its header, while
 * ExpandPath and ReducePath convert between the $\ shorthand and Program.LiquidPath.
 */
using System.IO;
using static System.Net.Mime.MediaTypeNames;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;



using BrivoZo.Exec;

using Microsoft.VisualBasic.Devices;

namespace BrivoZo.Liquid
{
    public class FileManager : Object
    {
        /// <summary>
        /// Entries are lowercase with a leading dot, matching what Path.GetExtension returns after
        /// ToLower in the Is...File tests; all four lists are null until Constructor runs.
        /// </summary>
        protected List<string> imageExtensions;
        protected List<string> imageSaveExtensions;
        protected List<string> soundExtensions;
        protected List<string> soundSaveExtensions;

        public List<string> ImageExtensions { get => imageExtensions; }
        public List<string> ImageSaveExtensions { get => imageSaveExtensions; }
        public List<string> SoundExtensions { get => soundExtensions; }
        public List<string> SoundSaveExtensions { get => soundSaveExtensions; }

        public FileManager(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        // object virtual methods

        public override string Inspect()
        {
            return "FileManager";
        }        

        /// <summary>
        /// Runs after the C# constructor and base.Constructor. The extension lists exist only from
        /// here on, so the Is...File tests and the filter builders need this to have run first.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();

            // file type
            imageExtensions = new List<string>();
            imageExtensions.Add(".bmp");
            imageExtensions.Add(".gif");
            imageExtensions.Add(".ico");
            imageExtensions.Add(".iff");
            imageExtensions.Add(".jpg");
            imageExtensions.Add(".jpeg");
            imageExtensions.Add(".lbm");
            imageExtensions.Add(".png");
            imageExtensions.Add(".tga");
            imageExtensions.Add(".webp");
            // Sorting fixes the order in which GetImageFileFilter lists the patterns: .bmp, .gif,
            // .ico, .iff, .jpeg, .jpg, .lbm, .png, .tga, .webp. Distinct keeps the first
            // occurrence of each entry, so the result stays sorted.
            imageExtensions.Sort();
            imageExtensions = imageExtensions.Distinct().ToList();

            imageSaveExtensions = new List<string>();
            imageSaveExtensions.Add(".bmp");
            imageSaveExtensions.Add(".gif");
            imageSaveExtensions.Add(".jpg");
            imageSaveExtensions.Add(".jpeg");
            imageSaveExtensions.Add(".png");
            imageSaveExtensions.Add(".tga");
            imageSaveExtensions.Sort();
            imageSaveExtensions = imageSaveExtensions.Distinct().ToList();

            soundExtensions = new List<string>();
            soundExtensions.Add(".wav");
            soundExtensions.Add(".mp3");
            soundExtensions.Add(".cda");
            soundExtensions.Add(".aac");
            soundExtensions.Add(".adt");
            soundExtensions.Add(".adts");
            soundExtensions.Add(".flac");
            // Sorted as .aac, .adt, .adts, .cda, .flac, .mp3, .wav, which is the order
            // GetSoundFileFilter emits.
            soundExtensions.Sort();
            soundExtensions = soundExtensions.Distinct().ToList();

            // Exposed through SoundSaveExtensions; as built here it has no entries, so
            // IsSoundSaveFile is false for every path.
            soundSaveExtensions = new List<string>();
            soundSaveExtensions.Sort();
            soundSaveExtensions = soundSaveExtensions.Distinct().ToList();
        }        

        /// <summary>
        /// Passes straight to Path.ChangeExtension without resolving the path, so a relative path
        /// stays relative.
        /// </summary>
        public string ChangeExtension(string path, string extension)
        {
            return System.IO.Path.ChangeExtension(path, extension);
        }

        /// <summary>
        /// Copies one file, overwriting any existing destination, and returns 1 on success or 0
        /// after raising an error. FileNotFoundException derives from IOException, so it has to be
        /// caught first to be reported as FileNotFound. Any other IOException, such as a locked
        /// file or a missing folder, becomes FileInUse. Everything else, including an empty path
        /// left by a GetFullPath failure, becomes Denied.
        /// </summary>
        public int CopyFile(string source, string destination)
        {
            string fullSource = GetFullPath(source);
            string fullDestination = GetFullPath(destination);

            int numFiles = 0;
            // catch exceptions
            try
            {
                File.Copy(fullSource, fullDestination, true);
                numFiles++;
            }
            catch (FileNotFoundException)
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(fullSource));
                return 0;
            }
            catch (IOException)
            {
                RaiseError(ErrorCode.FileInUse, System.IO.Path.GetFileName(fullSource));
                return 0;
            }
            catch (Exception)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            return numFiles;
        }

        /// <summary>
        /// Matches searchPattern in process.CurrentDirectory itself, not in a path resolved by
        /// GetFullPath. When the destination is an existing folder, each file keeps its name inside
        /// it; otherwise every match is copied onto the same destination path, so with three
        /// matches the last copy is what remains and the count is 3. The first failure raises an
        /// error and returns 0, and files copied before it stay copied.
        /// </summary>
        public int CopyFiles(string searchPattern, string destination)
        {
            List<string> source = Directory.GetFiles(process.CurrentDirectory, searchPattern).ToList();
            string fullDestination = GetFullPath(destination);

            int numFiles = 0;
            if (source.Count >= 1)
            {
                // catch exceptions
                foreach (string entry in source)
                {
                    try
                    {
                        File.Copy(entry, Directory.Exists(fullDestination) ? System.IO.Path.Combine(fullDestination, System.IO.Path.GetFileName(entry)) : fullDestination, true);
                        numFiles++;
                    }
                    catch (FileNotFoundException)
                    {
                        RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(entry));
                        return 0;
                    }
                    catch (IOException)
                    {
                        RaiseError(ErrorCode.FileInUse, System.IO.Path.GetFileName(entry));
                        return 0;
                    }
                    catch (Exception)
                    {
                        RaiseError(ErrorCode.Denied, "");
                        return 0;
                    }
                }
            }
            return numFiles;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders and succeeds when the
        /// folder already exists, so that case returns true as well. Its exceptions are not caught
        /// here.
        /// </summary>
        public bool CreateDirectory(string path)
        {
            string fullPath = GetFullPath(path);
            return (Directory.CreateDirectory(fullPath).Exists);
        }

        /// <summary>
        /// Same test as IsDirectory.
        /// </summary>
        public bool DirectoryExists(string path)
        {
            string fullPath = GetFullPath(path);
            return (Directory.Exists(fullPath));
        }

        /// <summary>
        /// Same test as IsFile; a path naming a folder gives false.
        /// </summary>
        public bool Exists(string path)
        {
            string fullPath = GetFullPath(path);
            return (File.Exists(fullPath));
        }

        /// <summary>
        /// Only paths beginning with $\ are touched, and Replace substitutes every occurrence of $\
        /// in them. For example, $\apps\demo.ldx becomes Program.LiquidPath followed by
        /// apps\demo.ldx.
        /// </summary>
        public string ExpandPath(string path)
        {
            if (path.StartsWith("$\\"))
                return path.Replace("$\\", Program.LiquidPath);
            else
                return path;
        }

        /// <summary>
        /// A name with no extension gets .ldx appended, so demo and demo.ldx resolve alike. The
        /// resolved path is returned if it exists; otherwise only the bare filename is tried under
        /// each SearchExePath entry in order. Each entry is joined to the name by plain
        /// concatenation, so it is used exactly as a prefix. Returns an empty string when nothing
        /// matches.
        /// </summary>
        public string FindExecutable(string path)
        {
            if (System.IO.Path.GetExtension(path) == "")
                path += ".ldx";
            string fullPath = GetFullPath(path);
            if (File.Exists(fullPath))
                return fullPath;
            string filename = System.IO.Path.GetFileName(fullPath);
            foreach (string tx in sandbox.Root.SearchExePath)
            {
                fullPath = tx + filename;
                if (File.Exists(fullPath))
                    return fullPath;
            }
            return ("");
        }

        /// <summary>
        /// Same search as FindExecutable, but over SearchMediaPath and without adding a default
        /// extension.
        /// </summary>
        public string FindMedia(string path)
        {
            string fullPath = GetFullPath(path);
            if (File.Exists(fullPath))
                return fullPath;
            string filename = System.IO.Path.GetFileName(fullPath);
            foreach (string tx in sandbox.Root.SearchMediaPath)
            {
                fullPath = tx + filename;
                if (File.Exists(fullPath))
                    return fullPath;
            }
            return ("");
        }

        /// <summary>
        /// Builds one string of description|pattern pairs in the format that file dialog Filter
        /// properties take. The image and sound pairs come from the sorted extension lists, and All
        /// files comes last.
        /// </summary>
        public string GetAllFilters()
        {
            return "Executable files (*.ldx)|*.ldx|" +
                "Text files (*.txt)|*.txt|" +
                "Rich text files (*.lrt)|*.lrt|" +
                "Code files (*.ldc;*.ldi)|*.ldc;*.ldi|" +
                "BASIC files (*.bas)|*.bas|" +
                "SQL files (*.sql)|*.sql|" +
                GetImageFileFilter() + "|" +
                "Tileset files (*.lts)|*.lts|" +
                "Font files (*.otf;*.ttf)|*.otf;*.ttf|" +
                GetSoundFileFilter() + "|" +
                "Widget files (*.ldw)|*.ldw|" +
                "All files (*.*)|*.*";
        }

        /// <summary>
        /// Reads an .ldx header: a string whose first four characters must be LDXv and next four
        /// 3.00, then an integer that must equal 32, then an integer read as a ProcessType. A
        /// header mismatch raises Denied with a message and returns an empty string, while an
        /// unrecognised process type throws. FileShare.ReadWrite lets the file be opened even while
        /// another handle is writing to it, and the using block closes it on every exit path.
        /// </summary>
        public string GetExecutableType(string path)
        {
            using (BinaryReader p_in = new BinaryReader(File.Open(GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string str = Reader.ReadString(p_in);
                if (str.Substring(0, 4) != "LDXv")
                {
                    RaiseError(ErrorCode.Denied, "File header is corrupted");
                    return ("");
                }
                if (str.Substring(4, 4) != "3.00")
                {
                    RaiseError(ErrorCode.Denied, "Unsupported file version");
                    return ("");
                }
                int i = Reader.ReadInt(p_in);
                if (i != 32)
                {
                    RaiseError(ErrorCode.Denied, "Unsupported architecture");
                    return ("");
                }
                i = Reader.ReadInt(p_in);
                switch ((ProcessType)i)
                {
                    case ProcessType.Library:
                        return ("Library");
                    case ProcessType.Process:
                        return ("Process");
                    case ProcessType.Widget:
                        return ("Widget");
                    case ProcessType.App:
                        return ("App");
                    case ProcessType.RetroApp:
                        return ("RetroApp");
                    case ProcessType.Applet:
                        return ("Applet");
                    case ProcessType.RetroApplet:
                        return ("RetroApplet");
                    case ProcessType.GLApp:
                        return ("GLApp");
                    case ProcessType.Console:
                        return ("Console");
                }
                throw new Exception("Unsupported process type");
            }
        }

        public string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }

        public string GetFilename(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public string GetFilenameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Returns a format description keyed on the lowercased extension. It returns an empty
        /// string for .., for folders, for missing files (after raising FileNotFound) and for
        /// unlisted extensions. For .ldx the answer comes from reading the header through
        /// GetExecutableType, which can raise an error or throw.
        /// </summary>
        public string GetFileSubType(string path)
        {
            if (path == ".." || IsDirectory(path))
            {
                return "";
            }
            if (!Exists(path))
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return "";
            }
            switch (System.IO.Path.GetExtension(path).ToLower())
            {
                case ".bmp":
                    return "Windows or OS/2 Bitmap";
                case ".cut":
                    return "Dr. Halo";
                case ".dds":
                    return "DirectX Surface";
                case ".exr":
                    return "ILM OpenEXR";
                case ".g3":
                    return "Raw fax format CCITT G.3";
                case ".gif":
                    return "Graphics Interchange Format";
                case ".hdr":
                    return "High Dynamic Range";
                case ".ico":
                    return "Windows Icon";
                case ".iff":
                case ".lbm":
                    return "IFF Interleaved Bitmap";
                case ".j2k":
                case ".j2c":
                    return "JPEG-2000 codestream";
                case ".jng":
                    return "JPEG Network Graphics";
                case ".jp2":
                    return "JPEG-2000 File Format";
                case ".jpg":
                case ".jif":
                case ".jpeg":
                case ".jpe":
                    return "JPEG - JFIF Compliant";
                case ".koa":
                    return "C64 Koala Graphics";
                case ".mng":
                    return "Multiple Network Graphics";
                case ".pbm":
                    return "Portable Bitmap";
                case ".pcd":
                    return "Kodak PhotoCD";
                case ".pcx":
                    return "Zsoft Paintbrush";
                case ".pgm":
                    return "Portable Graymap";
                case ".png":
                    return "Portable Network Graphics";
                case ".ppm":
                    return "Portable Pixelmap";
                case ".psd":
                    return "Adobe Photoshop";
                case ".ras":
                    return "Sun Raster Image";
                case ".sgi":
                    return "Silicon Graphics SGI image format";
                case ".tga":
                case ".targa":
                    return "Truevision Targe";
                case ".tif":
                case ".tiff":
                    return "Tagged Image File Format";
                case ".wap":
                case ".wbmp":
                case ".wbm":
                    return "Wireless Bitmap";
                case ".xbm":
                    return "X11 Bitmap Format";
                case ".xpm":
                    return "X11 Pixmap Format";
                case ".wav":
                    return "Waveform Audio";
                case ".mid":
                    return "MIDI";
                case ".mp3":
                    return "MPEG Audio Stream, Layer III";
                case ".ldx":
                    return GetExecutableType(path);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Broad category for a path. .. and existing folders give Folder before the existence
        /// check, and a missing file raises FileNotFound and returns an empty string. Fixed
        /// extensions are matched first, then the image list, then the sound list, so .png gives
        /// Image and .wav gives Sound; anything else is Unknown.
        /// </summary>
        public string GetFileType(string path)
        {
            if (path == ".." || IsDirectory(path))
                return "Folder";
            if (!Exists(path))
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return ("");
            }
            switch (System.IO.Path.GetExtension(path).ToLower())
            {
                case ".ldx":
                    return "Liquid executable";
                case ".ldw":
                    return "Widget";
                case ".txt":
                    return "Text";
                case ".lrt":
                    return "RichText";
                case ".ldc":
                case ".ldi":
                    return "Liquid code";
                case ".bas":
                    return "BASIC";
                case ".sql":
                    return "SQL";
                case ".lts":
                    return "Tileset";
                case ".otf":
                case ".ttf":
                    return "Font";
                case ".project":
                case ".solution":
                case ".warehouse":
                case ".model":
                    return "Project";
                default:
                    if (IsImageFile(path))
                        return "Image";
                    if (IsSoundFile(path))
                        return "Sound";
                    return "Unknown";
            }
        }

        /// <summary>
        /// Takes the extension itself, such as .txt, which the switch compares case-sensitively.
        /// Unlisted values fall through to IsImageFile and IsSoundFile, which resolve them as
        /// paths: .png becomes the current directory plus .png, whose extension is still .png.
        /// Those tests lowercase the extension, so .PNG maps to the image filter while .TXT ends at
        /// All files.
        /// </summary>
        public string GetFilter(string extension)
        {
            switch (extension)
            {
                case ".txt":
                    return "Text files (*.txt)|*.txt";
                case ".lrt":
                    return "Rich text files (*.lrt)|*.lrt";
                case ".ldc":
                case ".ldi":
                    return "Code files (*.ldc;*.ldi)|*.ldc;*.ldi";
                case ".bas":
                    return "BASIC files (*.bas)|*.bas";
                case ".sql":
                    return "SQL files (*.sql)|*.sql";
                case ".lts":
                    return "Tileset files (*.lts)|*.lts";
                case ".otf":
                case ".ttf":
                    return "Font files (*.otf;*.ttf)|*.otf;*.ttf";
                case ".ldw":
                    return "Widget files (*.ldw)|*.ldw";
                default:
                    if (IsImageFile(extension))
                        return GetImageFileFilter();
                    if (IsSoundFile(extension))
                        return GetSoundFileFilter();
                    return "All files (*.*)|*.*";
            }
        }

        /// <summary>
        /// Maps a DataType to the single filter pair for that kind of document; any type without a
        /// case gets All files.
        /// </summary>
        public string GetFilter(DataType documentType)
        {
            switch (documentType)
            {
                case DataType.Text:
                    return "Text files (*.txt)|*.txt";
                case DataType.RichText:
                    return "Rich text files (*.lrt)|*.lrt";
                case DataType.Code:
                    return "Code files (*.ldc;*.ldi)|*.ldc;*.ldi";
                case DataType.BasicCode:
                    return "BASIC files (*.bas)|*.bas";
                case DataType.SqlCode:
                    return "SQL files (*.sql)|*.sql";
                case DataType.Image:
                    return GetImageFileFilter();
                case DataType.Tileset:
                    return "Tileset files (*.lts)|*.lts";
                case DataType.Font:
                    return "Font files (*.otf;*.ttf)|*.otf;*.ttf";
                case DataType.Sound:
                    return GetSoundFileFilter();
                case DataType.Widget:
                    return "Widget files (*.ldw)|*.ldw";
                default:
                    return "All files (*.*)|*.*";
            }
        }

        /// <summary>
        /// Resolves a path against process.CurrentDirectory. Null gives an empty string, and an
        /// empty string gives the current directory itself. A path starting with the directory
        /// separator or with $ is returned unchanged, which leaves $\ paths for ExpandPath.
        /// Anything else is combined and normalised: a\..\b.txt under C:\work becomes
        /// C:\work\b.txt. An already rooted path such as C:\x replaces the current directory in
        /// Path.Combine. Invalid input raises Denied and yields an empty string.
        /// </summary>
        public string GetFullPath(string path)
        {
            if (path == null) return "";
            string output = "";
            if (path.Length > 0)
            {
                if (path[0] == System.IO.Path.DirectorySeparatorChar || path[0] == '$')
                    output = path;
                else
                {
                    try
                    {
                        output = System.IO.Path.GetFullPath(System.IO.Path.Combine(process.CurrentDirectory, path));
                    }
                    catch
                    {
                        RaiseError(ErrorCode.Denied, "");
                        return "";
                    }
                }
            }
            else
                output = process.CurrentDirectory;
            return output;
        }

        /// <summary>
        /// Joins the extensions as *.ext separated by semicolons, trims the trailing semicolon, and
        /// uses the list as both label text and pattern. With only .bmp and .gif this would give
        /// Image files (*.bmp;*.gif)|*.bmp;*.gif.
        /// </summary>
        public string GetImageFileFilter()
        {
            List<string> ex = ImageExtensions;
            string exports = "";
            foreach (string s in ex)
            {
                exports += "*" + s + ";";
            }
            exports = exports.TrimEnd(';');
            return "Image files (" + exports + ")|" + exports;
        }

        /// <summary>
        /// Same construction as GetImageFileFilter over SoundExtensions, so the order set in
        /// Constructor is the order shown.
        /// </summary>
        public string GetSoundFileFilter()
        {
            List<string> ex = SoundExtensions;
            string exports = "";
            foreach (string s in ex)
            {
                exports += "*" + s + ";";
            }
            exports = exports.TrimEnd(';');
            return "Sound files (" + exports + ")|" + exports;
        }

        /// <summary>
        /// Returns a random name from Path.GetRandomFileName; no file is created.
        /// </summary>
        public string GetRandomFilename()
        {
            return System.IO.Path.GetRandomFileName();
        }

        /// <summary>
        /// The switch compares the raw extension case-sensitively, so .TXT is not matched there.
        /// The image and sound checks lowercase it, so they accept .PNG or .WAV.
        /// </summary>
        public bool IsAsset(string path)
        {
            string extension = System.IO.Path.GetExtension(path);
            switch (extension)
            {
                case ".txt":
                    return true;
                case ".lrt":
                    return true;
                case ".bas":
                    return true;
                case ".sql":
                    return true;
                case ".lts":
                    return true;
                case ".otf":
                    return true;
                case ".ttf":
                    return true;
                case ".wav":
                    return true;
                case ".ldw":
                    return true;
            }
            if (IsImageFile(extension))
                return true;
            if (IsSoundFile(extension))
                return true;

            return false;
        }

        public bool IsDirectory(string path)
        {
            string fullPath = GetFullPath(path);
            return (Directory.Exists(fullPath));
        }

        public bool IsFile(string path)
        {
            string fullPath = GetFullPath(path);
            return (File.Exists(fullPath));
        }

        /// <summary>
        /// The extension is taken after GetFullPath, so a bare extension like .gif works as well as
        /// a full path. A value that GetFullPath rejects raises Denied, leaves an empty extension
        /// and gives false.
        /// </summary>
        public bool IsImageFile(string path)
        {
            string full = System.IO.Path.GetExtension(GetFullPath(path)).ToLower();
            return imageExtensions.Contains(full);
        }

        public bool IsImageSaveFile(string path)
        {
            string full = System.IO.Path.GetExtension(GetFullPath(path)).ToLower();
            return imageSaveExtensions.Contains(full);
        }

        public bool IsSoundFile(string path)
        {
            string full = System.IO.Path.GetExtension(GetFullPath(path)).ToLower();
            return soundExtensions.Contains(full);
        }

        public bool IsSoundSaveFile(string path)
        {
            string full = System.IO.Path.GetExtension(GetFullPath(path)).ToLower();
            return soundSaveExtensions.Contains(full);
        }

        /// <summary>
        /// This File.Move call does not overwrite, so an existing destination file throws
        /// IOException and is reported as FileInUse. Otherwise the error mapping and the 1-or-0
        /// result match CopyFile.
        /// </summary>
        public int MoveFile(string source, string destination)
        {
            string fullSource = GetFullPath(source);
            string fullDestination = GetFullPath(destination);

            int numFiles = 0;
            // catch exceptions
            try
            {
                File.Move(fullSource, fullDestination);
                numFiles++;
            }
            catch (FileNotFoundException)
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(fullSource));
                return 0;
            }
            catch (IOException)
            {
                RaiseError(ErrorCode.FileInUse, System.IO.Path.GetFileName(fullSource));
                return 0;
            }
            catch (Exception)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            return numFiles;
        }
        /// <summary>
        /// Moves each match of searchPattern from the current directory, into the destination
        /// folder under its own name when that folder exists. The first failure raises an error and
        /// returns 0, and earlier moves stay in place.
        /// </summary>
        public int MoveFiles(string searchPattern, string destination)
        {
            List<string> source = Directory.GetFiles(process.CurrentDirectory, searchPattern).ToList();
            string fullDestination = GetFullPath(destination);

            int numFiles = 0;
            if (source.Count >= 1)
            {
                // catch exceptions
                foreach (string entry in source)
                {
                    try
                    {
                        File.Move(entry, Directory.Exists(fullDestination) ? System.IO.Path.Combine(fullDestination, System.IO.Path.GetFileName(entry)) : fullDestination);
                        numFiles++;
                    }
                    catch (FileNotFoundException)
                    {
                        RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(entry));
                        return 0;
                    }
                    catch (IOException)
                    {
                        RaiseError(ErrorCode.FileInUse, System.IO.Path.GetFileName(entry));
                        return 0;
                    }
                    catch (Exception)
                    {
                        RaiseError(ErrorCode.Denied, "");
                        return 0;
                    }
                }
            }

            return numFiles;
        }

        /// <summary>
        /// Reverses ExpandPath for paths that start with Program.LiquidPath; Replace swaps every
        /// occurrence of it for $\. For example, Program.LiquidPath followed by apps\demo.ldx
        /// becomes $\apps\demo.ldx.
        /// </summary>
        public string ReducePath(string path)
        {
            if (path.StartsWith(Program.LiquidPath))
                return path.Replace(Program.LiquidPath, "$\\");
            else
                return path;
        }

        /// <summary>
        /// Directory.Delete without the recursive flag removes only an empty folder, and its
        /// exceptions reach the caller uncaught.
        /// </summary>
        public void RemoveDirectory(string path)
        {
            string fullPath = GetFullPath(path);
            Directory.Delete(fullPath);
        }

        /// <summary>
        /// File.Delete does not throw for a missing file whose folder exists, so that case still
        /// counts as 1. A missing folder raises DirectoryNotFoundException, which is an IOException
        /// and is reported as FileInUse.
        /// </summary>
        public int RemoveFile(string source)
        {
            string fullSource = GetFullPath(source);

            int numFiles = 0;
            // catch exceptions
            try
            {
                File.Delete(fullSource);
                numFiles++;
            }
            catch (FileNotFoundException)
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(fullSource));
                return 0;
            }
            catch (IOException)
            {
                RaiseError(ErrorCode.FileInUse, System.IO.Path.GetFileName(fullSource));
                return 0;
            }
            catch (Exception)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }
            return numFiles;
        }

        /// <summary>
        /// Deletes each match of searchPattern in the current directory and counts them. The first
        /// failure raises an error and returns 0, and earlier deletions remain done.
        /// </summary>
        public int RemoveFiles(string searchPattern)
        {
            List<string> source = Directory.GetFiles(process.CurrentDirectory, searchPattern).ToList();

            int numFiles = 0;
            if (source.Count >= 1)
            {
                // catch exceptions
                foreach (string entry in source)
                {
                    try
                    {
                        File.Delete(entry);
                        numFiles++;
                    }
                    catch (FileNotFoundException)
                    {
                        RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(entry));
                        return 0;
                    }
                    catch (IOException)
                    {
                        RaiseError(ErrorCode.FileInUse, System.IO.Path.GetFileName(entry));
                        return 0;
                    }
                    catch (Exception)
                    {
                        RaiseError(ErrorCode.Denied, "");
                        return 0;
                    }
                } 
            }

            return numFiles;
        }
    }
}

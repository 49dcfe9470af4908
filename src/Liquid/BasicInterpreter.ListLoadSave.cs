/*
 * Lists the program, variables and directory contents, and loads and saves program files. LIST
 * filters the sorted `program` by line range and optional search text. LVAR walks the global and
 * local variable and array tables, and printVariable and printArray lay each entry out in type,
 * name and value columns sized by LVAR_TYPE and LVAR_NAME. DIR builds one list with directories
 * ahead of files and prints it in a long one-per-line form or a four-column form. LOAD and SAVE
 * share the same filename parsing with a default ".bas" extension.
 */
using System.Linq;
using System.Reflection.Metadata.Ecma335;


namespace BrivoZo.Liquid;

public partial class BasicInterpreter : AppletKit
{
    // -----------------------------------------------------------------------------------------------------------------
    // 
    // MONITOR
    // 
    // -----------------------------------------------------------------------------------------------------------------
    private void blitzList(bool printHeader = true)
    {
        int startLine;
        int endLine;

        if (!parseLineRange(out startLine, out endLine))
        {
            return;
        }

        string findText = "";

        // An optional IF "text" keeps only lines whose code contains that text, compared without
        // regard to case.
        if (currToken == Token.If)
        {
            GetNextToken();
            Match(Token.Value);
            Value value = scanner.Value;
            if (value.Type != ValueType.String)
            {
                throw new BasicException(BasicError.SyntaxError);
            }
            findText = value.String;
            GetNextToken();
        }

        basicView.TextNewLine();

        // The mode header is printed before the empty-program check, so LIST on an empty program
        // still shows the current mode.
        if (printHeader)
        {
            if (modernMode)
            {
                addOutputText("\x80" + "00FF00" + "MODERN MODE" + "\x81");
            }
            else
            {
                addOutputText("\x80" + "00FF00" + "LEGACY MODE" + "\x81");
            }
        }

        if (program.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<int, string> item in program)
        {
            int lineNumber = item.Key;
            string code = item.Value;

            if (lineNumber >= startLine && lineNumber <= endLine)
            {
                // An empty findText disables the filter, so every line in range is listed.
                if (findText == "" || code.Contains(findText, StringComparison.OrdinalIgnoreCase))
                {
                    addOutputText("\x84" + $"{lineNumber:D5} {code}");
                }
            }
            else if (lineNumber > endLine)
            {
                break;
            }
        }

        lineCount = 0;
    }

    /// <summary>
    /// Joins the dimension sizes with commas, for example {10, 5} gives "10,5"; an empty array
    /// gives "".
    /// </summary>
    private string getDimensions(int[] dimensions)
    {

        string dims = "";

        for (int i = 0; i < dimensions.Length; i++)
        {
            int dimLine = dimensions[i];
            dims += $"{dimLine},";
        }
        dims = dims.TrimEnd(',');

        return dims;
    }
    /// <summary>
    /// Joins element values with commas until the items run out or the text reaches width. The body
    /// runs before the test, so at least one element is required, and the last value added can push
    /// the text past width.
    /// </summary>
    private string getItems(Variable[] items, int width)
    {
        string data = "";
        int index = 0;
        do
        {
            Variable element = items[index];
            Value value = element.Value;
            data += $"{value},";
            index++;
        }
        while (index < items.Length && data.Length < width);
        data = data.TrimEnd(',');

        return data;
    }

    private void printVariable(string name, Variable variable)
    {
        // The type column shows the enum name or, for user-defined types, the type's own name,
        // upper-cased. Like the name, it is padded or cut to its fixed column width.
        string typ = (variable.VariableType != VariableType.UserDefined) ? variable.VariableType.ToString().ToUpper() : variable.UserDefinedType.ToUpper();

        string ty = (typ.Length < LVAR_TYPE) ? typ.PadRight(LVAR_TYPE) : typ.Substring(0, LVAR_TYPE);
        string tycolor = "\x80" + "46B4C8";

        string var = (name.Length < LVAR_NAME) ? name.PadRight(LVAR_NAME) : name.Substring(0, LVAR_NAME);

        Value val = variable.Value;

        string data = val.ToString();
        // Values are cut to 80 characters. Strings are coloured differently from every other value
        // type.
        string value = (data.Length < 80) ? data : data.Substring(0, 80);

        string valColor = "\x80" + ((val.Type != ValueType.String) ? "DC8C28" : "8CC850");

        addOutputText(tycolor + ty + "\x81" + var + " " + valColor + value + "\x81");
    }
    private void printArray(string name, Array array)
    {

        string typ = (array.VariableType != VariableType.UserDefined) ? array.VariableType.ToString().ToUpper() : array.UserDefinedType.ToUpper();

        string ty = (typ.Length < LVAR_TYPE) ? typ.PadRight(LVAR_TYPE) : typ.Substring(0, LVAR_TYPE);
        string tycolor = "\x80" + "46B4C8";

        string dims = getDimensions(array.Dimensions);
        // The dimensions are added to the name before it is padded or cut to LVAR_NAME, so a long
        // name can lose its "(...)" suffix.
        name = name + "(" + dims + ")";

        string var = (name.Length < LVAR_NAME) ? name.PadRight(LVAR_NAME) : name.Substring(0, LVAR_NAME);
        string data = getItems(array.Items, 80).ToString();
        string value = (data.Length < 80) ? data : data.Substring(0, 80);

        // The colour is chosen by isReal on the array's element type, not by the first value's
        // type as in printVariable.
        string valColor = "\x80" + (isReal(array.VariableType) ? "DC8C28" : "8CC850");

        addOutputText(tycolor + ty + "\x81" + var + " " + valColor + value + "\x81");
    }

    private void blitzLVar()
    {

        // These constants turn every section on. Each section still prints only when its table is
        // non-empty, followed by a blank line.
        const int global = 1;
        const bool showArrays = true;
        const bool localvars = true;
        const bool localarrays = true;

        basicView.TextNewLine();

        // GLOBAL VARIABLES
        if (global != 0 && variables.Count != 0)
        {
            addOutputText("\x80" + "00FF00" + "VARIABLES" + "\x81");
            foreach (KeyValuePair<string, Variable> item in variables)
            {
                string variable = item.Key;
                Variable def = item.Value;
                printVariable(variable, def);
            }

            addOutputText(" ");
        }

        // LOCAL VARIABLES
        if (localvars)
        {
            if (localVariables.Count != 0)
            {
                addOutputText("\x80" + "00FF00" + "LOCAL VARIABLES" + "\x81");
                foreach (KeyValuePair<string, Variable> item in localVariables)
                {
                    string variable = item.Key;
                    Variable def = item.Value;
                    printVariable(variable, def);
                }

                addOutputText(" ");
            }
        }

        // ARRAYS
        if (showArrays && arrays.Count != 0)
        {
            addOutputText("\x80" + "00FF00" + "ARRAYS" + "\x81");
            foreach (KeyValuePair<string, Array> item in arrays)
            {
                string arrayName = item.Key;
                Array array = item.Value;
                printArray(arrayName, array);
            }

            addOutputText(" ");
        }

        // LOCAL ARRAYS
        if (localarrays)
        {
            if (localArrays.Count != 0)
            {
                addOutputText("\x80" + "00FF00" + "LOCAL ARRAYS" + "\x81");
                foreach (KeyValuePair<string, Array> item in localArrays)
                {
                    string arrayName = item.Key;
                    Array array = item.Value;
                    printArray(arrayName, array);
                }

                addOutputText(" ");
            }
        }

        lineCount = 0;
    }

    private void blitzDir()
    {

        // Lists currentDirectory, or a subfolder of it, filtered by an optional pattern. A leading
        // "-L" switches to the long one-entry-per-line form.
        const uint Foreground = 0xFFFFFFFFu;

        string path = currentDirectory;
        bool isColumn = false;
        string pattern = "*.*";

        if (currToken == Token.Subtract)
        {
            GetNextToken();
            Match(Token.Identifier);

            // Only the letter L is accepted after the minus sign, in either case.
            if (scanner.Identifier.ToUpper() != "L")
            {
                throw new BasicException(BasicError.SyntaxError);
            }
            isColumn = true;
            GetNextToken();
        }

        if (currToken == Token.Value)
        {
            Value value = scanner.Value;
            if (value.Type != ValueType.String)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            string filespec = value.String;

            // A string naming an existing subfolder moves the listing into it; any other string
            // becomes the search pattern. Path.Combine joins them whether or not currentDirectory
            // ends with a separator (after a CHDIR it does not).
            if (Directory.Exists(Path.Combine(path, filespec)))
            {
                path = Path.Combine(path, filespec) + "/";
            }
            else
            {
                pattern = value.String;
            }
            GetNextToken();
        }

        Match(Token.EOL);

        basicView.TextInk(Foreground);
        basicView.TextPrintCenter(path, 0xFF0000FF);
        basicView.TextPrintLine();

        // The same pattern filters directories and files. ".." is always inserted first and is
        // counted in dirCount.
        List<string> directories = Directory.GetDirectories(path, pattern).ToList<string>();
        directories.Insert(0, "..");

        int dirCount = directories.Count;

        List<string> files = Directory.GetFiles(path, pattern).ToList<string>();
        // Directories come before files in the combined list, so an index below dirCount marks a
        // directory in both layouts.
        files.InsertRange(0, directories);

        if (isColumn)
        {
            const string wed = "MM/DD/YYYY HH:MM:SS  ";

            // The name column gets whatever width remains after the date, the ENTER-wide size
            // column and the separating spaces.
            int columnWidth = basicView.Columns - wed.Length - ENTER - 2 - 1;

            for (int i = 0; i < files.Count; i++)
            {
                string path2 = files[i];
                string filename = Path.GetFileName(path2);
                if (filename.Length > columnWidth)
                {
                    filename = filename.Substring(0, columnWidth);
                }

                if (i < dirCount)
                {
                    DirectoryInfo info = new DirectoryInfo(path2);
                    string timeDate = $"{info.LastWriteTime:MM/dd/yyyy HH:mm:ss}";
                    // Directories show a blank size column of the same width, so their names line
                    // up with file names.
                    string dashes = new string(' ', ENTER);
                    filename = timeDate + "  " + dashes + "  " + "\x80" + "00FF00" + filename + "\x81";
                }
                else
                {
                    System.IO.FileInfo info = new System.IO.FileInfo(path2);
                    string timeDate = $"{info.LastWriteTime:MM/dd/yyyy HH:mm:ss}";
                    string size = $"{info.Length:n0}".PadLeft(ENTER);

                    filename = $"{timeDate}  {size}  {filename}";
                }

                addOutputText(filename);
            }
        }
        else
        {
            // The short form fills four columns top to bottom. rows is the entry count divided by
            // 4, rounded up. For example, 10 entries give 3 rows, and row 0 shows entries 0, 3, 6
            // and 9.
            int rows = files.Count / 4;
            if ((files.Count % 4) != 0)
            {
                rows++;
            }
            int columnWidth = basicView.Columns / 4 - 1;

            for (int i = 0; i < rows; i++)
            {
                string filename1 = Path.GetFileName((i < files.Count) ? files[i] : "");
                if (filename1.Length > columnWidth)
                {
                    filename1 = filename1.Substring(0, columnWidth);
                }
                filename1 = filename1.PadRight(columnWidth) + " ";
                if (i < dirCount)
                {
                    filename1 = "\x80" + "00FF00" + filename1 + "\x81";
                }

                string filename2 = Path.GetFileName((i + rows) < files.Count ? files[i + rows] : "");
                if (filename2.Length > columnWidth)
                {
                    filename2 = filename2.Substring(0, columnWidth);
                }
                filename2 = filename2.PadRight(columnWidth) + " ";
                if ((i + rows) < dirCount)
                {
                    filename2 = "\x80" + "00FF00" + filename2 + "\x81";
                }

                string filename3 = Path.GetFileName((i + rows * 2) < files.Count ? files[i + rows * 2] : "");
                if (filename3.Length > columnWidth)
                {
                    filename3 = filename3.Substring(0, columnWidth);
                }
                filename3 = filename3.PadRight(columnWidth) + " ";
                if ((i + rows * 2) < dirCount)
                {
                    filename3 = "\x80" + "00FF00" + filename3 + "\x81";
                }

                // The fourth column is cut to width but not padded, since nothing follows it on
                // the line.
                string filename4 = Path.GetFileName((i + rows * 3) < files.Count ? files[i + rows * 3] : "");
                if (filename4.Length > columnWidth)
                {
                    filename4 = filename4.Substring(0, columnWidth);
                }
                if ((i + rows * 3) < dirCount)
                {
                    filename4 = "\x80" + "00FF00" + filename4 + "\x81";
                }

                addOutputText(filename1 + filename2 + filename3 + filename4);
            }
        }
        // Unlike the other listings, which reset lineCount to 0, this one sets it to 1.
        lineCount = 1;
    }

    private void blitzLoad()
    {
        if (currToken != Token.Value)
        {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }
        Value value = scanner.Value;
        if (value.Type != ValueType.String)
        {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }
        string filespec = value.String;
        string path;

        // A filespec without an extension gets ".bas". When parseFileSpec fails, nothing is
        // loaded.
        if (!parseFileSpec(filespec, out path, ".bas"))
        {
            return;
        }

        GetNextToken();
        Match(Token.EOL);

        loadProgram(path, true, true);
        // Variables are cleared after every successful load, so no values from the previous
        // program survive.
        clearVariables();
    }

    private void blitzSave()
    {
        if (currToken != Token.Value)
        {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }
        Value value = scanner.Value;
        if (value.Type != ValueType.String)
        {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }
        string filespec = value.String;
        string path;

        // Uses the same filename rules as LOAD before writing `program` to the resolved path.
        if (!parseFileSpec(filespec, out path, ".bas"))
        {
            return;
        }

        GetNextToken();
        Match(Token.EOL);

        saveProgram(path, true);
    }
}

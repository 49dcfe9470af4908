namespace BrivoZo.Exec
{
    /**
     * Factory for creating new Liquid objects.
     */
    public class ObjectFactory
    {
        /// <summary>
        /// The sandbox whose object pool receives every object built here; each factory method
        /// allocates ids from it and passes it to the new object.
        /// </summary>
        private readonly Sandbox sandbox;

        /**
         * Constructor.
         *
         * @param sandbox The monitor on which this object lives.
         */
        public ObjectFactory(Sandbox sandbox)
        {
            this.sandbox = sandbox;
        }

        /**
         * Creates a new `AppletView` object.
         *
         * @param width The width of the applet view.
         * @param height The height of the applet view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.AppletView NewAppletView(int width, int height, int parentId)
        {
            // Every factory method follows the same four steps in this order: reserve an id under
            // the parent, build the object with that id, store it in the pool slot, then run its
            // Constructor. Storing before Constructor means the pool already holds the object
            // while it initialises, so a lookup of this id succeeds and children created during
            // Constructor can name it as their parent.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.AppletView);
            // The object is built with the id the pool reserved, so its own id and its pool slot
            // always agree.
            var obj = new Liquid.AppletView(sandbox, id);
            // This must come before Constructor; if Constructor throws, the object stays
            // registered in the pool with initialisation incomplete.
            sandbox.ObjectPool[id] = obj;
            // Width and height are passed through unchanged; no range check is made here, so zero
            // or negative sizes reach the object as given.
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `AppView` object.
         *
         * @param width The width of the app view.
         * @param height The height of the app view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.AppView NewAppView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.AppView);
            var obj = new Liquid.AppView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Attribute` object.
         *
         * @param value The value of the attribute.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Attribute NewAttribute(bool value, int parentId)
        {
            // The five Attribute overloads differ only in the value type; C# overload resolution
            // picks the Constructor that matches bool, int, double, string or uint. An integer
            // literal picks the int overload unless it is suffixed or cast to uint.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var obj = new Liquid.Attribute(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value);
            return obj;
        }

        /**
         * Creates a new `Attribute` object.
         *
         * @param value The value of the attribute.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Attribute NewAttribute(int value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var obj = new Liquid.Attribute(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value);
            return obj;
        }

        /**
         * Creates a new `Attribute` object.
         *
         * @param value The value of the attribute.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Attribute NewAttribute(double value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var obj = new Liquid.Attribute(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value);
            return obj;
        }

        /**
         * Creates a new `Attribute` object.
         *
         * @param value The value of the attribute.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Attribute NewAttribute(string value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var obj = new Liquid.Attribute(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value);
            return obj;
        }

        /**
         * Creates a new `Attribute` object.
         *
         * @param value The value of the attribute.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Attribute NewAttribute(uint value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var obj = new Liquid.Attribute(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value);
            return obj;
        }

        /**
         * Creates a new `BasicCode` object.
         *
         * @param isSyntaxHighlighted Is this element syntax highlighted?
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.BasicCode NewBasicCode(bool isSyntaxHighlighted, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicCode);
            var obj = new Liquid.BasicCode(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(isSyntaxHighlighted);
            return obj;
        }

        /**
         * Creates a new `BasicDebuggerView` object.
         *
         * @param width The width of the basic debugger view.
         * @param height The height of the basic debugger view.
         * @param basicInterpreter The BASIC interpreter.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.BasicDebuggerView NewBasicDebuggerView(int width, int height, Liquid.BasicInterpreter basicInterpreter,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicDebuggerView);
            var obj = new Liquid.BasicDebuggerView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, basicInterpreter);
            return obj;
        }

        /**
         * Creates a new `BasicInterpreter` object.
         *
         * @param path The path to the interpreter program.
         * @param arguments The built-in arguments.
         * @param parentId The ID of the parent object; if not specified,
         * defaults to zero.
         * @return The new Liquid object.
         */
        public Liquid.BasicInterpreter NewBasicInterpreter(string path, string arguments, int parentId = 0)
        {
            // The parent id defaults to zero, so an interpreter created without an explicit parent
            // is placed directly under id zero.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicInterpreter);
            var obj = new Liquid.BasicInterpreter(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // This overload passes both the interpreter path and the arguments; the overload below
            // passes only the arguments.
            obj.Constructor(path, arguments);
            return obj;
        }

        /**
         * Creates a new `BasicInterpreter` object.
         *
         * @param arguments The built-in arguments.
         * @param parentId The ID of the parent object; if not specified,
         * defaults to zero.
         * @return The new Liquid object.
         */
        public Liquid.BasicInterpreter NewBasicInterpreter(string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicInterpreter);
            var obj = new Liquid.BasicInterpreter(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }

        /**
         * Creates a new `BasicResourceTreeView` object.
         *
         * @param width The width of the basic resource tree view.
         * @param height The height of the basic resource tree view.
         * @param basicView The BASIC view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.BasicResourceTreeView NewBasicResourceTreeView(int width, int height, Liquid.BasicView basicView,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicResourceTreeView);
            var obj = new Liquid.BasicResourceTreeView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, basicView);
            return obj;
        }

        /**
         * Creates a new `BasicView` object.
         *
         * @param width The width of the basic view.
         * @param height The height of the basic view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.BasicView NewBasicView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicView);
            var obj = new Liquid.BasicView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Bench` object.
         *
         * @param arguments The built-in arguments.
         *
         * The parentId is always zero (the root object).
         *
         * @return The new Liquid object.
         */
        public Liquid.Bench NewBench(string arguments)
        {
            // The parent is fixed at zero rather than taken from the caller, so a Bench is always
            // a top-level object.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Bench);
            var obj = new Liquid.Bench(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }

        /**
         * Creates a new `Bitmap` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Bitmap NewBitmap(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var obj = new Liquid.Bitmap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Bitmap` object.
         *
         * @param width The width of the bitmap.
         * @param height The height of the bitmap.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Bitmap NewBitmap(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var obj = new Liquid.Bitmap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Bitmap` object.
         *
         * @param path The path to the source bitmap.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Bitmap NewBitmap(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var obj = new Liquid.Bitmap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path);
            return obj;
        }

        /**
         * Creates a new `Bitmap` object.
         *
         * @param path The path to the source bitmap.
         * @param size The size to stretch to preserve aspect ratio, or `-1` for
         * actual size.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Bitmap NewBitmap(string path, int size, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var obj = new Liquid.Bitmap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path, size);
            return obj;
        }

        /**
         * Creates a new `Bitmap` object.
         *
         * @param source The source image.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Bitmap NewBitmap(Liquid.Image source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var obj = new Liquid.Bitmap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(source);
            return obj;
        }

        /**
         * Creates a new `Button` object.
         *
         * @param width The width of the button.
         * @param height The height of the button.
         * @param caption The caption of the button.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Button NewButton(int width, int height, string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Button);
            var obj = new Liquid.Button(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // A null font is passed so this overload shares the same four-argument Constructor as
            // the font overload below.
            obj.Constructor(width, height, caption, null);
            return obj;
        }

        /**
         * Creates a new `Button` object.
         *
         * @param width The width of the button.
         * @param height The height of the button.
         * @param caption The caption of the button.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Button NewButton(int width, int height, string caption, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Button);
            var obj = new Liquid.Button(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, caption, font);
            return obj;
        }

        /**
         * Creates a new `Chat` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Chat NewChat(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Chat);
            var obj = new Liquid.Chat(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Checkbox` object.
         *
         * @param width The width of the checkbox.
         * @param height The height of the checkbox.
         * @param caption The caption of the checkbox.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Checkbox NewCheckbox(int width, int height, string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Checkbox);
            var obj = new Liquid.Checkbox(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // Null font, as in the font-less Button overload; the Checkbox Constructor receives
            // the same four arguments either way.
            obj.Constructor(width, height, caption, null);
            return obj;
        }

        /**
         * Creates a new `Checkbox` object.
         *
         * @param width The width of the checkbox.
         * @param height The height of the checkbox.
         * @param caption The caption of the checkbox.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Checkbox NewCheckbox(int width, int height, string caption, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Checkbox);
            var obj = new Liquid.Checkbox(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, caption, font);
            return obj;
        }

        /**
         * Creates a new `Code` object.
         *
         * @param isSyntaxHighlighted Is this element syntax highlighted?
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Code NewCode(bool isSyntaxHighlighted, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Code);
            var obj = new Liquid.Code(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(isSyntaxHighlighted);
            return obj;
        }

        /**
         * Creates a new `CodeEditor` object.
         *
         * @param width The width of the text field.
         * @param height The height of the text field.
         * @param code The source string.
         * @param lineNumbers Show line numbers alongsize the code?
         * @param canCompile The text view's "can compile" trait.
         * @param canDebug Can the text be debugged?
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.CodeEditor NewCodeEditor(int width, int height, Liquid.Code code, bool lineNumbers,
            bool canCompile, bool canDebug, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.CodeEditor);
            var obj = new Liquid.CodeEditor(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, code, lineNumbers, canCompile, canDebug);
            return obj;
        }

        /**
         * Creates a new `CodeView` object.
         *
         * @param width The width of the code view.
         * @param height The height of the code view.
         * @param code An object to display.
         * @param lineNumbers Show line numbers alongside the object?
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.CodeView NewCodeView(int width, int height, Liquid.Code code, bool lineNumbers, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.CodeView);
            var obj = new Liquid.CodeView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, code, lineNumbers);
            return obj;
        }

        /**
         * Creates a new `Compositor` object.
         *
         * @param arguments The built-in arguments.
         *
         * The parentId is always zero (the root object).
         *
         * @return The new Liquid object.
         */
        public Liquid.Compositor NewCompositor(string arguments)
        {
            // Parent fixed at zero, as for the other top-level objects built from arguments alone.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Compositor);
            var obj = new Liquid.Compositor(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }

        /**
         * Creates a new `Dashboard` object.
         *
         * @param arguments The built-in arguments.
         *
         * The parentId is always zero (the root object).
         *
         * @return The new Liquid object.
         */
        public Liquid.Dashboard NewDashboard(string arguments)
        {
            // Parent fixed at zero; a Dashboard is always created at the top level.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Dashboard);
            var obj = new Liquid.Dashboard(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }

        /**
         * Creates a new `DashboardItem` object.
         *
         * @param width The width of the dashboard view.
         * @param height The height of the dashboard view.
         * @param monitor The sandbox for this item.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.DashboardItem NewDashboardItem(int width, int height, Sandbox monitor, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DashboardItem);
            // The object is registered in this factory's sandbox, while the monitor argument is
            // handed on separately to Constructor, so the item can hold a different sandbox from
            // the one it lives in.
            var obj = new Liquid.DashboardItem(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, monitor);
            return obj;
        }

        /**
         * Creates a new `DashboardView` object.
         *
         * @param width The width of the dashboard view.
         * @param height The height of the dashboard view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.DashboardView NewDashboardView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DashboardView);
            var obj = new Liquid.DashboardView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Database` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Database NewDatabase(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Database);
            var obj = new Liquid.Database(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Database` object.
         *
         * @param path The good, old-fashioned path to your database. It must have a file extension listed in the
         * `Databases` section of the user preferences.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Database NewDatabase(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Database);
            var obj = new Liquid.Database(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path);
            return obj;
        }

        /**
         * Creates a new `DefaultFramebuffer` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.DefaultFramebuffer NewDefaultFramebuffer(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DefaultFramebuffer);
            var obj = new Liquid.DefaultFramebuffer(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `DisplayList` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.DisplayList NewDisplayList(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DisplayList);
            var obj = new Liquid.DisplayList(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // Passing null selects the same Constructor as the font overload below, with no font.
            obj.Constructor(null);
            return obj;
        }

        /**
         * Creates a new `DisplayList` object.
         *
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.DisplayList NewDisplayList(Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DisplayList);
            var obj = new Liquid.DisplayList(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(font);
            return obj;
        }

        /**
         * Creates a new `DisplayList3D` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.DisplayList3D NewDisplayList3D(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DisplayList3D);
            var obj = new Liquid.DisplayList3D(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Document` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Document NewDocument(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Document);
            var obj = new Liquid.Document(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Element` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Element NewElement(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Element);
            var obj = new Liquid.Element(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `ErrorReport` object.
         *
         * @param crashedProcess The process that crashed.
         * @param errorCode The error code.
         * @param errorData The error data.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ErrorReport NewErrorReport(Liquid.Process crashedProcess, Liquid.ErrorCode errorCode, string errorData,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ErrorReport);
            var obj = new Liquid.ErrorReport(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // The short overload supplies an empty filename and a line number of zero, so every
            // report carries the same five fields whether or not a source location is known.
            obj.Constructor(crashedProcess, errorCode, errorData, "", 0);
            return obj;
        }

        /**
         * Creates a new `ErrorReport` object.
         *
         * @param crashedProcess The process that crashed.
         * @param errorCode The error code.
         * @param errorData The error data.
         * @param filename The source file in which the error occurred.
         * @param lineNumber The line number at which the error occurred.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ErrorReport NewErrorReport(Liquid.Process crashedProcess, Liquid.ErrorCode errorCode, string errorData,
            string filename, int lineNumber, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ErrorReport);
            var obj = new Liquid.ErrorReport(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(crashedProcess, errorCode, errorData, filename, lineNumber);
            return obj;
        }

        /**
         * Creates a new `Event` object.
         *
         * @param from The originating object.
         * @param type The type of event.
         * @param arguments The arguments accompanying the event.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Event NewEvent(Liquid.Object from, string type, string arguments, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Event);
            var obj = new Liquid.Event(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(from, type, arguments);
            return obj;
        }

        /**
         * Creates a new `FileManager` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.FileManager NewFileManager(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FileManager);
            var obj = new Liquid.FileManager(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Font` object.
         *
         * @param path The location of the font file to use, including file extension.
         * @param fontSize The desired glyph pixel size of the font.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Font NewFont(string path, int fontSize, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Font);
            var obj = new Liquid.Font(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path, fontSize);
            return obj;
        }

        /**
         * Creates a new `FontFamily` object.
         *
         * @param tag The title of the font family.
         * @param name The name of the font.
         * @param path The path to the font.
         * @param fileExtension The file extension of the font.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.FontFamily NewFontFamily(string tag, string name, string path, string fileExtension,
            int parentId)
        {
            // The id is reserved with LiquidClass.FontFamily to match the object built; any
            // code that reads the class from the pool sees the tag given here.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FontFamily);
            var obj = new Liquid.FontFamily(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(tag, name, path, fileExtension);
            return obj;
        }

        /**
         * Creates a new `Form` object.
         *
         * @param width The width of the form.
         * @param height The height of the form.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Form NewForm(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Form);
            var obj = new Liquid.Form(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Form` object.
         *
         * @param width The width of the form.
         * @param height The height of the form.
         * @param documentWidth The document width of the form.
         * @param documentHeight The document height of the form.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Form NewForm(int width, int height, int documentWidth, int documentHeight, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Form);
            var obj = new Liquid.Form(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, documentWidth, documentHeight);
            return obj;
        }

        /**
         * Creates a new `Framebuffer` object.
         *
         * @param width The width of the framebuffer.
         * @param height The height of the framebuffer.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Framebuffer NewFramebuffer(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Framebuffer);
            var obj = new Liquid.Framebuffer(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `HSB` object.
         *
         * @param width The width of the scroll bar.
         * @param height The height in pixels of the scroll bar.
         * @param left The left position, measured in pixels from the left side of its parent object.
         * @param right The right position, measured in pixels from the left side of its parent object.
         * @param min The minimum value.
         * @param max The maximum value.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.HSB NewHSB(int width, int height, int left, int right, int min, int max, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.HSB);
            var obj = new Liquid.HSB(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, left, right, min, max);
            return obj;
        }

        /**
         * Creates a new `HorizontalDivider` object.
         *
         * @param length The length of the divider.
         * @param thickness The thickness of the divider.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.HorizontalDivider NewHorizontalDivider(int length, int thickness, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.HorizontalDivider);
            var obj = new Liquid.HorizontalDivider(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(length, thickness);
            return obj;
        }

        /**
         * Creates a new `Icon` object.
         *
         * @param image The image to display on the icon.
         * @param caption The caption of the icon.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Icon NewIcon(Liquid.Image image, string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Icon);
            var obj = new Liquid.Icon(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(image, caption);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param width The width of the image.
         * @param height The height of the image.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param width The width of the image.
         * @param height The height of the image.
         * @param data An array of RGBA values (e.g. `0xFFFF0000` for
         * red).
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(int width, int height, uint[] data, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, data);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param path The path to the source image.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param path The path to the source image.
         * @param size The size to stretch to preserve aspect ratio, or `-1` for
         * actual size.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(string path, int size, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path, size);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param path The path to the source image.
         * @param width The width to resize to, or zero for original width.
         * @param height The height to resize to, or zero for original height.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(string path, int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path, width, height);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param source The source image.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(Liquid.Image source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(source);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param source The source image.
         * @param size The size to stretch to preserve aspect ratio, or `-1` for
         * actual size.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(Liquid.Image source, int size, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(source, size);
            return obj;
        }

        /**
         * Creates a new `Image` object.
         *
         * @param source The source image.
         * @param width The width to resize to, or zero for original width.
         * @param height The height to resize to, or zero for original height.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Image NewImage(Liquid.Image source, int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var obj = new Liquid.Image(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(source, width, height);
            return obj;
        }

        /**
         * Creates a new `ImageFilter` object.
         *
         * @param image The image to filter.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ImageFilter NewImageFilter(Liquid.Image image, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageFilter);
            var obj = new Liquid.ImageFilter(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(image);
            return obj;
        }

        /**
         * Creates a new `ImageGenerator` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ImageGenerator NewImageGenerator(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageGenerator);
            var obj = new Liquid.ImageGenerator(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `ImageView` object.
         *
         * @param image An image to display.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ImageView NewImageView(Liquid.Image image, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageView);
            var obj = new Liquid.ImageView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // The view is sized to the image's own width and height, with scrolling and zoom both
            // off. Because image.Width is read before Constructor runs, a null image throws only
            // after the id has been reserved and the object stored in the pool.
            obj.Constructor(image.Width, image.Height, image, false, false);
            return obj;
        }

        /**
         * Creates a new `ImageView` object.
         *
         * @param width The width of the image view.
         * @param height The height of the image view.
         * @param image An image to display.
         * @param isScrollView Are scroll bars enabled on the image view?
         * @param canZoom Can the image be zoomed with the mouse wheel?
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ImageView NewImageView(int width, int height, Liquid.Image image, bool isScrollView, bool canZoom,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageView);
            var obj = new Liquid.ImageView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, image, isScrollView, canZoom);
            return obj;
        }

        /**
         * Creates a new `InputBox` object.
         *
         * @param caption The caption.
         * @param title The title.
         * @param defaultText The default text.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.InputBox NewInputBox(string caption, string title, string defaultText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.InputBox);
            var obj = new Liquid.InputBox(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(caption, title, defaultText);
            return obj;
        }

        /**
         * Creates a new `Label` object.
         *
         * @param caption The caption.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Label NewLabel(string caption, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Label);
            var obj = new Liquid.Label(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(caption, font);
            return obj;
        }

        /**
         * Creates a new `Label` object.
         *
         * @param width The width.
         * @param height The height.
         * @param caption The caption.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Label NewLabel(int width, int height, string caption, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Label);
            var obj = new Liquid.Label(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, caption, font);
            return obj;
        }

        /**
         * Creates a new `ListView` object.
         *
         * @param width The width of the list view.
         * @param height The height of the list view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ListView NewListView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ListView);
            var obj = new Liquid.ListView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // Null font, so this overload and the font overload below share one three-argument
            // Constructor.
            obj.Constructor(width, height, null);
            return obj;
        }

        /**
         * Creates a new `ListView` object.
         *
         * @param width The width of the list view.
         * @param height The height of the list view.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ListView NewListView(int width, int height, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ListView);
            var obj = new Liquid.ListView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, font);
            return obj;
        }

        /**
         * Creates a new `Menu` object.
         *
         * @param caption The caption.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Menu NewMenu(string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Menu);
            var obj = new Liquid.Menu(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(caption);
            return obj;
        }

        /**
         * Creates a new `MenuBar` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.MenuBar NewMenuBar(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.MenuBar);
            var obj = new Liquid.MenuBar(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Message` object.
         *
         * @param from The originating object.
         * @param to The target object.
         * @param type The message type.
         * @param parameters The parameters.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Message NewMessage(Liquid.Object from, Liquid.Object to, string type, string parameters,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Message);
            var obj = new Liquid.Message(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(from, to, type, parameters);
            return obj;
        }

        /**
         * Creates a new `MessageBox` object.
         *
         * @param text The caption of the message box.
         * @param title The title of the message box.
         * @param messageBoxButtons The message box buttons.
         * @param messageBoxIcon The message box icon.
         * @param defaultButton The default dialog result.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.MessageBox NewMessageBox(string text, string title, Liquid.MessageBoxButtons messageBoxButtons,
            Liquid.MessageBoxIcon messageBoxIcon, int defaultButton, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.MessageBox);
            var obj = new Liquid.MessageBox(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(text, title, messageBoxButtons, messageBoxIcon, defaultButton);
            return obj;
        }

        /**
         * Creates a new `Ortho` object.
         *
         * @param glFramebuffer The OpenGL framebuffer.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Ortho NewOrtho(Sprockets.Graphics.GLFramebuffer glFramebuffer, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Ortho);
            var obj = new Liquid.Ortho(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(glFramebuffer);
            return obj;
        }

        /**
         * Creates a new `Perspective` object.
         *
         * @param glFramebuffer The OpenGL framebuffer.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Perspective NewPerspective(Sprockets.Graphics.GLFramebuffer glFramebuffer, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Perspective);
            var obj = new Liquid.Perspective(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(glFramebuffer);
            return obj;
        }

        /**
         * Creates a new `RadioButton` object.
         *
         * @param width The width of the radio button.
         * @param height The height of the radio button.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.RadioButton NewRadioButton(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RadioButton);
            var obj = new Liquid.RadioButton(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // Null font, sharing the three-argument Constructor with the font overload below.
            obj.Constructor(width, height, null);
            return obj;
        }

        /**
         * Creates a new `RadioButton` object.
         *
         * @param width The width of the radio button.
         * @param height The height of the radio button.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.RadioButton NewRadioButton(int width, int height, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RadioButton);
            var obj = new Liquid.RadioButton(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, font);
            return obj;
        }

        /**
         * Creates a new `RichText` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.RichText NewRichText(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RichText);
            var obj = new Liquid.RichText(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `RichTextEditor` object.
         *
         * @param width The width of the rich text editor.
         * @param height The height of the rich text editor.
         * @param richText The source text.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.RichTextEditor NewRichTextEditor(int width, int height, Liquid.RichText richText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RichTextEditor);
            var obj = new Liquid.RichTextEditor(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, richText);
            return obj;
        }

        /**
         * Creates a new `RichTextView` object.
         *
         * @param width The width of the rich text view.
         * @param height The height of the rich text view.
         * @param richText The text object.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.RichTextView NewRichTextView(int width, int height, Liquid.RichText richText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RichTextView);
            var obj = new Liquid.RichTextView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, richText);
            return obj;
        }

        /**
         * Creates a new `Root` object.
         *
         * @param arguments The built-in arguments.
         *
         * The parentId is always zero (the root object).
         *
         * @return The new Liquid object.
         */
        public Liquid.Root NewRoot(string arguments)
        {
            // Parent fixed at zero; the Root is created under id zero like the other top-level
            // objects.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Root);
            var obj = new Liquid.Root(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }

        /**
         * Creates a new `Router` object.
         *
         * @param arguments The built-in arguments.
         *
         * The parentId is always zero (the root object).
         *
         * @return The new Liquid object.
         */
        public Liquid.Router NewRouter(string arguments)
        {
            // Parent fixed at zero; a Router is always created at the top level.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Router);
            var obj = new Liquid.Router(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }

        /**
         * Creates a new `SandBar` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.SandBar NewSandBar(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SandBar);
            var obj = new Liquid.SandBar(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `SandboxFramebuffer` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.SandboxFramebuffer NewSandboxFramebuffer(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SandboxFramebuffer);
            var obj = new Liquid.SandboxFramebuffer(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Screen` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Screen NewScreen(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Screen);
            var obj = new Liquid.Screen(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Screen` object.
         *
         * @param width The width of the screen.
         * @param height The height of the screen.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Screen NewScreen(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Screen);
            var obj = new Liquid.Screen(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Shader` object.
         *
         * @param fragmentPath The path to the fragment or pixel shader.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Shader NewShader(string fragmentPath, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Shader);
            var obj = new Liquid.Shader(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(fragmentPath);
            return obj;
        }

        /**
         * Creates a new `Shader` object.
         *
         * @param vertexPath The path to the vertex shader.
         * @param fragmentPath The path to the fragment or pixel shader.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Shader NewShader(string vertexPath, string fragmentPath, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Shader);
            var obj = new Liquid.Shader(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(vertexPath, fragmentPath);
            return obj;
        }

        /**
         * Creates a new `Sound` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Sound NewSound(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sound);
            var obj = new Liquid.Sound(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Sound` object.
         *
         * @param path The path to the source audio.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Sound NewSound(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sound);
            var obj = new Liquid.Sound(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path);
            return obj;
        }

        /**
         * Creates a new `Sprite` object.
         *
         * @param width The width of the sprite.
         * @param height The height of the sprite.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Sprite NewSprite(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sprite);
            var obj = new Liquid.Sprite(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `Sprite` object.
         *
         * @param image An initial image, the width and height of which are used.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Sprite NewSprite(Liquid.Image image, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sprite);
            var obj = new Liquid.Sprite(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(image);
            return obj;
        }

        /**
         * Creates a new `Switcher` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Switcher NewSwitcher(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Switcher);
            var obj = new Liquid.Switcher(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `SwitcherView` object.
         *
         * @param width The width of the switcher view.
         * @param height The height of the switcher view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.SwitcherView NewSwitcherView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SwitcherView);
            var obj = new Liquid.SwitcherView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `SyntaxHighlighter` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.SyntaxHighlighter NewSyntaxHighlighter(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SyntaxHighlighter);
            var obj = new Liquid.SyntaxHighlighter(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Text` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Text NewText(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Text);
            var obj = new Liquid.Text(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `TextEditor` object.
         *
         * @param width The width of the text editor.
         * @param height The height of the text editor.
         * @param text The source text.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TextEditor NewTextEditor(int width, int height, Liquid.Text text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextEditor);
            var obj = new Liquid.TextEditor(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, text);
            return obj;
        }

        /**
         * Creates a new `TextField` object.
         *
         * @param width The width of the text field.
         * @param height The height of the text field.
         * @param text The source string.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TextField NewTextField(int width, int height, string text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextField);
            var obj = new Liquid.TextField(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // Null font, sharing the four-argument Constructor with the font overload below.
            obj.Constructor(width, height, text, null);
            return obj;
        }

        /**
         * Creates a new `TextField` object.
         *
         * @param width The width of the text field.
         * @param height The height of the text field.
         * @param text The source string.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TextField NewTextField(int width, int height, string text, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextField);
            var obj = new Liquid.TextField(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, text, font);
            return obj;
        }

        /**
         * Creates a new `Textmap` object.
         *
         * @param columns The number of columns in the textmap.
         * @param rows The number of rows in the textmap.
         * @param tileset The tileset to which the tiles of this textmap refer.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Textmap NewTextmap(int columns, int rows, Liquid.Tileset tileset, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Textmap);
            var obj = new Liquid.Textmap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(columns, rows, tileset);
            return obj;
        }

        /**
         * Creates a new `TextmapSprite` object.
         *
         * @param textmap The textmap to display.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TextmapSprite NewTextmapSprite(Liquid.Textmap textmap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextmapSprite);
            var obj = new Liquid.TextmapSprite(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(textmap);
            return obj;
        }

        /**
         * Creates a new `TextSprite` object.
         *
         * @param caption The caption of the sprite.
         * @param font The font to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TextSprite NewTextSprite(string caption, Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextSprite);
            var obj = new Liquid.TextSprite(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(caption, font);
            return obj;
        }

        /**
         * Creates a new `Texture` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Texture NewTexture(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Texture);
            var obj = new Liquid.Texture(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `TextView` object.
         *
         * @param width The width of the text view.
         * @param height The height of the text view.
         * @param text The text object.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TextView NewTextView(int width, int height, Liquid.Text text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextView);
            var obj = new Liquid.TextView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, text);
            return obj;
        }

        /**
         * Creates a new `Tilemap` object.
         *
         * @param columns The number of columns.
         * @param rows The number of rows.
         * @param tileset The tileset of the image data.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tilemap NewTilemap(int columns, int rows, Liquid.Tileset tileset, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tilemap);
            var obj = new Liquid.Tilemap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(columns, rows, tileset);
            return obj;
        }

        /**
         * Creates a new `Tilemap` object.
         *
         * @param path The path.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tilemap NewTilemap(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tilemap);
            var obj = new Liquid.Tilemap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path);
            return obj;
        }

        /**
         * Creates a new `Tilemap` object.
         *
         * @param path The path.
         * @param layer The layer to read from the file, or `-1` for all layers.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tilemap NewTilemap(string path, int layer, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tilemap);
            var obj = new Liquid.Tilemap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path, layer);
            return obj;
        }

        /**
         * Creates a new `Tilemap` object.
         *
         * @param source The source tilemap.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tilemap NewTilemap(Liquid.Tilemap source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tilemap);
            var obj = new Liquid.Tilemap(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(source);
            return obj;
        }

        /**
         * Creates a new `TilemapSprite` object.
         *
         * @param tilemap The tilemap to display.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TilemapSprite NewTilemapSprite(Liquid.Tilemap tilemap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TilemapSprite);
            var obj = new Liquid.TilemapSprite(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(tilemap);
            return obj;
        }

        /**
         * Creates a new `TilemapSprite` object.
         *
         * @param width The width of the tilemap sprite.
         * @param height The height of the tilemap sprite.
         * @param tilemap The tilemap to display.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TilemapSprite NewTilemapSprite(int width, int height, Liquid.Tilemap tilemap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TilemapSprite);
            var obj = new Liquid.TilemapSprite(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, tilemap);
            return obj;
        }

        /**
         * Creates a new `Tileset` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tileset NewTileset(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tileset);
            var obj = new Liquid.Tileset(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Tileset` object.
         *
         * @param image A source image.
         * @param tileWidth The width of the tiles.
         * @param tileHeight The height of the tiles.
         * @param pixelWidth The pixel width of the tiles when drawn.
         * @param pixelHeight The pixel height of the tiles when drawn.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tileset NewTileset(Liquid.Image image, int tileWidth, int tileHeight, int pixelWidth,
            int pixelHeight, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tileset);
            var obj = new Liquid.Tileset(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(image, tileWidth, tileHeight, pixelWidth, pixelHeight);
            return obj;
        }

        /**
         * Creates a new `Tileset` object.
         *
         * @param image A source image.
         * @param tileWidth The width of the tiles.
         * @param tileHeight The height of the tiles.
         * @param pixelWidth The pixel width of the tiles when drawn.
         * @param pixelHeight The pixel height of the tiles when drawn.
         * @param tileSpaceX Space in pixels between tiles horizontally.
         * @param tileSpaceY Space in pixels between tiles vertically.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tileset NewTileset(Liquid.Image image, int tileWidth, int tileHeight, int pixelWidth,
            int pixelHeight, int tileSpaceX, int tileSpaceY, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tileset);
            var obj = new Liquid.Tileset(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(image, tileWidth, tileHeight, pixelWidth, pixelHeight, tileSpaceX, tileSpaceY);
            return obj;
        }

        /**
         * Creates a new `Tileset` object.
         *
         * @param path The path to the source image.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tileset NewTileset(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tileset);
            var obj = new Liquid.Tileset(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(path);
            return obj;
        }

        /**
         * Creates a new `Tileset` object.
         *
         * @param source The source tileset.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Tileset NewTileset(Liquid.Tileset source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Tileset);
            var obj = new Liquid.Tileset(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(source);
            return obj;
        }

        /**
         * Creates a new `ToolBar` object.
         *
         * @param minWidth The minimum width of the tool bar.
         * @param height The height of the tool bar.
         * @param horizontalAlignment The horizontal alignment of the tool bar.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.ToolBar NewToolBar(int minWidth, int height, HorizontalAlignment horizontalAlignment,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ToolBar);
            var obj = new Liquid.ToolBar(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(minWidth, height, horizontalAlignment);
            return obj;
        }

        /**
         * Creates a new `Transition` object.
         *
         * @param value Value.
         * @param duration Duration.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Transition NewTransition(double value, int duration, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Transition);
            var obj = new Liquid.Transition(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value, duration);
            return obj;
        }

        /**
         * Creates a new `Transition` object.
         *
         * @param value Value.
         * @param duration Duration.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Transition NewTransition(uint value, int duration, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Transition);
            var obj = new Liquid.Transition(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(value, duration);
            return obj;
        }

        /**
         * Creates a new `TreeView` object.
         *
         * @param width The width of the tree view.
         * @param height The height of the tree view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.TreeView NewTreeView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TreeView);
            var obj = new Liquid.TreeView(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height);
            return obj;
        }

        /**
         * Creates a new `UndoManager` object.
         *
         * @param undoDelegate The undo delegate.
         * @param redoDelegate The redo delegate.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.UndoManager NewUndoManager(Liquid.UndoDelegate undoDelegate, Liquid.RedoDelegate redoDelegate,
            int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.UndoManager);
            var obj = new Liquid.UndoManager(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(undoDelegate, redoDelegate);
            return obj;
        }

        /**
         * Creates a new `Validator` object.
         *
         * @param function The function.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Validator NewValidator(string function, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Validator);
            var obj = new Liquid.Validator(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(function);
            return obj;
        }

        /**
         * Creates a new `Validator` object.
         *
         * @param function The function.
         * @param parameters The parameters.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Validator NewValidator(string function, string parameters, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Validator);
            var obj = new Liquid.Validator(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(function, parameters);
            return obj;
        }

        /**
         * Creates a new `VerticalDivider` object.
         *
         * @param length The length of the divider.
         * @param thickness The thickness of the divider.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.VerticalDivider NewVerticalDivider(int length, int thickness, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.VerticalDivider);
            var obj = new Liquid.VerticalDivider(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(length, thickness);
            return obj;
        }

        /**
         * Creates a new `View` object.
         *
         * @param width The width of the view.
         * @param height The height of the view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.View NewView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.View);
            var obj = new Liquid.View(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // The null is cast to Liquid.Font so the call binds to the font overload of
            // Constructor; a bare null would not pick out a single overload.
            obj.Constructor(width, height, (Liquid.Font)null);
            return obj;
        }

        /**
         * Creates a new `View` object.
         *
         * @param width The width of the view.
         * @param height The height of the view.
         * @param documentWidth The document width of the view.
         * @param documentHeight The document height of the view.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.View NewView(int width, int height, int documentWidth, int documentHeight, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.View);
            var obj = new Liquid.View(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // Cast for the same reason as above, to select the Constructor that takes a document
            // size and a font.
            obj.Constructor(width, height, documentWidth, documentHeight, (Liquid.Font)null);
            return obj;
        }

        /**
         * Creates a new `VSB` object.
         *
         * @param width The width of the scroll bar.
         * @param height The height in pixels of the scroll bar.
         * @param top The top position, measured in pixels from the top of its parent object.
         * @param bottom The bottom position, measured in pixels from the top of its parent object.
         * @param min The minimum value.
         * @param max The maximum value.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.VSB NewVSB(int width, int height, int top, int bottom, int min, int max, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.VSB);
            var obj = new Liquid.VSB(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(width, height, top, bottom, min, max);
            return obj;
        }

        /**
         * Creates a new `Voice` object.
         *
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Voice NewVoice(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Voice);
            var obj = new Liquid.Voice(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor();
            return obj;
        }

        /**
         * Creates a new `Window` object.
         *
         * @param title The title of the window.
         * @param view A view that is shown on the window.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Window NewWindow(string title, Liquid.View view, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Window);
            var obj = new Liquid.Window(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // The short overload fills in the default kit and window flags and passes false as the
            // last argument; the full overload below also always passes false.
            obj.Constructor(title, view, Liquid.WindowKitBitFlag.Default, Liquid.WindowBitFlag.Default, false);
            return obj;
        }

        /**
         * Creates a new `Window` object.
         *
         * @param title The title of the window.
         * @param view A view that is shown on the window.
         * @param windowKitFlags The window kit flags to use.
         * @param windowFlags The window flags to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.Window NewWindow(string title, Liquid.View view, Liquid.WindowKitBitFlag windowKitFlags,
            Liquid.WindowBitFlag windowFlags, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Window);
            var obj = new Liquid.Window(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // The last argument is always false here too; neither overload lets the caller set it.
            obj.Constructor(title, view, windowKitFlags, windowFlags, false);
            return obj;
        }

        /**
         * Creates a new `WindowKit` object.
         *
         * @param title The title.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.WindowKit NewWindowKit(string title, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WindowKit);
            var obj = new Liquid.WindowKit(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            // The default kit flags match what the short Window overload uses.
            obj.Constructor(title, Liquid.WindowKitBitFlag.Default);
            return obj;
        }

        /**
         * Creates a new `WindowKit` object.
         *
         * @param title The title.
         * @param windowKitFlags The window flags to use.
         * @param parentId The ID of the parent object.
         * @return The new Liquid object.
         */
        public Liquid.WindowKit NewWindowKit(string title, Liquid.WindowKitBitFlag windowKitFlags, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WindowKit);
            var obj = new Liquid.WindowKit(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(title, windowKitFlags);
            return obj;
        }

        /**
         * Creates a new `Workbench` object.
         *
         * @param arguments The built-in arguments.
         *
         * The parentId is always zero (the root object).
         *
         * @return The new Liquid object.
         */
        public Liquid.Workbench NewWorkbench(string arguments)
        {
            // Parent fixed at zero; a Workbench is always created at the top level.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Workbench);
            var obj = new Liquid.Workbench(sandbox, id);
            sandbox.ObjectPool[id] = obj;
            obj.Constructor(arguments);
            return obj;
        }
    }
}

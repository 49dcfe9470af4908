/*
 * Keeps a list of child graphic elements inside a view, creates them through the sandbox object
 * factory, and reads or writes that list as a line-based text layout. Every Add method builds an
 * element with this form's id, shows it, moves it to the form's cx and cy, calls ObjectPool.Copy
 * on it and appends it to graphicElements; clear and the Remove overloads call ObjectPool.Free for
 * each element they drop. Load parses lines of the form key:first;second and feeds the first
 * section to the protected string-array helpers, while Save writes the same layout back.
 * renderChildren draws the list in insertion order under the form's scroll translation.
 */
namespace BrivoZo.Liquid
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using BrivoZo.Exec;
    using BrivoZo.Sprockets;

    public class Form : View
    {
        #region Fields

        /// <summary>
        /// Insertion order here is both the drawing order in renderChildren and the line order Save
        /// writes. Only the Constructor overloads create it, so Add, Get, Load and Save need one of
        /// them to have run first.
        /// </summary>
        protected List<GraphicElement> graphicElements;

        #endregion

        #region Constructors

        public Form(Sandbox sandbox, int id) :
            base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            int w = !this.isScrollView ? this.width : this.documentWidth;
            int h = !this.isScrollView ? this.height : this.documentHeight;

            return $"Form (Size: {w}x{h})";
        }

        #endregion

        #region Methods

        public void Constructor(int width, int height)
        {
            this.Constructor(width, height, null);

            this.graphicElements = new List<GraphicElement>();
        }

        /// <summary>
        /// Passes separate document dimensions to the base; Inspect reports these instead of width
        /// and height for a scroll view.
        /// </summary>
        public void Constructor(int width, int height, int documentWidth, int documentHeight)
        {
            this.Constructor(width, height, documentWidth, documentHeight, null);

            this.graphicElements = new List<GraphicElement>();
        }

        /// <summary>
        /// Adopts an element built elsewhere and places it at cx, cy like the factory-built ones;
        /// the caller's reference is what the list stores. A null argument throws
        /// NullReferenceException at Show.
        /// </summary>
        public void AddGraphicElement(GraphicElement graphicElement)
        {
            graphicElement.Show();
            graphicElement.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(graphicElement);

            this.graphicElements.Add(graphicElement);

            return;
        }

        public Button AddButton(int width, int height, string caption)
        {
            // The factory receives this.thisId, linking the new element to this form; every Add
            // method below repeats this pattern.
            Button button = this.sandbox.ObjectFactory.NewButton(
                width,
                height,
                caption,
                this.thisId);
            button.Show();
            button.Move(this.cx, this.cy);

            // The return value is not used; the list holds the object the factory returned, and
            // this Copy is matched by the Free in clear or Remove.
            this.sandbox.ObjectPool.Copy(button);

            this.graphicElements.Add(button);

            return button;
        }

        /// <summary>
        /// Reads width, height and caption from indexes 0 to 2 of a Load line's first section,
        /// parsing the sizes with Util.Int; fewer than three entries throw
        /// IndexOutOfRangeException.
        /// </summary>
        protected Button addButton(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            string caption = arguments[2];

            return this.AddButton(width, height, caption);
        }

        public Checkbox AddCheckbox(int width, int height, string caption)
        {
            Checkbox checkbox = this.sandbox.ObjectFactory.NewCheckbox(
                width,
                height,
                caption,
                this.thisId);
            checkbox.Show();
            checkbox.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(checkbox);

            this.graphicElements.Add(checkbox);

            return checkbox;
        }

        protected Checkbox addCheckbox(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            string caption = arguments[2];

            return this.AddCheckbox(width, height, caption);
        }

        public HSB AddHSB(int width, int height, int left, int right, int min, int max)
        {
            HSB hsb = this.sandbox.ObjectFactory.NewHSB(
                width,
                height,
                left,
                right,
                min,
                max,
                this.thisId);
            hsb.Show();
            hsb.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(hsb);

            this.graphicElements.Add(hsb);

            return hsb;
        }

        /// <summary>
        /// Expects six fields in the order Save writes for an HSB: width, height, Position,
        /// EndPosition, Min, Max, which become left, right, min and max here.
        /// </summary>
        protected HSB addHSB(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            int left = Util.Int(arguments[2]);
            int right = Util.Int(arguments[3]);
            int min = Util.Int(arguments[4]);
            int max = Util.Int(arguments[5]);

            return this.AddHSB(width, height, left, right, min, max);
        }

        public Icon AddIcon(Image image, string caption)
        {
            Icon icon = this.sandbox.ObjectFactory.NewIcon(
                image,
                caption,
                this.thisId);
            icon.Show();
            icon.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(icon);

            this.graphicElements.Add(icon);

            return icon;
        }

        public ImageView AddImageView(Image image)
        {
            // Sized to the image, with both flags false, so the view neither scrolls nor zooms;
            // border and background are made fully transparent so only the image shows.
            ImageView imageView = this.sandbox.ObjectFactory.NewImageView(
                image.Width,
                image.Height,
                image,
                false,
                false,
                this.thisId);
            imageView.Show();
            imageView.Move(this.cx, this.cy);
            imageView.SetBorderColor(Color.Cast(0, 0, 0, 0));
            imageView.SetBackgroundColor(Color.Cast(0, 0, 0, 0));

            this.sandbox.ObjectPool.Copy(imageView);

            this.graphicElements.Add(imageView);

            return imageView;
        }

        public ImageView AddImageView(int width, int height, Image image)
        {
            // Uses the caller's size with isScrollView true, so an image larger than the view can
            // be scrolled; border and background keep what ImageView sets.
            ImageView imageView = this.sandbox.ObjectFactory.NewImageView(
                width,
                height,
                image,
                true,
                false,
                this.thisId);
            imageView.Show();
            imageView.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(imageView);

            this.graphicElements.Add(imageView);

            return imageView;
        }

        public Label AddLabel(string caption, Font font)
        {
            Label label = this.sandbox.ObjectFactory.NewLabel(
                caption,
                font,
                this.thisId);
            label.Show();
            label.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(label);

            this.graphicElements.Add(label);

            return label;
        }

        public Label AddLabel(int width, int height, string caption, Font font)
        {
            Label label = this.sandbox.ObjectFactory.NewLabel(
                width,
                height,
                caption,
                font,
                this.thisId);
            label.Show();
            label.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(label);

            this.graphicElements.Add(label);

            return label;
        }

        public ListView AddListView(int width, int height)
        {
            ListView listView = this.sandbox.ObjectFactory.NewListView(
                width,
                height,
                this.thisId);
            listView.Show();
            listView.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(listView);

            this.graphicElements.Add(listView);

            return listView;
        }

        public RadioButton AddRadioButton(int width, int height)
        {
            RadioButton radioButton = this.sandbox.ObjectFactory.NewRadioButton(
                width,
                height,
                this.thisId);
            radioButton.Show();
            radioButton.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(radioButton);

            this.graphicElements.Add(radioButton);

            return radioButton;
        }

        public Sprite AddSprite(int width, int height)
        {
            Sprite sprite = this.sandbox.ObjectFactory.NewSprite(width, height, this.thisId);
            sprite.Show();
            sprite.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(sprite);

            this.graphicElements.Add(sprite);

            return sprite;
        }

        public Sprite AddSprite(Image image)
        {
            Sprite sprite = this.sandbox.ObjectFactory.NewSprite(image, this.thisId);
            sprite.Show();
            sprite.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(sprite);

            this.graphicElements.Add(sprite);

            return sprite;
        }

        public TextField AddTextField(int width, int height, string text)
        {
            TextField textField = this.sandbox.ObjectFactory.NewTextField(
                width,
                height,
                text,
                this.thisId);
            textField.Show();
            textField.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(textField);

            this.graphicElements.Add(textField);

            return textField;
        }

        /// <summary>
        /// Width, height and initial text come from indexes 0 to 2.
        /// </summary>
        protected TextField addTextField(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            string text = arguments[2];

            return this.AddTextField(width, height, text);
        }

        public VSB AddVSB(int width, int height, int top, int bottom, int min, int max)
        {
            VSB vsb = this.sandbox.ObjectFactory.NewVSB(
                width,
                height,
                top,
                bottom,
                min,
                max,
                this.thisId);
            vsb.Show();
            vsb.Move(this.cx, this.cy);

            this.sandbox.ObjectPool.Copy(vsb);

            this.graphicElements.Add(vsb);

            return vsb;
        }

        /// <summary>
        /// Mirrors addHSB: top and bottom take the Position and EndPosition fields Save writes for
        /// a VSB.
        /// </summary>
        protected VSB addVSB(string[] arguments)
        {
            int width = Util.Int(arguments[0]);
            int height = Util.Int(arguments[1]);
            int top = Util.Int(arguments[2]);
            int bottom = Util.Int(arguments[3]);
            int min = Util.Int(arguments[4]);
            int max = Util.Int(arguments[5]);

            return this.AddVSB(width, height, top, bottom, min, max);
        }

        /// <summary>
        /// Freeing each element before emptying the list gives every Copy made on adding its
        /// matching Free.
        /// </summary>
        private void clear()
        {
            foreach (GraphicElement ge in this.graphicElements)
            {
                this.sandbox.ObjectPool.Free(ge);
            }

            this.graphicElements.Clear();

            return;
        }

        /// <summary>
        /// Linear search returning the first element with that ElementId, or null, which
        /// Remove(string) turns into a KeyNotFound error.
        /// </summary>
        public GraphicElement Get(string key)
        {
            foreach (GraphicElement ge in this.graphicElements)
            {
                if (ge.ElementId == key)
                {
                    return ge;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends to the elements already in the form; the list is not cleared first. Each line is
        /// split at its first ':' into key and rest, and the rest at its first ';' into two
        /// comma-separated sections.
        /// </summary>
        public bool Load(string path)
        {
            bool temporaryForm = false;
            int duration = 1000;

            List<string> lines = File.ReadAllLines(this.process.FileManager.GetFullPath(path))
                .ToList();
            foreach (string s in lines)
            {
                // A line without ':' or ';', including an empty line, makes IndexOf return -1 and
                // Substring then throws ArgumentOutOfRangeException.
                int index = s.IndexOf(':');
                string key = s.Substring(0, index);
                string temp = s.Substring(index + 1);
                index = temp.IndexOf(';');
                // For hsb:200,16,0,50,0,100;10,20,1.5,1,0 followed by a sixth tint field, args1
                // holds the six size and range fields and args2 gives x 10, y 20, x-scale 1.5,
                // y-scale 1 and rotation 0.
                string[] args1 = temp.Substring(0, index).Split(',');
                string[] args2 = temp.Substring(index + 1).Split(',');

                GraphicElement ge = null;
                switch (key)
                {
                    case "button":
                    {
                        ge = this.addButton(args1);
                        break;
                    }

                    case "checkbox":
                    {
                        ge = this.addCheckbox(args1);
                        break;
                    }

                    case "hsb":
                    {
                        ge = this.addHSB(args1);
                        break;
                    }

                    // These six keys are accepted but build nothing, so their lines, including the
                    // key-only lines Save writes for them, are skipped without error.
                    case "sprite":
                    {
                        break;
                    }

                    case "listview":
                    {
                        break;
                    }

                    case "icon":
                    {
                        break;
                    }

                    case "imageview":
                    {
                        break;
                    }

                    case "label":
                    {
                        break;
                    }

                    case "radiobutton":
                    {
                        break;
                    }

                    case "textfield":
                    {
                        ge = this.addTextField(args1);
                        break;
                    }

                    case "vsb":
                    {
                        ge = this.addVSB(args1);
                        break;
                    }

                    // Any other key, including one in different letter case, stops the load with
                    // NotSupportedException naming the key; elements added from earlier lines stay
                    // in the form.
                    default:
                    {
                        throw new System.NotSupportedException(key);
                    }
                }

                if (ge != null)
                {
                    // The second section must hold six fields: integer x and y, double scales and
                    // rotation, and a tint parsed by Color.Cast.
                    int x = Util.Int(args2[0]);
                    int y = Util.Int(args2[1]);
                    double xscale = Util.Double(args2[2]);
                    double yscale = Util.Double(args2[3]);
                    double rotate = Util.Double(args2[4]);
                    uint tint = Color.Cast(args2[5]);

                    if (temporaryForm == false)
                    {
                        // These values replace the cx, cy placement made by the Add method.
                        ge.Move(x, y);
                        ge.Scale(xscale, yscale);
                        ge.Rotate(rotate);
                        ge.Tint(tint);
                    }
                    else
                    {
                        ge.MoveTo(x, y, duration, false);
                        ge.ScaleTo(xscale, yscale, duration, false);
                        ge.RotateTo(rotate, duration, false);
                        ge.Tint(tint);
                    }
                }
            }

            // Failures surface as exceptions, so reaching here always returns true.
            return true;
        }

        public void Remove(string key)
        {
            GraphicElement ge = this.Get(key);
            if (ge == null)
            {
                this.RaiseError(ErrorCode.KeyNotFound, key);
                return;
            }

            // The element leaves the list before it is released.
            this.graphicElements.Remove(ge);
            this.sandbox.ObjectPool.Free(ge);
            ge = null;

            return;
        }

        public void Remove(GraphicElement graphicElement)
        {
            // An element from another form, or one already removed, raises ItemNotFound instead of
            // being freed again.
            if (this.graphicElements.Contains(graphicElement) == false)
            {
                this.RaiseError(ErrorCode.ItemNotFound, "");
                return;
            }

            this.graphicElements.Remove(graphicElement);
            this.sandbox.ObjectPool.Free(graphicElement);
            graphicElement = null;

            return;
        }

        /// <summary>
        /// Writes one line per element in list order in the layout Load reads, overwriting any file
        /// at the resolved path.
        /// </summary>
        public bool Save(string path)
        {
            List<string> data = new List<string>();
            foreach (GraphicElement ge in this.graphicElements)
            {
                string s = "";
                switch (ge.LiquidClass)
                {
                    case LiquidClass.Button:
                    {
                        Button button = ge as Button;
                        s = $"button:{button.Width},{button.Height},{button.Caption}";
                        break;
                    }

                    case LiquidClass.Checkbox:
                    {
                        Checkbox checkbox = ge as Checkbox;
                        s = $"checkbox:{checkbox.Width},{checkbox.Height},{checkbox.Caption}";
                        break;
                    }

                    case LiquidClass.HSB:
                    {
                        HSB hsb = ge as HSB;
                        s = $"hsb:{hsb.Width},{hsb.Height},{hsb.Position},{hsb.EndPosition},{hsb.Min},{hsb.Max}";
                        break;
                    }

                    // For these classes only the key is written, leaving an empty first section;
                    // Load accepts such keys but builds nothing, so these elements are not
                    // restored.
                    case LiquidClass.Icon:
                    {
                        s = "icon:";
                        break;
                    }

                    case LiquidClass.ImageView:
                    {
                        s = "imageview:";
                        break;
                    }

                    case LiquidClass.Label:
                    {
                        s = "label:";
                        break;
                    }

                    case LiquidClass.ListView:
                    {
                        s = "listview:";
                        break;
                    }

                    case LiquidClass.RadioButton:
                    {
                        s = "radiobutton:";
                        break;
                    }

                    case LiquidClass.Sprite:
                    {
                        s = "sprite:";
                        break;
                    }

                    case LiquidClass.TextField:
                    {
                        TextField textField = ge as TextField;
                        s = $"textfield:{textField.Width},{textField.Height},{textField.Caption}";
                        break;
                    }

                    case LiquidClass.VSB:
                    {
                        VSB vsb = ge as VSB;
                        s = $"vsb:{vsb.Width},{vsb.Height},{vsb.Position},{vsb.EndPosition},{vsb.Min},{vsb.Max}";
                        break;
                    }

                    // An unlisted LiquidClass aborts with NotSupportedException before any file is
                    // written, since lines are only gathered in memory until File.WriteAllLines.
                    default:
                    {
                        throw new System.NotSupportedException();
                    }
                }

                // The second section follows Load's order: x, y, x-scale, y-scale, z-rotate, tint,
                // each turned to text by CastToString.
                string x = ge.GetAttribute("x-position").CastToString();
                string y = ge.GetAttribute("y-position").CastToString();
                string xscale = ge.GetAttribute("x-scale").CastToString();
                string yscale = ge.GetAttribute("y-scale").CastToString();
                string rotate = ge.GetAttribute("z-rotate").CastToString();
                string tint = ge.GetAttribute("tint").CastToString();
                s += $";{x},{y},{xscale},{yscale},{rotate},{tint}";

                data.Add(s);
            }

            File.WriteAllLines(this.process.FileManager.GetFullPath(path), data);

            return true;
        }

        #endregion

        #region Overridables

        /// <summary>
        /// A locked form translates only to its origin x1, y1, so children ignore xOffset and
        /// yOffset; otherwise the offsets are subtracted, so with x1 10 and xOffset 30 a child at x
        /// 0 is drawn at -20.
        /// </summary>
        protected override void renderChildren(Ortho gl)
        {
            gl.PushMatrix();
            if (this.isLocked == false)
            {
                gl.Translate(this.x1 - this.xOffset, this.y1 - this.yOffset);
            }
            else
            {
                gl.Translate(this.x1, this.y1);
            }

            foreach (GraphicElement graphicElement in this.graphicElements)
            {
                graphicElement.VRender(graphicElement.LiquidClass, gl);
            }

            // Restores the transform so drawing after the children is unaffected by the
            // translation.
            gl.PopMatrix();

            return;
        }

        /// <summary>
        /// Children are freed and the list emptied before the base shutdown; the list itself is
        /// dropped last.
        /// </summary>
        protected override void shutdown()
        {
            this.clear();

            base.shutdown();

            this.graphicElements = null;
        }

        #endregion
    }
}

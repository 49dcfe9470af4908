/*
 * Code is a Text object marked as a code data type, with an optional syntax highlighter that it
 * asks the sandbox's object factory for on demand, uses to highlight ranges of cells and hands
 * back to the sandbox's object pool on shutdown. The parameterless Constructor from the base class
 * runs first, then the code-specific settings are applied.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{    
    public class Code : Text
    {        
        /// <summary>
        /// Both highlight methods check this flag rather than the highlighter, so set it through
        /// IsSyntaxHighlighted so that the highlighter exists.
        /// </summary>
        protected bool isSyntaxHighlighted;
        protected SyntaxHighlighter syntaxHighlighter;
        
        public bool IsSyntaxHighlighted
        {
            get
            {
                return isSyntaxHighlighted;
            }
            // Setting this to true creates the highlighter if it does not exist yet; it is never
            // freed here.
            set
            {
                isSyntaxHighlighted = value;
                if (value && syntaxHighlighter == null)
                {
                    // The highlighter is created for this object's own id.
                    syntaxHighlighter = sandbox.ObjectFactory.NewSyntaxHighlighter(thisId);
                }
            }
        }
        
        public Code(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }
        
        public override string Inspect()
        {
            return "Code";
        }
        
        public void Constructor(bool isSyntaxHighlighted)
        {
            // Base initialization runs first; the code-specific data type, file filter and
            // highlighting are set after it.
            Constructor();

            dataType = DataType.Code;
            fileFilter = "Code files (*.ldc;*.ldi)|*.ldc;*.ldi";
            
            // The setter creates the highlighter when highlighting is requested.
            IsSyntaxHighlighted = isSyntaxHighlighted;
        }
        
        public void SyntaxHighlight()
        {
            if (isSyntaxHighlighted)
            {
                // The end index is inclusive, so with 5 cells this highlights indices 0 through 4.
                SyntaxHighlight(0, cells.Count - 1);
            }
        }
        
        public void SyntaxHighlight(int startIndex, int endIndex)
        {
            if (isSyntaxHighlighted)
            {
                syntaxHighlighter.Highlight(cells, startIndex, endIndex);
            }
        }
        
        protected override void shutdown()
        {
            // The highlighter is released before base shutdown and the reference is cleared.
            sandbox.ObjectPool.Free(syntaxHighlighter);
            syntaxHighlighter = null;

            base.shutdown();
        }
    }
}

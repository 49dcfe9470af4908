using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// BASIC source held as code: the highlighter, when there is one, colours BASIC.
    /// </summary>
    public class BasicCode : Code
    {
        public BasicCode(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "BasicCode";
        }

        public new void Constructor(bool isSyntaxHighlighted)
        {
            base.Constructor(isSyntaxHighlighted);

            dataType = DataType.BasicCode;
            fileFilter = "BASIC files (*.bas)|*.bas";

            if (isSyntaxHighlighted)
            {
                syntaxHighlighter.UseBASIC();
            }
        }
    }
}

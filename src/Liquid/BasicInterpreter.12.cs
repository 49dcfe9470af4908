using System.Collections.Generic;
using System.Windows.Forms;
using NAudio.Wave;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Shared by input commands; true keeps re-prompts from clearing inputStack.
        /// </summary>
        bool isInputWaiting = false;
        bool waitKey = false;
        int zone;

        BasicView basicView;
        SyntaxHighlighter syntaxHighlighter;

        Stack<Value> vmStack;
        Stack<Value> inputStack;
    }
}

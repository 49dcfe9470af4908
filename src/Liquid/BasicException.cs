/*
 * An exception that carries a BasicError code, a data string and an UpdateLineNumber flag, and
 * whose ToString builds its text with BasicInterpreter.GetErrorText.
 */
using System;

namespace BrivoZo.Liquid {
    [Serializable]
    public class BasicException : Exception {
        private BasicError basicError;
        private bool updateLineNumber;
        private string data;

        public BasicError BasicError {
            get {
                return basicError;
            }
        }
        public bool UpdateLineNumber {
            get {
                return updateLineNumber;
            }
        }

        /// <summary>
        /// Unless an overload sets them, the flag defaults to true and the data to an empty string.
        /// </summary>
        public BasicException(BasicError basicError) {
            this.basicError = basicError;
            updateLineNumber = true;
            data = "";
        }

        public BasicException(BasicError basicError, bool updateLineNumber) {
            this.basicError = basicError;
            this.updateLineNumber = updateLineNumber;
            data = "";
        }

        public BasicException(BasicError basicError, string data) {
            this.basicError = basicError;
            updateLineNumber = true;
            this.data = data;
        }

        public override string ToString() {
            // The text is built from the error code and data alone, since no constructor passes a
            // message to the base Exception.
            return BasicInterpreter.GetErrorText(basicError, data);
        }
    }
}

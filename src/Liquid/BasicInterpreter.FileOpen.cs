using BrivoZo.DSL;
using System.IO;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /*******************************************************************/
        //
        // cmdFileOpen
        //
        /// <summary>
        /// This opcode will open a file stream from a given path.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdFileOpen()
        {
            // Pop the file index
            int index = (int)vmStack.Pop().Real;

            // Pop the access level
            FileAccess access = (FileAccess)(int)vmStack.Pop().Real;

            // Pop the path
            string path = vmStack.Pop().String;

            // Throw error if the index is out of bounds
            if (index < 1 || index > MAX_FILES)
            {
                // Pop order is index, access, path, the reverse of the push order. Indices run
                // from 1 to 80.
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Throw error if the file is already open
            FileInfo fileInfo = files[index];
            FileStream fileStream = fileInfo.FileStream;
            if (fileStream != null)
            {
                throw new BasicException(BasicError.FileOpen);
            }

            // Throw error if the file does not exist and
            // it is opened in read-only mode
            string filePath = getFullPath(path);
            // Checked up front so that a missing input file gives FileNotFound with its name. The
            // other modes create the file when it is missing.
            if (access == FileAccess.Input && !File.Exists(filePath))
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(filePath));
            }

            // Open a file stream
            try
            {
                // Input requires an existing file, Stream keeps existing contents, Output
                // truncates, and Append positions at the end.
                switch (access)
                {
                    case FileAccess.Input:
                        fileStream = File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        break;

                    case FileAccess.Stream:
                        fileStream = File.Open(filePath, System.IO.FileMode.OpenOrCreate);
                        break;

                    case FileAccess.Output:
                        fileStream = File.Open(filePath, System.IO.FileMode.Create);
                        break;

                    case FileAccess.Append:
                        fileStream = File.Open(filePath, System.IO.FileMode.Append);
                        break;

                    default:
                        // An access value outside these four ends up here. The catch below turns
                        // it, like any I/O error, into UnableToComplete.
                        throw new BasicException(BasicError.UnableToComplete);
                }
            }
            catch
            {
                throw new BasicException(BasicError.UnableToComplete);
            }

            // Assign file access and file stream
            fileInfo.FileAccess = access;
            fileInfo.FileStream = fileStream;
            // Written back so the table holds the new stream and access mode.
            files[index] = fileInfo;

            return false;
        }


        /*******************************************************************/
        //
        // cmdFileSeek
        //
        /// <summary>
        /// This opcode will seek the stream position.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdFileSeek()
        {
            // Pop the seek origin type
            int origin = (int)vmStack.Pop().Real;

            // Pop the offset
            int offset = (int)vmStack.Pop().Real;

            // Pop the file index
            int index = (int)vmStack.Pop().Real;

            // Throw an exception if the index is out of bounds
            if (index < 1 || index > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Throw an exception if the file does not exist or
            // the file was not opened
            FileInfo fileInfo = files[index];
            FileStream fileStream = fileInfo.FileStream;
            if (fileStream == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }

            // Select the seek origin
            SeekOrigin seekOrigin = SeekOrigin.Begin;
            // A negative origin seeks from the start, zero from the current position, and positive
            // from the end. For example, offset -4 with origin 1 lands 4 bytes before the end.
            if (origin == 0)
            {
                seekOrigin = SeekOrigin.Current;
            }
            else if (origin > 0)
            {
                seekOrigin = SeekOrigin.End;
            }

            // Seek the stream position
            try
            {
                // Seek failures, such as a target before the start of the file, become
                // UnableToComplete.
                fileStream.Seek(offset, seekOrigin);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToComplete);
            }

            return false;
        }
    }
}

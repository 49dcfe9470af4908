/*
 * Implements the BASIC file commands: byte, binary and text input and output on numbered open
 * files, plus file and directory management by name. Stream commands take a file number from 1 to
 * MAX_FILES and look up its FileInfo in files. They then check that a stream is open and that its
 * access mode allows the operation: reading needs Input or Stream mode, and writing needs Stream,
 * Output or Append. Binary numbers and length-prefixed strings use BitConverter, so data written
 * by cmdFileWrite and cmdFileWriteString reads back through cmdFileRead and cmdFileReadString in
 * the same byte order. Name-based commands resolve paths with getFullPath, and exceptions from the
 * stream and file calls become BasicException with UnableToComplete.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Globalization;

namespace BrivoZo.Liquid
{
	public partial class BasicInterpreter : AppletKit
	{
		private bool cmdFileGet()
		{
			// The file number is the only argument and must be 1 to MAX_FILES, or IllegalQuantity
			// is raised.
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException( BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			// Reading is allowed only in Input or Stream mode; other modes raise AccessDenied.
			if (access != FileAccess.Input && access != FileAccess.Stream)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			int b = 0;
			try
			{
				// ReadByte returns 0 to 255, or -1 at end of file, and that value is pushed as a
				// number.
				b = fileStream.ReadByte();
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			vmStack.Push(new Value((double)b));
			return false;
		}

		private bool cmdFilePut()
		{
			// Source order is file number, then byte, so the byte is popped first.
			int b = (int)vmStack.Pop().Real;
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES) {
				throw new BasicException( BasicError.IllegalQuantity);
			}
			// Only 0 to 255 fit in one byte, so 256 or -1 raise IllegalQuantity instead of
			// wrapping.
			if (b < 0 || b > 255)
			{
				throw new BasicException( BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			// Writing is allowed in Stream, Output or Append mode; Input raises AccessDenied.
			if (access != FileAccess.Stream && access != FileAccess.Output &&
				access != FileAccess.Append)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			try
			{
				fileStream.WriteByte((byte)b);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileRead()
		{
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Input && access != FileAccess.Stream)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			double number = 0;
			try
			{
				// A number is stored as the 8 bytes of a double in BitConverter order, which is
				// the layout cmdFileWrite produces.
				byte[] buffer = new byte[8];
				fileStream.Read(buffer, 0, buffer.Length);
				number = BitConverter.ToDouble(buffer, 0);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			vmStack.Push(new Value(number));
			return false;
		}

		private bool cmdFileReadString()
		{
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Input && access != FileAccess.Stream)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			string str = "";
			try
			{
				// A string is stored as a 4-byte length followed by that many ASCII bytes; on a
				// little-endian machine "HI" is 02 00 00 00 48 49.
				byte[] buffer = new byte[4];
				fileStream.Read(buffer, 0, buffer.Length);
				int len = BitConverter.ToInt32(buffer, 0);
				// A negative length makes this allocation throw, which surfaces as
				// UnableToComplete.
				byte[] str_buffer = new byte[len];
				fileStream.Read(str_buffer, 0, len);
				str = Encoding.ASCII.GetString(str_buffer);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			vmStack.Push(new Value(str));
			return false;
		}

		private bool cmdFileWrite()
		{
			double number = vmStack.Pop().Real;
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Stream && access != FileAccess.Output &&
				access != FileAccess.Append)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			try
			{
				// Writes the 8-byte form of the double, which cmdFileRead reads back.
				byte[] buffer = BitConverter.GetBytes(number);
				fileStream.Write(buffer, 0, buffer.Length);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileWriteString()
		{
			string str = (string)vmStack.Pop().String;
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Stream && access != FileAccess.Output &&
				access != FileAccess.Append)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			try
			{
				// The length prefix is str.Length, and characters outside ASCII are written by
				// Encoding.ASCII as '?'.
				byte[] buffer = BitConverter.GetBytes(str.Length);
				fileStream.Write(buffer, 0, buffer.Length);
				byte[] sbuf = Encoding.ASCII.GetBytes(str);
				fileStream.Write(sbuf, 0, sbuf.Length);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileInput()
		{
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Input && access != FileAccess.Stream)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			StringBuilder sb = new StringBuilder();
			try
			{
				int b = 0;
				// Stops after ENTER, a lone byte 10 or at end of file. A byte 10 right after ENTER
				// is consumed with it so either line-ending style works, and every other byte maps
				// straight to a char.
				while (b != ENTER)
				{
					b = fileStream.ReadByte();
					if (b == -1)
						break;
					switch (b)
					{
						case LINEFEED:
							b = ENTER;
							break;
						case ENTER:
							// After ENTER one more byte is read. If it is not a linefeed, the
							// stream seeks back one byte so the next read starts at it.
							int next = fileStream.ReadByte();
							if (next != LINEFEED && next != -1)
								fileStream.Seek(-1, SeekOrigin.Current);
							break;
						default:
							sb.Append((char)b);
							break;
					}
				};
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			double number;
			// Parses the line as a float in the en-US culture, so "3.5" and "1E3" are accepted,
			// while "3,5" or an empty line raise TypeMismatch.
			if (double.TryParse(sb.ToString(), NumberStyles.Float, new CultureInfo("en-US"), out number))
			{
				vmStack.Push(new Value(number));
			}
			else
			{
				throw new BasicException(BasicError.TypeMismatch);
			}
			return false;
		}

		private bool cmdFileLineInput()
		{
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Input && access != FileAccess.Stream)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			StringBuilder sb = new StringBuilder();
			string str;
			try
			{
				int b = 0;
				// Uses the same line reading as cmdFileInput. At end of file the text gathered so
				// far is returned, which is an empty string when nothing was left.
				while (b != ENTER)
				{
					b = fileStream.ReadByte();
					if (b == -1)
						break;
					switch (b)
					{
						case LINEFEED:
							b = ENTER;
							break;
						case ENTER:
							int next = fileStream.ReadByte();
							if (next != LINEFEED && next != -1)
								fileStream.Seek(-1, SeekOrigin.Current);
							break;
						default:
							sb.Append((char)b);
							break;
					}
				};
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			str = sb.ToString();
			vmStack.Push(new Value(str));
			return false;
		}

		private bool cmdFilePrint()
		{
			// Uses ToString rather than String, so numeric values are also written in their text
			// form.
			string str = vmStack.Pop().ToString();
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileAccess access = fileInfo.FileAccess;
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}
			if (access != FileAccess.Stream && access != FileAccess.Output &&
				access != FileAccess.Append)
			{
				throw new BasicException(BasicError.AccessDenied);
			}

			try
			{
				// Each char is written as its low 8 bits, with no line ending added; U+00E9
				// becomes byte 0xE9.
				foreach (char c in str)
				{
					fileStream.WriteByte((byte)c);
				}
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileClose()
		{
			int fileId = (int)vmStack.Pop().Real;
			if (fileId < 1 || fileId > MAX_FILES)
			{
				throw new BasicException(BasicError.IllegalQuantity);
			}
			FileInfo fileInfo = files[fileId];
			FileStream fileStream = fileInfo.FileStream;

			if (fileStream == null)
			{
				throw new BasicException(BasicError.FileNotOpen);
			}

			try
			{
				// The stream is closed before the slot is reset, so if Close throws, the slot
				// keeps its FileInfo.
				fileStream.Close();
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			// The slot gets a fresh FileInfo, so it no longer refers to the closed stream.
			files[fileId] = new FileInfo();
			return false;
		}

		private bool cmdFileCloseAll()
		{
			try
			{
				clearFiles();
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileRename()
		{
			// Source order is old name, then new name.
			string newFile = vmStack.Pop().String;
			string oldFile = vmStack.Pop().String;
			string cpOldFile = getFullPath(oldFile);
			string cpNewFile = getFullPath(newFile);
			if (!File.Exists(cpOldFile))
			{
				throw new BasicException( BasicError.FileNotFound, Path.GetFileName(cpOldFile));
			}
			string oldDir = Path.GetDirectoryName(cpOldFile);
			string newDir = Path.GetDirectoryName(cpNewFile);
			string oldFilename = Path.GetFileName(cpOldFile);
			string newFilename = Path.GetFileName(cpNewFile);
			// Rename only changes the name within one directory. "a.txt" to "b.txt" works, while a
			// different directory or the same name raises UnableToComplete.
			if (oldDir != newDir || oldFilename == newFilename)
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			try
			{
				File.Move(cpOldFile, cpNewFile);
			}
			catch
			{
				throw new BasicException( BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileMove()
		{
			string newFile = vmStack.Pop().String;
			string oldFile = vmStack.Pop().String;
			string cpOldFile = getFullPath(oldFile);
			string cpNewFile = getFullPath(newFile);
			if (!File.Exists(cpOldFile))
			{
				throw new BasicException( BasicError.FileNotFound, Path.GetFileName(cpOldFile));
			}
			string oldDir = Path.GetDirectoryName(cpOldFile);
			string newDir = Path.GetDirectoryName(cpNewFile);
			string oldFilename = Path.GetFileName(cpOldFile);
			string newFilename = Path.GetFileName(cpNewFile);
			// When the resolved destination has no file-name part, such as a path ending in a
			// separator, the old name is used.
			if (newFilename == "")
			{
				newFilename = oldFilename;
				cpNewFile = Path.Combine(newDir, newFilename);
			}
			// Move only changes the directory. The directories must differ and the names must
			// match, so renaming while moving raises UnableToComplete.
			if (oldDir == newDir || oldFilename != newFilename)
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			try
			{
				File.Move(cpOldFile, cpNewFile);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileCopy()
		{
			string newFile = vmStack.Pop().String;
			string oldFile = vmStack.Pop().String;
			string cpOldFile = getFullPath(oldFile);
			string cpNewFile = getFullPath(newFile);
			if (!File.Exists(cpOldFile))
			{
				throw new BasicException( BasicError.FileNotFound, Path.GetFileName(cpOldFile));
			}
			try
			{
				// An existing destination file is overwritten.
				File.Copy(cpOldFile, cpNewFile, true);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdFileDelete()
		{
			string deleteFile = vmStack.Pop().String;
			string cpPath = getFullPath(deleteFile);
			if (!File.Exists(cpPath))
			{
				throw new BasicException( BasicError.FileNotFound, Path.GetFileName(cpPath));
			}
			try
			{
				File.Delete(cpPath);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdChDir()
		{
			string directory = vmStack.Pop().String;
			string cpDirectory = getFullPath(directory);
			if (!Directory.Exists(cpDirectory))
			{
				// The error reports the full resolved path, not the name as given.
				throw new BasicException( BasicError.DirectoryNotFound, cpDirectory);
			}
			try
			{
				SetCurrentDirectory(cpDirectory);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdMkDir()
		{
			string directory = vmStack.Pop().String;
			string cpDirectory = getFullPath(directory);
			// An existing directory raises DirectoryAlreadyExists rather than being treated as
			// success.
			if (Directory.Exists(cpDirectory))
			{
				throw new BasicException(BasicError.DirectoryAlreadyExists);
			}
			try
			{
				fileManager.CreateDirectory(cpDirectory);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}

		private bool cmdRmDir()
		{
			string directory = vmStack.Pop().String;
			string cpDirectory = getFullPath(directory);
			if (!Directory.Exists(cpDirectory))
			{
				throw new BasicException(BasicError.DirectoryNotFound, cpDirectory);
			}
			try
			{
				// Removal goes through fileManager; if it throws, UnableToComplete is raised.
				fileManager.RemoveDirectory(cpDirectory);
			}
			catch
			{
				throw new BasicException(BasicError.UnableToComplete);
			}
			return false;
		}
	}
}

/*
 * Implements the image generation, screen, target and buffer commands, most of which pass popped
 * arguments straight to basicView. The two generation commands form a state machine driven by
 * basicView.ImageGeneratorState. In state 0 they pop the prompt and options and start generating
 * into IMAGE_GENERATOR_FILENAME, in state 1 they poll, and in any later state they make one more
 * call and then load the file onto the screen or into a bitmap and delete it. They return true
 * while generation is under way and false once the image is loaded, and generateBitmapId carries
 * the target bitmap between these calls. The placement commands pop a pair of scale factors only
 * when the fit mode is XYSize.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using OpenAI_API.Models;

namespace BrivoZo.Liquid
{
	using OpenAI_API.Images;

	public partial class BasicInterpreter : AppletKit
	{
		/// <summary>
		/// Arguments are popped only in state 0, so later calls for the same statement find none to
		/// take.
		/// </summary>
		private bool cmdDraw()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string imageGeneratorFile = getFullPath(IMAGE_GENERATOR_FILENAME);
			if (basicView.ImageGeneratorState == 0)
			{
				// The screen form always asks for 2 images at "hd" quality, and -1 in
				// generateBitmapId marks that no bitmap is targeted.
				string quality = "hd";
				int count = 2;
				string prompt = vmStack.Pop().String;
				generateBitmapId = -1;
				basicView.GenerateBitmap(imageGeneratorFile, prompt,
					Model.DALLE3, count, quality);
				return true;
			}
			else if (basicView.ImageGeneratorState == 1)
			{
				// A polling call with an empty prompt and no model while generation is under way.
				basicView.GenerateBitmap(imageGeneratorFile, "", null, 1, "standard");
				return true;
			}
			// load and draw the image as a bitmap then delete it
			basicView.GenerateBitmap(imageGeneratorFile, "",
				null, 1, "standard");
			// If the file is missing after generation, FileNotFound is raised with the bare file
			// name and generateBitmapId is left as set.
			if (File.Exists(imageGeneratorFile))
			{
				// Loads the image with Fit.Fill and scale 1, then deletes the temporary file and
				// clears generateBitmapId.
				basicView.ScreenLoad(imageGeneratorFile, BasicView.Fit.Fill, 1, 1);
				File.Delete(imageGeneratorFile);
				generateBitmapId = 0;
			}
			else
			{
				throw new BasicException( BasicError.FileNotFound,
					Path.GetFileName(imageGeneratorFile));
			}
			return false;
		}

		private bool cmdDrawBitmap()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string imageGeneratorFile = getFullPath(IMAGE_GENERATOR_FILENAME);
			if (basicView.ImageGeneratorState == 0)
			{
				// Source order is bitmap id, prompt, count, quality, so quality is popped first.
				string quality = vmStack.Pop().String;
				int count = (int)vmStack.Pop().Real;
				string prompt = vmStack.Pop().String;
				generateBitmapId = (int)vmStack.Pop().Real;
				basicView.GenerateBitmap(imageGeneratorFile, prompt,
					Model.DALLE3, count, quality);
				return true;
			}
			else if (basicView.ImageGeneratorState == 1)
			{
				basicView.GenerateBitmap(imageGeneratorFile, "",
					null, 1, "standard");
				return true;
			}
			// load the image as the bitmap then delete it
			basicView.GenerateBitmap(imageGeneratorFile, "",
				null, 1, "standard");
			if (File.Exists(imageGeneratorFile))
			{
				// The current bitmap selection is saved and restored, so loading into the target
				// bitmap leaves the program's selection unchanged. Before any BITMAP statement
				// there is none (0, which BitmapSelect refuses), and the target stays selected.
				int prevId = basicView.SelectedBitmap;
				basicView.BitmapSelect(generateBitmapId);
				basicView.BitmapLoad(imageGeneratorFile);
				if (prevId != 0)
					basicView.BitmapSelect(prevId);
				File.Delete(imageGeneratorFile);
				generateBitmapId = 0;
			}
			else
			{
				throw new BasicException( BasicError.FileNotFound,
					Path.GetFileName(imageGeneratorFile));
			}
			return false;
		}

		private bool cmdClearAll()
		{
			basicView.ClearAll();
			return false;
		}

		private bool cmdScreen()
		{
			int colors = (int)vmStack.Pop().Real;
			basicView.ScreenMode(colors);
			return false;
		}

		private bool cmdScreenBitmap()
		{
			// fit is the last argument. sx and sy are on the stack only when fit is XYSize, so for
			// other modes the source gives just x, y and fit, and both scales are 1.0.
			BasicView.Fit fit = (BasicView.Fit)(int)vmStack.Pop().Real;
			// sy is popped before sx because it was pushed after it.
			double sy = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			double sx = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			int y = (int)vmStack.Pop().Real;
			int x = (int)vmStack.Pop().Real;
			basicView.ScreenBitmap(x, y, fit, sx, sy);
			return false;
		}

		private bool cmdScreenTilemap()
		{
			BasicView.Fit fit = (BasicView.Fit)(int)vmStack.Pop().Real;
			double sy = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			double sx = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			int y = (int)vmStack.Pop().Real;
			int x = (int)vmStack.Pop().Real;
			basicView.ScreenTilemap(x, y, fit, sx, sy);
			return false;
		}

		private bool cmdScreenTilemapEx()
		{
			BasicView.Fit fit = (BasicView.Fit)(int)vmStack.Pop().Real;
			double sy = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			double sx = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			int y = (int)vmStack.Pop().Real;
			int x = (int)vmStack.Pop().Real;
			// The color argument comes first in the source, so it is popped last.
			int colors = (int)vmStack.Pop().Real;
			basicView.ScreenTilemap(colors, x, y, fit, sx, sy);
			return false;
		}

		private bool cmdScreenLoad()
		{
			BasicView.Fit fit = (BasicView.Fit)(int)vmStack.Pop().Real;
			double sy = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			double sx = fit == BasicView.Fit.XYSize ? vmStack.Pop().Real : 1.0;
			string filename = (string)vmStack.Pop().String;
			// Loading searches with findMedia, whereas cmdScreenSave resolves the name with
			// getFullPath.
			string file = findMedia(filename);
			basicView.ScreenLoad(file, fit, sx, sy);
			return false;
		}

		private bool cmdScreenSave()
		{
			string filename = (string)vmStack.Pop().String;
			string file = getFullPath(filename);
			basicView.ScreenSave(file);
			return false;
		}

		private bool cmdScreenFree()
		{
			basicView.ScreenFree();
			return false;
		}

		private bool cmdTargetScreen()
		{
			basicView.TargetScreen();
			return false;
		}

		private bool cmdTargetBitmap()
		{
			int id = (int)vmStack.Pop().Real;
			basicView.TargetBitmap(id);
			return false;
		}

		private bool cmdTargetTilemap()
		{
			int id = (int)vmStack.Pop().Real;
			basicView.TargetTilemap(id);
			return false;
		}

		private bool cmdTargetTileset()
		{
			int id = (int)vmStack.Pop().Real;
			basicView.TargetTileset(id);
			return false;
		}

		private bool cmdSingleBuffer()
		{
			basicView.SingleBuffer();
			return false;
		}

		private bool cmdDoubleBuffer()
		{
			basicView.DoubleBuffer();
			return false;
		}

		private bool cmdSwapBuffers()
		{
			// Any nonzero value asks for a screen refresh.
			bool refreshScreen = vmStack.Pop().Real != 0.0;
			basicView.SwapBuffers(refreshScreen);
			return false;
		}
	}
}

/*
 * Shows a RichText document in a scrollable text view. The view holds the object returned by the
 * sandbox object pool for the given document, and it frees that object through the pool when the
 * document is replaced or the view shuts down. The document's MaxWidth and SumHeight give the
 * scroll extent.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class RichTextView : TextView
	{
		protected RichText richText;
		public RichText RichText
		{
			get { return richText; }
		}

		public RichTextView(Sandbox sandbox, int id)
			: base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return String.Format("RichTextView (Size: {0}x{1})", documentWidth, documentHeight);
		}

		public void Constructor(int width, int height, RichText richText)
		{
			if (richText == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// richText is stored before base.Constructor runs; calcScrollBars reads it without a
			// null check.
			SetRichText(richText);

			base.Constructor(width, height, richText);
		}

		protected override void calcScrollBars()
		{
			viewWidth = width;
			viewHeight = height;

			if (hasHSB) viewHeight -= 17;
			if (hasVSB) viewWidth -= 17;

			if (hasStatusBar) viewHeight -= STATUSBAR;

			// Two pixels are added to the widest line for the document width.
			documentWidth = richText.MaxWidth + 2;

			hsbLeft = xOffset;
			hsbRight = xOffset + viewWidth - 1;

			documentHeight = richText.SumHeight;

			vsbTop = yOffset;
			vsbBottom = yOffset + viewHeight - 1;

			updateScrollBars();
		}

		public void SetRichText(RichText richText)
		{
			if (richText == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// Passing the instance the view already holds is a no-op; otherwise the old one is
			// freed and the pool's copy is kept.
			if (this.richText != richText)
			{
				sandbox.ObjectPool.Free(this.richText);
				this.richText = null;

				this.richText = sandbox.ObjectPool.Copy(richText) as RichText;
			}
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(richText);
			richText = null;

			base.shutdown();
		}
	}
}

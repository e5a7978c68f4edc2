/*
 * Holds a ZedGraph MasterPane for one native element. The constructor builds a single GraphPane of
 * width by height, titled from the element's caption, axis-x and axis-Y attributes, then posts
 * CHART_READY so a window handler can fill it through GetMasterPane. Paint draws the pane onto a
 * device context.
 */
using System;
using System.Drawing;
using ZedGraph;
using Htmlayout;

namespace CommonUtil
{
	public class ChartElement : IDisposable
	{
		private MasterPane masterPane;
		private IntPtr element;
		public ChartElement(IntPtr he, IntPtr hdc, int width, int height)
		{
			this.element = he;

			Rectangle rect = new Rectangle(0, 0, width, height);
			this.masterPane = new MasterPane(string.Empty, rect);
			masterPane.Margin.All = 0;
			masterPane.Title.IsVisible = false;

			var e = new Element(element);
			// A missing attribute falls back to the built-in default string.
			string caption = e.Attr("caption") ?? "标题";
			string xx = e.Attr("axis-x") ?? "X 轴";
			string yy = e.Attr("axis-Y") ?? "Y 轴";
			GraphPane pane = new GraphPane(rect, caption, xx, yy);
			using (Graphics g = Graphics.FromHdc(hdc))
			{
				pane.AxisChange(g);
			}
			this.masterPane.Add(pane);

			e.PostEvent(BehaviorEvents.CHART_READY, he, 0);
		}
		~ChartElement() { Dispose(false); } // finalizer
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected void Dispose(bool disposing)
		{
			if (element != IntPtr.Zero)
				element = IntPtr.Zero;
		}

		public MasterPane GetMasterPane()
		{
			return masterPane;
		}

		public void Paint(IntPtr hdc, bool changed, int left, int top, int right, int bottom)
		{
			using (Graphics g = Graphics.FromHdc(hdc))
			{
				try
				{
					// Axis ranges are recomputed only when changed is true; a rectangle with no
					// width or height skips ReSize and draws at the previous size.
					if (changed)
					{
						masterPane.AxisChange(g);
					}
					if (right - left > 0 && bottom - top > 0)
					{
						masterPane.ReSize(g, new RectangleF(left, top, right - left, bottom - top));
					}
					masterPane.Draw(g);
				}
				catch { }
			}
		}
	}
}

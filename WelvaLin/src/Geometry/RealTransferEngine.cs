using System;
using System.Collections.Generic;

namespace WelvaLin.Geometry
{
	public class RealTransferEngine
	{
		/// <summary>
		/// ZOOM_OUT_SCALE is 1/0.65, so one zoom in followed by one zoom out restores the size
		/// before clamping.
		/// </summary>
		public const double ZOOM_IN_SCALE = 0.65;
		public const double ZOOM_OUT_SCALE = 1.5384615384615385;

		protected bool do_range;
		protected bool do_integer;
		/// <summary>
		/// When false, the viewport keeps the window's aspect ratio; when true, it may be
		/// stretched.
		/// </summary>
		protected bool do_stretch; // false=NEW_ENTIRE, true=ENTIRE

		protected GeoBoundary Window = new GeoBoundary();
		protected GeoBoundary Range = new GeoBoundary();
		protected GeoBoundary Viewport = new GeoBoundary();

		protected List<GeoBoundary> Windows = new List<GeoBoundary>();
		protected List<GeoBoundary> Ranges = new List<GeoBoundary>();
		protected List<GeoBoundary> Viewports = new List<GeoBoundary>();

		public RealTransferEngine()
		{
			do_range = true;
			do_integer = false;
			do_stretch = false;
		}

		/// <summary>
		/// check whether it is empty(no range)
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				// The viewport is not checked; an engine with a window and range counts as
				// non-empty.
				return (Range.IsEmpty || Window.IsEmpty);
			}
		}

		/// <summary>
		/// normalize the viewport orientation to match the range
		/// </summary>
		protected void NormalizeViewport()
		{
			if (Range.IsEmpty || Viewport.IsEmpty)
			{
				return;
			}

			// normalize width
			if ((Range.east - Range.west) * (Viewport.east - Viewport.west) < 0)
			{
				double temp = Viewport.west;
				Viewport.west = Viewport.east;
				Viewport.east = temp;
			}

			// normalize height
			if ((Range.south - Range.north) * (Viewport.south - Viewport.north) < 0)
			{
				double temp = Viewport.north;
				Viewport.north = Viewport.south;
				Viewport.south = temp;
			}
		}

		/// <summary>
		/// adjust Viewport size based on the Window size
		/// </summary>
		protected void AdjustViewportSize()
		{
			if (Window.IsEmpty || Range.IsEmpty)
			{
				return;
			}

			if (!do_stretch)
			{
				double scale_width = Viewport.Width / Window.Width;
				double scale_height = Viewport.Height / Window.Height;
				// The larger ratio is chosen so that the whole requested viewport stays visible.
				// Viewport 200x100 on window 100x100 gives scale 2 and a 200x200 viewport about
				// the same center.
				double scale = (scale_width > scale_height ? scale_width : scale_height);
				double width = Window.Width * scale;
				double height = Window.Height * scale;

				double ox = (Viewport.west + Viewport.east) / 2;
				double oy = (Viewport.north + Viewport.south) / 2;

				Viewport.west = ox - width / 2;
				Viewport.east = ox + width / 2;
				Viewport.north = oy - height / 2;
				Viewport.south = oy + height / 2;
			}

			NormalizeViewport();
		}

		/// <summary>
		/// adjust Viewport position based on the Window size
		/// </summary>
		protected void AdjustViewportPos()
		{
			if (!do_range)
			{
				return;
			}

			if (Window.IsEmpty || Range.IsEmpty)
			{
				return;
			}

			// check the viewport range - bound
			if (Viewport.Width > Range.Width)
			{
				double width = Viewport.Width;
				double ox = (Range.west + Range.east) / 2;
				Viewport.west = ox - width / 2;
				Viewport.east = ox + width / 2;
			}
			else
			{
				if (Viewport.west < Range.west)
				{
					double offset_x = Math.Abs(Viewport.west - Range.west);
					Viewport.west += offset_x;
					Viewport.east += offset_x;
				}
				else if (Viewport.east > Range.east)
				{
					double offset_x = Math.Abs(Viewport.east - Range.east);
					Viewport.west -= offset_x;
					Viewport.east -= offset_x;
				}
			}

			if (Viewport.Height > Range.Height)
			{
				double height = Viewport.Height;
				double oy = (Range.north + Range.south) / 2;
				Viewport.north = oy - height / 2;
				Viewport.south = oy + height / 2;
			}
			else
			{
				// The vertical clamp treats north as the larger value, the opposite of the size
				// step, where north is center minus half height; it depends on the orientation
				// NormalizeViewport leaves.
				if (Viewport.north > Range.north)
				{
					double offset_y = Math.Abs(Viewport.north - Range.north);
					Viewport.north -= offset_y;
					Viewport.south -= offset_y;
				}
				else if (Viewport.south < Range.south)
				{
					double offset_y = Math.Abs(Viewport.south - Range.south);
					Viewport.north += offset_y;
					Viewport.south += offset_y;
				}
			}

			NormalizeViewport();
		}

		/// <summary>
		/// enable range
		/// </summary>
		/// <param name="doRange">true if check it</param>
		public void EnableRange(bool doRange)
		{
			do_range = doRange;
		}

		/// <summary>
		/// enable integer
		/// </summary>
		/// <param name="doInteger">true if check it</param>
		public void EnableInteger(bool doInteger)
		{
			do_integer = doInteger;
		}

		/// <summary>
		/// enable stretch
		/// </summary>
		/// <param name="doStretch">true if check it, otherwise NEW_ENTIRE</param>
		public void EnableStretch(bool doStretch)
		{
			do_stretch = doStretch;

			if (!doStretch)
			{
				// Turning stretch off reapplies the current viewport so that it snaps to the
				// window's aspect ratio.
				SetViewport(Viewport);
			}
		}

		/// <summary>
		/// set window size
		/// </summary>
		/// <param name="window">input window size</param>
		public void SetWindow(GeoBoundary window)
		{
			if (window.IsEmpty)
			{
				return;
			}

			Window.CopyFrom(window);

			AdjustViewportSize();
			AdjustViewportPos();
		}

		/// <summary>
		/// get window size
		/// </summary>
		/// <returns>widnow size</returns>
		public GeoBoundary GetWindow()
		{
			return new GeoBoundary(Window);
		}

		/// <summary>
		/// set viewport range
		/// </summary>
		/// <param name="range">range</param>
		public void SetViewportRange(GeoBoundary range)
		{
			if (range.IsEmpty)
			{
				return;
			}

			Range.CopyFrom(range);

			// Normalizing comes first so that size and position checks see the viewport oriented
			// like the new range.
			NormalizeViewport();
			AdjustViewportSize();
			AdjustViewportPos();
		}

		/// <summary>
		/// get viewport range
		/// </summary>
		/// <returns>viewport range</returns>
		public GeoBoundary GetViewportRange()
		{
			return new GeoBoundary(Range);
		}

		/// <summary>
		/// set viewport
		/// </summary>
		/// <param name="viewport">viewport</param>
		public void SetViewport(GeoBoundary viewport)
		{
			if (viewport.IsEmpty)
			{
				return;
			}

			Viewport.CopyFrom(viewport);

			NormalizeViewport();
			AdjustViewportSize();
			AdjustViewportPos();

			if (do_integer)
			{
				double mod_x;
				double mod_y = 0;
				// Modf gives the fractional part, which is subtracted to snap west and north to
				// whole numbers; east and south shift by the same amount, keeping the size. A west
				// of 10.4 becomes 10.
				mod_x = Utility.Modf(Viewport.west, ref mod_y);
				Viewport.west -= mod_x;
				Viewport.east -= mod_x;
				mod_x = Utility.Modf(Viewport.north, ref mod_y);
				Viewport.north -= mod_x;
				Viewport.south -= mod_x;
			}
		}

		/// <summary>
		/// get viewport size
		/// </summary>
		/// <returns>viewport size</returns>
		public GeoBoundary GetViewport()
		{
			return new GeoBoundary(Viewport);
		}

		/// <summary>
		/// set viewport range and viewport
		/// </summary>
		/// <param name="boundary">range</param>
		/// <param name="viewport">input viewport size</param>
		public void SetViewport(GeoBoundary boundary, GeoBoundary viewport)
		{
			// Sets both boxes directly, with no normalization, fitting or clamping, unlike the
			// single-argument overload.
			Range.CopyFrom(boundary);
			Viewport.CopyFrom(viewport);
		}

		/// <summary>
		/// get converted length from window size to viewport size
		/// </summary>
		/// <param name="length">input/output length</param>
		public void WindowToViewport(ref double length)
		{
			// Averages the two axis scales so that one length maps under non-uniform scaling.
			// Window 100x100 and viewport 200x100 map length 10 to 15.
			length = (length * Viewport.Width / Window.Width + length * Viewport.Height / Window.Height) / 2;
		}

		/// <summary>
		/// get converted length from viewport size to window size
		/// </summary>
		/// <param name="length">input/output length</param>
		public void ViewportToWindow(ref double length)
		{
			length = (length * Window.Width / Viewport.Width + length * Window.Height / Viewport.Height) / 2;
		}

		/// <summary>
		/// get converted point from window size to viewport size
		/// </summary>
		/// <param name="p">input/output point</param>
		public void WindowToViewport(ref GeoPoint p)
		{
			if (Window.IsEmpty || Range.IsEmpty || Viewport.IsEmpty)
			{
				return;
			}

			double scale_width = Viewport.Width / Window.Width;
			double scale_height = Viewport.Height / Window.Height;

			double ox = p.x - Window.west;
			double oy = p.y - Window.north;

			// The sign factors are +1 or -1 from each box's orientation, so a flipped range or
			// window mirrors the offset.
			p.x = Viewport.west + ox * scale_width * ((Range.east - Range.west) / Range.Width) * ((Window.east - Window.west) / Window.Width);
			p.y = Viewport.north + oy * scale_height * ((Range.south - Range.north) / Range.Height) * ((Window.south - Window.north) / Window.Height);

			if (do_integer)
			{
				p.x = Math.Round(p.x);
				p.y = Math.Round(p.y);
			}
		}

		/// <summary>
		/// get converted point from viewport size to window size
		/// </summary>
		/// <param name="p">input/output point</param>
		public void ViewportToWindow(ref GeoPoint p)
		{
			// Unlike WindowToViewport, Range is not checked; an empty Range makes the sign factors
			// depend on its degenerate width.
			if (Window.IsEmpty || Viewport.IsEmpty)
			{
				return;
			}

			double scale_width = Window.Width / Viewport.Width;
			double scale_height = Window.Height / Viewport.Height;

			double ox = p.x - Viewport.west;
			double oy = p.y - Viewport.north;

			p.x = Window.west + ox * scale_width * ((Range.east - Range.west) / Range.Width) * ((Window.east - Window.west) / Window.Width);
			p.y = Window.north + oy * scale_height * ((Range.south - Range.north) / Range.Height) * ((Window.south - Window.north) / Window.Height);
		}

		/// <summary>
		/// get converted rectangle from window size to viewport size
		/// </summary>
		/// <param name="rect">input/output rectangle</param>
		public void WindowToViewport(ref GeoBoundary rect)
		{
			GeoPoint p = new GeoPoint();

			p.x = rect.west;
			p.y = rect.north;
			WindowToViewport(ref p);
			rect.west = p.x;
			rect.north = p.y;

			p.x = rect.east;
			p.y = rect.south;
			WindowToViewport(ref p);
			rect.east = p.x;
			rect.south = p.y;
		}

		/// <summary>
		/// get converted rectangle from viewport size to window size
		/// </summary>
		/// <param name="rect">input/output rectangle</param>
		public void ViewportToWindow(ref GeoBoundary rect)
		{
			GeoPoint p = new GeoPoint();

			p.x = rect.west;
			p.y = rect.north;
			ViewportToWindow(ref p);
			rect.west = p.x;
			rect.north = p.y;

			p.x = rect.east;
			p.y = rect.south;
			ViewportToWindow(ref p);
			rect.east = p.x;
			rect.south = p.y;
		}

		/// <summary>
		/// get the updated area
		/// </summary>
		/// <param name="viewport">input viewport, output updated viewport</param>
		/// <param name="window">output updated window</param>
		/// <returns>true if it intersect the range</returns>
		public bool GetUpdateArea(ref GeoBoundary viewport, ref GeoBoundary window)
		{
			if (Window.IsEmpty || Range.IsEmpty || Viewport.IsEmpty)
			{
				return false;
			}

			// Clips to the part of the viewport inside the range; false means they do not overlap
			// and window is left untouched.
			bool res = viewport.IntersectRect(Range, viewport);

			if (res)
			{
				if (do_integer)
				{
					viewport.west = Math.Round(viewport.west);
					viewport.north = Math.Round(viewport.north);
					viewport.east = Math.Round(viewport.east);
					viewport.south = Math.Round(viewport.south);
				}

				window.CopyFrom(viewport);
				ViewportToWindow(ref window);
			}

			return res;
		}

		/// <summary>
		/// set center point of the viewport
		/// </summary>
		/// <param name="p">input point</param>
		public void SetCenter(GeoPoint p)
		{
			double ox = (Viewport.west + Viewport.east) / 2;
			double oy = (Viewport.north + Viewport.south) / 2;

			double offset_x = p.x - ox;
			double offset_y = p.y - oy;

			Viewport.west += offset_x;
			Viewport.east += offset_x;
			Viewport.north += offset_y;
			Viewport.south += offset_y;

			// Recentering can put the view past the range, so the position clamp is applied
			// afterwards.
			AdjustViewportPos();
		}

		/// <summary>
		/// get central point of the viewport
		/// </summary>
		/// <returns>central point</returns>
		public GeoPoint GetCenter()
		{
			return new GeoPoint(
				(Viewport.west + Viewport.east) / 2,
				(Viewport.north + Viewport.south) / 2
				);
		}

		/// <summary>
		/// scale viewport
		/// </summary>
		/// <param name="scale">scale ratio</param>
		public void Scale(double scale)
		{
			Viewport.Scale(scale);

			AdjustViewportPos();
		}

		/// <summary>
		/// move viewport
		/// </summary>
		/// <param name="x">horizontal distance</param>
		/// <param name="y">vertical distance</param>
		public void Move(double x, double y)
		{
			Viewport.west += x;
			Viewport.east += x;

			Viewport.north += y;
			Viewport.south += y;

			AdjustViewportPos();
		}

		/// <summary>
		/// zoom in
		/// </summary>
		public void ZoomIn()
		{
			Scale(ZOOM_IN_SCALE);
		}

		/// <summary>
		/// zoom out
		/// </summary>
		public void ZoomOut()
		{
			Scale(ZOOM_OUT_SCALE);
		}

		/// <summary>
		/// zoom all
		/// </summary>
		public void ZoomAll()
		{
			// Fits the whole range through the normal path, so aspect fitting and integer snapping
			// still apply.
			SetViewport(Range);
		}

		/// <summary>
		/// clear all
		/// </summary>
		public void RemoveAll()
		{
			Range.SetNULL();
			Viewport.SetNULL();
			Window.SetNULL();

			Windows.Clear();
			Ranges.Clear();
			Viewports.Clear();
		}

		/// <summary>
		/// save current state
		/// </summary>
		public void Save()
		{
			// The three lists form one stack and must always be pushed and popped together so
			// their indices line up.
			Windows.Add(new GeoBoundary(Window));
			Ranges.Add(new GeoBoundary(Range));
			Viewports.Add(new GeoBoundary(Viewport));
		}

		/// <summary>
		/// restore
		/// </summary>
		/// <returns>true if succeeded to restore</returns>
		public bool Restore()
		{
			if (Windows.Count > 0)
			{
				Window.CopyFrom(Windows[Windows.Count - 1]);
				Range.CopyFrom(Ranges[Ranges.Count - 1]);
				Viewport.CopyFrom(Viewports[Viewports.Count - 1]);

				Windows.RemoveAt(Windows.Count - 1);
				Ranges.RemoveAt(Ranges.Count - 1);
				Viewports.RemoveAt(Viewports.Count - 1);

				return true;
			}

			return false;
		}
	}
}

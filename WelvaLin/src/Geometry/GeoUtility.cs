using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WelvaLin.Geometry
{
	internal class COLORREF
	{
		public int R;
		public int G;
		public int B;

		public COLORREF()
		{
			// The default color is white (255,255,255).
			R = 255;
			G = 255;
			B = 255;
		}

		public COLORREF(int r, int g, int b)
		{
			R = r;
			G = g;
			B = b;
		}
	}

	internal class CScrFile
	{
		protected StreamWriter File;

		/// <summary>
		/// create scr-file
		/// </summary>
		/// <param name="fileName">file name</param>
		/// <returns>true if succeeded to create the file</returns>
		public bool Create(string fileName)
		{
			bool res = false;

			try
			{
				File = new StreamWriter(fileName);
				res = true;
			}
			catch (Exception)
			{
				File = null;
			}

			return res;
		}

		/// <summary>
		/// close the scr-file
		/// </summary>
		public void Close()
		{
			if (File == null)
			{
				return;
			}

			File.Close();
			File = null;
		}

		/// <summary>
		/// Script sequence that changes the color of the entity drawn last; it must directly follow
		/// the export it targets.
		/// </summary>
		protected void ModifyLastEntityColor(COLORREF color)
		{
			File.WriteLine("change");
			File.WriteLine("last");
			// Each token is on its own line because every line of the script stands for one
			// command response.
			File.WriteLine("p\r\nc\r\nt");

			// set color
			string sColor = String.Format("{0},{1},{2}", color.R, color.G, color.B);
			File.WriteLine(sColor);
		} // end of ModifyLastEntityColor

		/// <summary>
		/// export points
		/// </summary>
		/// <param name="points">points</param>
		/// <param name="color">line color</param>
		/// <returns>true if export</returns>
		public bool Export(List<GeoPoint> points, COLORREF color = null)
		{
			if (File == null)
			{
				return false;
			}

			if (points.Count > 0)
			{
				File.WriteLine("pline");

				for (int i = 0; i < points.Count; i++)
				{
					// Coordinates use the invariant culture, so a comma decimal separator
					// cannot merge with the "x,y" separator.
					string sP = String.Format(CultureInfo.InvariantCulture, "{0},{1}", points[i].x, points[i].y);
					File.WriteLine(sP);
				}

				// The blank line ends the open pline; the polygon export ends with "c" instead to
				// close the ring.
				File.WriteLine(""); // end of vertex

				if (color != null)
				{
					ModifyLastEntityColor(color);
				}
			}

			return true;
		}

		/// <summary>
		/// export line
		/// </summary>
		/// <param name="line">line</param>
		/// <param name="color">line color</param>
		/// <returns>true if export</returns>
		public bool Export(GeoLine line, COLORREF color = null)
		{
			if (File == null)
			{
				return false;
			}

			string sL = String.Format(CultureInfo.InvariantCulture, "line\r\n{0},{1}\r\n{2},{3}\r\n",
				line.From.x, line.From.y, line.To.x, line.To.y);
			File.WriteLine(sL);

			if (color != null)
			{
				ModifyLastEntityColor(color);
			}

			return true;
		}

		/// <summary>
		/// export polyline
		/// </summary>
		/// <param name="polyline">polyline</param>
		/// <param name="color">line color</param>
		/// <returns>true if export</returns>
		public bool Export(GeoPolyline polyline, COLORREF color = null)
		{
			if (File == null)
			{
				return false;
			}

			if (polyline.Count > 0)
			{
				File.WriteLine("pline");

				for (int i = 0; i < polyline.Count; i++)
				{
					string sL = String.Format(CultureInfo.InvariantCulture, "{0},{1}", polyline[i].x, polyline[i].y);
					File.WriteLine(sL);
				}

				File.WriteLine(""); // end of vertex

				if (color != null)
				{
					ModifyLastEntityColor(color);
				}
			}

			return true;
		}

		/// <summary>
		/// export polygon
		/// </summary>
		/// <param name="polygon">polygon</param>
		/// <param name="color">line color</param>
		/// <returns>true if export</returns>
		public bool Export(GeoPolygon polygon, COLORREF color = null)
		{
			if (File == null)
			{
				return false;
			}

			if (polygon.Count > 0)
			{
				File.WriteLine("pline");

				for (int i = 0; i < polygon.Count; i++)
				{
					string sL = String.Format(CultureInfo.InvariantCulture, "{0},{1}", polygon[i].x, polygon[i].y);
					File.WriteLine(sL);
				}

				File.WriteLine("c"); // end of vertex

				if (color != null)
				{
					ModifyLastEntityColor(color);
				}
			}

			return true;
		}

		/// <summary>
		/// export polygonset
		/// </summary>
		/// <param name="polygonSet">polygonset</param>
		/// <param name="color">line color</param>
		/// <returns>true if export</returns>
		public bool Export(GeoPolygonSet polygonSet, COLORREF color = null)
		{
			if (File == null)
			{
				return false;
			}

			// Holes are exported only when a bound exists, each as a separate closed pline in the
			// same color.
			if (polygonSet.Bounds.Count > 0)
			{
				for (int i = 0; i < polygonSet.Bounds.Count; i++)
				{
					Export(polygonSet.Bounds[i], color);
				}

				if (polygonSet.Holes.Count > 0)
				{
					for (int i = 0; i < polygonSet.Holes.Count; i++)
					{
						Export(polygonSet.Holes[i], color);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// export point
		/// </summary>
		/// <param name="p">point</param>
		/// <param name="text">string of point</param>
		/// <param name="height">text height</param>
		/// <param name="color">line color</param>
		/// <returns>true if export</returns>
		public bool Export(GeoPoint p, string text, double height, COLORREF color = null)
		{
			if (File == null)
			{
				return false;
			}

			if (height <= 0.0)
			{
				height = 0.001; // when height is 0 autocad dwg can't open well
			}

			// Fields: insertion point, height, rotation 0, then the text; a text holding a line
			// break would break the script.
			string sL = String.Format(CultureInfo.InvariantCulture, "text\r\nm\r\n{0},{1}\r\n{2}\r\n0\r\n{3}",
				p.x, p.y, height, text);
			File.WriteLine(sL);

			if (color != null)
			{
				ModifyLastEntityColor(color);
			}

			return true;
		}
	}
}

/*
 * Holds a raster layer's settings on top of the base CLayerSetting fields: background color,
 * default DWG line weight, viewport mode with a custom west, south, east and north box, a list of
 * IDs, output image format, and Username, Password, Token and Proxy strings. ToStruct and
 * FromStruct map these to and from a VarStruct. Most numbers are stored as text and parsed back
 * with int.Parse or double.Parse, which throw on malformed text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelvaLin.Serialize;
using System.Linq;

namespace WelvaLin.TMPEngine
{
	public class CRasterLayerSetting : CLayerSetting
	{
		public enum IMAGE_FORMAT
		{
			PNG,
			JPG,
		}

		public enum DWG_VIEWPORT_MODE
		{
			VIEWPORT,
			EXTENT,
			CUSTOM
		}

		/// <summary>
		/// Each member's value equals the number in its name; FromStruct compares against these
		/// values to snap a stored number to the nearest member.
		/// </summary>
		public enum DWG_LINEWEIGHT
		{
			LnWt000 = 0,
			LnWt005 = 5,
			LnWt009 = 9,
			LnWt013 = 13,
			LnWt015 = 15,
			LnWt018 = 18,
			LnWt020 = 20,
			LnWt025 = 25,
			LnWt030 = 30,
			LnWt035 = 35,
			LnWt040 = 40,
			LnWt050 = 50,
			LnWt053 = 53,
			LnWt060 = 60,
			LnWt070 = 70,
			LnWt080 = 80,
			LnWt090 = 90,
			LnWt100 = 100,
			LnWt106 = 106,
			LnWt120 = 120,
			LnWt140 = 140,
			LnWt158 = 158,
			LnWt200 = 200,
			LnWt211 = 211
		}

		public const string HYBRID = "HYBRID";
		public const string SATELLITE = "SATELLITE";
		public const string ROADMAP = "ROADMAP";
		public const string TERRAIN = "TERRAIN";
		public const string VECTOR_IMAGE = "VECTOR_IMAGE";
		public const string IMAGE = "IMAGE";
		public const string VECTOR = "VECTOR";
		public const string TGOS電子地圖 = "TGOS電子地圖";
		public const string 路網數值圖 = "路網數值圖";
		public const string 通用版電子地圖 = "通用版電子地圖";
		public const string 福衛二號影像 = "福衛二號影像";
		public const string 福衛二號混合圖 = "福衛二號混合圖";
		public const string 地形暈渲圖 = "地形暈渲圖";
		public const string 地形暈渲混合圖 = "地形暈渲混合圖";

		public Color BKColor = Color.White;
		public DWG_LINEWEIGHT DefaultLineWeight = DWG_LINEWEIGHT.LnWt030;
		public DWG_VIEWPORT_MODE ViewportMode = DWG_VIEWPORT_MODE.VIEWPORT;
		public double CustomViewport_West = 0;
		public double CustomViewport_South = 0;
		public double CustomViewport_East = 0;
		public double CustomViewport_North = 0;
		public List<string> IDs = new List<string>();
		public IMAGE_FORMAT ImageFormat = IMAGE_FORMAT.PNG;
		public string Username = "";
		public string Password = "";
		public string Proxy = "";
		public string Token = "";

		internal override VarStruct ToStruct()
		{
			var ret = base.ToStruct();
			ret["BkColor"].Set(Utility.FromColor(BKColor));
			// Written as an int rather than as text like ViewportMode, and read back by TryGet
			// into an int.
			ret["DefaultLineWeight"].Set((int)DefaultLineWeight);
			ret["ViewportMode"].Set(((int)ViewportMode).ToString());
			ret["CustomViewport_West"].Set(CustomViewport_West.ToString());
			ret["CustomViewport_South"].Set(CustomViewport_South.ToString());
			ret["CustomViewport_East"].Set(CustomViewport_East.ToString());
			ret["CustomViewport_North"].Set(CustomViewport_North.ToString());
			// The array is sized to the list count and then filled in the same order.
			var ids = ret["IDs"].CreateArray(IDs.Count);
			for (var i = 0; i < ids.GetSize(); i++)
			{
				ids[i].Set(IDs[i]);
			}
			// Only PNG maps to "image/png"; JPG and any other value give "image/jpg".
			ret["Format"].Set(((int)ImageFormat == (int)IMAGE_FORMAT.PNG) ? "image/png" : "image/jpg");
			ret["Username"].Set(Username);
			ret["Password"].Set(Password);
			ret["Token"].Set(Token);
			ret["Proxy"].Set(Proxy);
			return ret;
		}
		internal override void FromStruct(VarStruct param)
		{
			base.FromStruct(param);
			var val = "";
			if (param.TryGet("BkColor", ref val))
			{
				BKColor = Utility.ToColor(val);
			}
			var lineWeight = 0;
            if (param.TryGet("DefaultLineWeight", ref lineWeight))
            {
				// Snaps any integer to the nearest member. Aggregate keeps the earlier value only
				// when it is strictly closer, so a tie goes to the later, larger one. For 22,
				// LnWt020 (distance 2) beats LnWt025 (3). For 7, LnWt005 and LnWt009 are both 2
				// away, and LnWt009 wins.
				DefaultLineWeight = Enum.GetValues(typeof(DWG_LINEWEIGHT)).Cast<DWG_LINEWEIGHT>()
					.Aggregate((a, b) => Math.Abs((int)a - lineWeight) < Math.Abs((int)b - lineWeight) ? a : b);
            }
			if (param.TryGet("ViewportMode", ref val))
			{
				// The cast does not check the range, so a number other than 0, 1 or 2 becomes an
				// unnamed DWG_VIEWPORT_MODE value.
				ViewportMode = (DWG_VIEWPORT_MODE)int.Parse(val);
			}
            if (param.TryGet("CustomViewport_West", ref val))
            {
				CustomViewport_West = double.Parse(val);
            }
			if (param.TryGet("CustomViewport_South", ref val))
			{
				CustomViewport_South = double.Parse(val);
			}
			if (param.TryGet("CustomViewport_East", ref val))
			{
				CustomViewport_East = double.Parse(val);
			}
			if (param.TryGet("CustomViewport_North", ref val))
			{
				CustomViewport_North = double.Parse(val);
			}
			var ids = param["IDs"].GetArray();
			// An absent or empty array leaves the current IDs in place; only a non-empty one
			// replaces them.
			if (ids != null && ids.GetSize() > 0)
			{
				IDs.Clear();
				for (var i = 0; i < ids.GetSize(); i++)
				{
					IDs.Add(ids[i].GetString());
				}
			}
			if (param.TryGet("Format", ref val))
			{
				// Exactly "image/png" gives PNG; any other text, including "image/jpeg", gives
				// JPG.
				ImageFormat = val == "image/png" ? IMAGE_FORMAT.PNG : IMAGE_FORMAT.JPG;
			}
			if (param.TryGet("Username", ref val))
				Username = val;
			if (param.TryGet("Password", ref val))
				Password = val;
			if (param.TryGet("Token", ref val))
				Token = val;
			if (param.TryGet("Proxy", ref val))
				Proxy = val;
		}
    }
}

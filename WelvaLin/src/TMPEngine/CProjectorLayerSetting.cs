/*
 * Carries a projector layer's parameters (34 string fields and one Color) on top of the shared
 * view layer fields, each under a key equal to its field name. The string values are kept exactly
 * as read and written back unchanged, so no numeric checking or conversion happens here. Only
 * FovLineColor is converted, through Utility.ToColor on the way in and Utility.FromColor on the
 * way out. FromStruct and ToStruct both run the base first, so Name, Type, Url and ID are handled
 * before these fields.
 */
using WelvaLin.Serialize;
using System.Drawing;

namespace WelvaLin.TMPEngine
{
	public class CProjectorLayerSetting : COViewLayerSetting
	{
		public string VideoUrl = "";
		public string VideoAbsolutePath = "";
		public string PosX = "";
		public string PosY = "";
		public string PosZ = "";
		public string VX = "";
		public string VY = "";
		public string VZ = "";
		public string UpX = "";
		public string UpY = "";
		public string UpZ = "";
		public string ImageType = "";
		public string SrcType = "";
		public string VFov = "";
		public string HFov = "";
		public string Far = "";
		public string Near = "";
		public string WallOpacity = "";
		public string VideoOpacity = "";
		public string MinPlaneHeight = "";
		public string MinDisplayDistance = "";
		public string MaxDisplayDistance = "";
		public string DistortionParamA = "";
		public string DistortionParamB = "";
		public string DistortionParamC = "";
		public string DistortionScale = "";
		public string ImgW = "";
		public string ImgH = "";
		public string CenterX = "";
		public string CenterY = "";
		public string FisheyeRadiusXRate = "";
		public string FisheyeRadiusYRate = "";
		public string ShowFovLine = "";
		/// <summary>
		/// Starts as Color.Empty; ToStruct passes it through Utility.FromColor whether or not a
		/// color was ever loaded.
		/// </summary>
		public Color FovLineColor = Color.Empty;
		public string Show = "";
		/// <summary>
		/// Sets Type to OV_PROJECTOR for new instances; a "Type" entry read later by the base
		/// FromStruct can replace it.
		/// </summary>
		public CProjectorLayerSetting()
		{
			Type = LAYER_TYPE.OV_PROJECTOR;
		}

		/// <summary>
		/// Each string field is passed by ref, so TryGet writes into it directly and its bool
		/// result is not checked. The color instead goes through a local string and is converted
		/// only when the key is found.
		/// </summary>
		public override void FromStruct(VarStruct param)
		{
			base.FromStruct(param);
			param.TryGet("VideoUrl", ref VideoUrl);
			param.TryGet("VideoAbsolutePath", ref VideoAbsolutePath);
			param.TryGet("PosX", ref PosX);
			param.TryGet("PosY", ref PosY);
			param.TryGet("PosZ", ref PosZ);
			param.TryGet("VX", ref VX);
			param.TryGet("VY", ref VY);
			param.TryGet("VZ", ref VZ);
			param.TryGet("UpX", ref UpX);
			param.TryGet("UpY", ref UpY);
			param.TryGet("UpZ", ref UpZ);
			param.TryGet("ImageType", ref ImageType);
			param.TryGet("SrcType", ref SrcType);
			param.TryGet("VFov", ref VFov);
			param.TryGet("HFov", ref HFov);
			param.TryGet("Far", ref Far);
			param.TryGet("Near", ref Near);
			param.TryGet("WallOpacity", ref WallOpacity);
			param.TryGet("VideoOpacity", ref VideoOpacity);
			param.TryGet("MinPlaneHeight", ref MinPlaneHeight);
			param.TryGet("MinDisplayDistance", ref MinDisplayDistance);
			param.TryGet("MaxDisplayDistance", ref MaxDisplayDistance);
			param.TryGet("DistortionParamA", ref DistortionParamA);
			param.TryGet("DistortionParamB", ref DistortionParamB);
			param.TryGet("DistortionParamC", ref DistortionParamC);
			param.TryGet("DistortionScale", ref DistortionScale);
			param.TryGet("ImgW", ref ImgW);
			param.TryGet("ImgH", ref ImgH);
			param.TryGet("CenterX", ref CenterX);
			param.TryGet("CenterY", ref CenterY);
			param.TryGet("FisheyeRadiusXRate", ref FisheyeRadiusXRate);
			param.TryGet("FisheyeRadiusYRate", ref FisheyeRadiusYRate);
			param.TryGet("ShowFovLine", ref ShowFovLine);
			var val = "";
			if (param.TryGet("FovLineColor", ref val))
			{
				FovLineColor = Utility.ToColor(val);
			}
			param.TryGet("Show", ref Show);
		}
		/// <summary>
		/// Writes every field, empty strings included, under the same keys FromStruct reads, so
		/// feeding the result back to FromStruct restores the same strings. Whether the color
		/// round-trips depends on Utility.
		/// </summary>
		public override VarStruct ToStruct()
		{
			var ret = base.ToStruct();
			ret["VideoUrl"].Set(VideoUrl);
			ret["VideoAbsolutePath"].Set(VideoAbsolutePath);
			ret["PosX"].Set(PosX);
			ret["PosY"].Set(PosY);
			ret["PosZ"].Set(PosZ);
			ret["VX"].Set(VX);
			ret["VY"].Set(VY);
			ret["VZ"].Set(VZ);
			ret["UpX"].Set(UpX);
			ret["UpY"].Set(UpY);
			ret["UpZ"].Set(UpZ);
			ret["ImageType"].Set(ImageType);
			ret["SrcType"].Set(SrcType);
			ret["VFov"].Set(VFov);
			ret["HFov"].Set(HFov);
			ret["Far"].Set(Far);
			ret["Near"].Set(Near);
			ret["WallOpacity"].Set(WallOpacity);
			ret["VideoOpacity"].Set(VideoOpacity);
			ret["MinPlaneHeight"].Set(MinPlaneHeight);
			ret["MinDisplayDistance"].Set(MinDisplayDistance);
			ret["MaxDisplayDistance"].Set(MaxDisplayDistance);
			ret["DistortionParamA"].Set(DistortionParamA);
			ret["DistortionParamB"].Set(DistortionParamB);
			ret["DistortionParamC"].Set(DistortionParamC);
			ret["DistortionScale"].Set(DistortionScale);
			ret["ImgW"].Set(ImgW);
			ret["ImgH"].Set(ImgH);
			ret["CenterX"].Set(CenterX);
			ret["CenterY"].Set(CenterY);
			ret["FisheyeRadiusXRate"].Set(FisheyeRadiusXRate);
			ret["FisheyeRadiusYRate"].Set(FisheyeRadiusYRate);
			ret["ShowFovLine"].Set(ShowFovLine);
			ret["FovLineColor"].Set(Utility.FromColor(FovLineColor));
			ret["Show"].Set(Show);
			return ret;
		}
	}
}

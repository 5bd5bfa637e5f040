/*
 * Stores a scene layer's shared fields plus an EPSG code, written as text under "EPSG" and read
 * back with int.Parse, which throws on non-integer text.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CSceneLayerSetting : COViewLayerSetting
	{
		public int EPSG = 0;
		public CSceneLayerSetting()
		{
			Type = LAYER_TYPE.OV_SCENE;
		}
		public override void FromStruct(VarStruct param)
		{
			base.FromStruct(param);
			var val = "";
			if (param.TryGet("EPSG", ref val))
			{
				EPSG = int.Parse(val);
			}
		}
		public override VarStruct ToStruct()
		{
			var ret = base.ToStruct();
			ret["EPSG"].Set(EPSG.ToString());
			return ret;
		}
	}
}

/*
 * Adds a DrawCmd string to the base layer setting and carries it under the "DrawCmd" key through
 * ToStruct and FromStruct.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CCustomLayerSetting : CLayerSetting
	{
		public string DrawCmd = "";

		internal override VarStruct ToStruct()
		{
			var ret = base.ToStruct();
			ret["DrawCmd"].Set(DrawCmd);
			return ret;
		}
		internal override void FromStruct(VarStruct param)
		{
			base.FromStruct(param);
			var val = "";
			if (param.TryGet("DrawCmd", ref val))
			{
				DrawCmd = val;
			}
		}
    }
}

/*
 * Holds the Name, Type, Url and DBLayerName fields that the view layer settings share, and maps
 * them to and from a VarStruct. DBLayerName is stored under the "ID" key.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class COViewLayerSetting
	{
		public string Name = "";
		public string Url = "";
		public string DBLayerName = "";
		public LAYER_TYPE Type;

		public virtual VarStruct ToStruct()
		{
			var ret = new VarStruct();
			ret["Name"].Set(Name);
			ret["Type"].Set(Type.ToString());
			ret["Url"].Set(Url);
			ret["ID"].Set(DBLayerName);
			return ret;
		}
		public virtual void FromStruct(VarStruct param)
		{
			var val = "";
			if (param.TryGet("Name", ref val))
				Name = val;
			if (param.TryGet("Type", ref val))
				Type = (LAYER_TYPE)System.Enum.Parse(typeof(LAYER_TYPE), val);
			if (param.TryGet("Url", ref val))
				Url = val;
			if (param.TryGet("ID", ref val))
				DBLayerName = val;
		}
	}
}

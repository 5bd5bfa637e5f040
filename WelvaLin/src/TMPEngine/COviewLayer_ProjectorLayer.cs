/*
 * Exposes a projector layer and converts its settings struct into a CProjectorLayerSetting, or
 * returns null when the layer reports no settings.
 */
namespace WelvaLin.TMPEngine
{
	public class COviewLayer_ProjectorLayer : COviewLayer
	{
		internal COviewLayer_ProjectorLayer( CGeoDatabase db , ulong hLayer ) : base( db , hLayer )
		{
		}
		public override COViewLayerSetting GetLayerSetting()
		{
			WelvaLin.Serialize.VarStruct param = GetSetting();
			if (param!=null)
			{
				CProjectorLayerSetting setting = new CProjectorLayerSetting();
				setting.FromStruct( param );
				return setting;
			}
			return null;
		}
	}
}

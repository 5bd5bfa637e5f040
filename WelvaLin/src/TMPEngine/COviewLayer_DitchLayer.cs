/*
 * Exposes a ditch layer from the tile map engine and turns its raw settings struct into a typed
 * CDitchLayerSetting, returning null when the layer has no settings.
 */
using WelvaLin.Serialize;


namespace WelvaLin.TMPEngine
{
	public class COviewLayer_DitchLayer : COviewLayer
	{
		internal COviewLayer_DitchLayer( CGeoDatabase db , ulong hLayer ) : base( db , hLayer )
		{
		}
		public override COViewLayerSetting GetLayerSetting()
		{            
            VarStruct param = GetSetting();
            if (param != null)
            {
                CDitchLayerSetting setting = new CDitchLayerSetting();
                setting.FromStruct(param);
                return setting;
            }
            return null;
		}
	}
}

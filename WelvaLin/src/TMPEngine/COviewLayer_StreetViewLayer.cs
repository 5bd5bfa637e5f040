/*
 * Binds a native street view layer handle, adding no behavior beyond COviewLayer.
 */
namespace WelvaLin.TMPEngine
{
	public class COviewLayer_StreetViewLayer : COviewLayer
	{
		internal COviewLayer_StreetViewLayer( CGeoDatabase db , ulong hLayer ) : base( db , hLayer )
		{
		}
	}
}

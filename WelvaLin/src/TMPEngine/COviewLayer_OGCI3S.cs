/*
 * Binds a native OGCI3S layer handle, adding no behavior beyond COviewLayer.
 */
namespace WelvaLin.TMPEngine
{
	public class COviewLayer_OGCI3S : COviewLayer
	{
		internal COviewLayer_OGCI3S( CGeoDatabase db , ulong hLayer ) : base( db , hLayer )
		{
		}
	}
}

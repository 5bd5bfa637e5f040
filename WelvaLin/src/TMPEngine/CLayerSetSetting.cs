/*
 * Adds nothing to CLayerSetting, so it stores and serializes exactly like its base.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CLayerSetSetting : CLayerSetting
	{
	}
}

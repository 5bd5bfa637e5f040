/*
 * Keeps an ordered list of layers to merge, each with a name, a show flag and an alpha. It is
 * stored after the base fields under "MergeLayers", as an array of structs keyed LayerName,
 * LayerShow and LayerAlpha, and read back the same way.
 */
using System;
using System.Collections.Generic;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CSessionMergeLayerSetting : CLayerSetting
	{
		public List<MergeLayerData> MergeLayers = new List<MergeLayerData>();

		public class MergeLayerData
		{
			public string LayerName = "";
			public bool LayerShow = true;
			public double LayerAlpha = 1.0;
		}

		internal override VarStruct ToStruct()
		{
			var ret = base.ToStruct();
			var layers = ret["MergeLayers"].CreateArray(MergeLayers.Count);
			for (var i = 0; i < layers.GetSize(); i++)
			{
				var data = MergeLayers[i];
				var layerdata = layers[i].CreateStruct();
				layerdata["LayerName"].Set(data.LayerName);
				layerdata["LayerShow"].Set(data.LayerShow);
				layerdata["LayerAlpha"].Set(data.LayerAlpha);
			}
			return ret;
		}
		internal override void FromStruct(VarStruct param)
		{
			base.FromStruct(param);
			// Clearing first makes the list mirror the stored array exactly and in the same order,
			// rather than adding to earlier entries.
			MergeLayers.Clear();
			var layers = param["MergeLayers"].GetArray();
			for (var i = 0; i < layers.GetSize(); i++)
			{
				var layerdata = layers[i].GetStruct();
				var mergeData = new MergeLayerData();
				mergeData.LayerName = layerdata["LayerName"].GetString();
				mergeData.LayerShow = layerdata["LayerShow"].GetBool();
				mergeData.LayerAlpha = layerdata["LayerAlpha"].GetDouble();
				MergeLayers.Add(mergeData);
			}
		}
	}
}

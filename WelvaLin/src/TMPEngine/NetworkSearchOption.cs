/*
 * Holds condition strings, a field name, a list of weighted conditions, a default weight and a
 * minimum weight limit, and converts them to and from a VarStruct. SpeedModeOptionGenerator fills
 * one in from its road table.
 */
using System;
using System.Collections.Generic;
using WelvaLin.Serialize;


namespace WelvaLin.TMPEngine
{
	public class NetworkSearchOption
	{
		public string SingleLaneCondition = "";
		public string OppositeSingleLaneCondition = "";
		public string FilterCondition = "";
		public string CastWeight_Field = "";
		public List<CCastWeight_Condition> CastWeight_Conditions = new List<CCastWeight_Condition>();
		public double DefaultWeight = 1;
		public double MinWeightLimit = 0;

		public class CCastWeight_Condition
		{
			public double Weight = 1;
			public string Condition = "";
		}

		public VarStruct ToVarStruct()
		{
			var ret = new VarStruct();
			ret["SingleLaneCondition"].Set(SingleLaneCondition);
			ret["OppositeSingleLaneCondition"].Set(OppositeSingleLaneCondition);
			ret["FilterCondition"].Set(FilterCondition);
			ret["CastWeight_Field"].Set(CastWeight_Field);
			ret["DefaultWeight"].Set(DefaultWeight);
			ret["MinWeightLimit"].Set(MinWeightLimit);
			// An empty list writes no "CastWeight_Conditions" key at all, and FromVarStruct then
			// has nothing to load for it.
			if (CastWeight_Conditions.Count > 0)
			{
				var cond_arr = ret["CastWeight_Conditions"].CreateArray(CastWeight_Conditions.Count);
				for (var i = 0; i < CastWeight_Conditions.Count; i++)
				{
					var cond_struct = cond_arr[i].CreateStruct();
					cond_struct["Weight"].Set(CastWeight_Conditions[i].Weight);
					cond_struct["Condition"].Set(CastWeight_Conditions[i].Condition);
				}
			}
			return ret;
		}
		/// <summary>
		/// Returns false only when "CastWeight_Conditions" exists but GetArray gives null. The
		/// scalar keys are copied by ref through TryGet, and their results are ignored.
		/// </summary>
		public bool FromVarStruct(VarStruct varStruct)
		{
			var ret = true;
			varStruct.TryGet("SingleLaneCondition", ref SingleLaneCondition);
			varStruct.TryGet("OppositeSingleLaneCondition", ref OppositeSingleLaneCondition);
			varStruct.TryGet("FilterCondition", ref FilterCondition);
			varStruct.TryGet("CastWeight_Field", ref CastWeight_Field);
			varStruct.TryGet("DefaultWeight", ref DefaultWeight);
			varStruct.TryGet("MinWeightLimit", ref MinWeightLimit);
			if (varStruct.ContainsKey("CastWeight_Conditions"))
			{
				var cond_arr = varStruct["CastWeight_Conditions"].GetArray();
				if (cond_arr != null)
				{
					for (var i = 0; i < cond_arr.GetSize(); i++)
					{
						var cond_struct = cond_arr[i].GetStruct();
						// Entries that are not structs, or that lack either key, are skipped
						// without error. Valid ones are appended to the list as it stands, which
						// is not cleared first.
						if (cond_struct != null && cond_struct.ContainsKey("Weight") && cond_struct.ContainsKey("Condition"))
						{
							var cond = new CCastWeight_Condition();
							cond.Weight = cond_struct["Weight"].GetDouble();
							cond.Condition = cond_struct["Condition"].GetString();
							CastWeight_Conditions.Add(cond);
						}
					}
				}
				else
				{
					ret = false;
				}
			}
			return ret;
		}
	}
}

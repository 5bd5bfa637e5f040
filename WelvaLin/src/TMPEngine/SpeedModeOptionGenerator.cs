/*
 * Builds a NetworkSearchOption from a road table supplied by an ISource. Each road maps a value of
 * the source's road field to a speed. CreateOption turns speeds into weights with SpeedToWeight,
 * emits one equality condition per road and builds a filter from the ignore state. SetIgnoreRoad,
 * SetTransportMode, IgnoreOtherRoad and SetSpeedLimit change state that CreateOption reads, so
 * they must be called before it, and they edit the RoadSetting objects the source hands out rather
 * than copies.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace WelvaLin.TMPEngine
{
	public class SpeedModeOptionGenerator
	{
		/// <summary>
		/// Supplies what CreateOption reads: the two lane condition strings, the field name that
		/// road values are compared against, the road table, and the speed used for DefaultWeight.
		/// </summary>
		public interface ISource
		{
			string GetSingleLaneCondition();
			string GetOppositeSingleLaneCondition();
			string GetRoadFiled();
			IEnumerable<RoadSetting> GetRoadSettings();
			double GetDefaultSpeed();
		}

		public class RoadSetting
		{
			public bool isIgnore = false;
			public string RoadAlias = "";
			public string RoadValue = "";
			/// <summary>
			/// With the default double.MaxValue, SpeedToWeight gives 0, because MaxValue times 1000
			/// overflows to infinity.
			/// </summary>
			public double Speed = double.MaxValue;
			/// <summary>
			/// SetTransportMode marks the road ignored when the chosen mode is in this list.
			/// </summary>
			public List<CNetworkManager.TransportMode> ForbiddenTypes = new List<CNetworkManager.TransportMode>();
		}

		/// <summary>
		/// Its road values are numeric codes, so QuoteValue leaves them bare, as in code = 5111.
		/// </summary>
		public class OSMSource : ISource
		{
			public string GetOppositeSingleLaneCondition()
			{
				return "oneway = \"T\"";
			}

			public string GetRoadFiled()
			{
				return "code";
			}

			public double GetDefaultSpeed()
			{
				return 30;
			}

			public IEnumerable<RoadSetting> GetRoadSettings()
			{
				return m_RoadSettings;
			}

			public string GetSingleLaneCondition()
			{
				return "oneway = \"F\"";
			}

			List<RoadSetting> m_RoadSettings = new List<RoadSetting>
			{
				new RoadSetting(){RoadAlias = "motorway", RoadValue = "5111", Speed = 110, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "motorway_link", RoadValue = "5131", Speed = 110, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "trunk", RoadValue = "5112", Speed = 90 },
				new RoadSetting(){RoadAlias = "trunk_link", RoadValue = "5132", Speed = 90 },
				new RoadSetting(){RoadAlias = "primary", RoadValue = "5113", Speed = 60 },
				new RoadSetting(){RoadAlias = "primary_link", RoadValue = "5133", Speed = 60 },
				new RoadSetting(){RoadAlias = "secondary", RoadValue = "5114", Speed = 40 },
				new RoadSetting(){RoadAlias = "secondary_link", RoadValue = "5134", Speed = 40 },
				new RoadSetting(){RoadAlias = "tertiary", RoadValue = "5115", Speed = 30 },
				new RoadSetting(){RoadAlias = "tertiary_link", RoadValue = "5135", Speed = 30 },
			};
		}

		/// <summary>
		/// Returns an empty opposite-lane condition, and its road values are text, which QuoteValue
		/// wraps in double quotes.
		/// </summary>
		public class NLSCSource : ISource
		{
			public string GetOppositeSingleLaneCondition()
			{
				return "";
			}

			public string GetRoadFiled()
			{
				return "ROADCLASS1";
			}

			public double GetDefaultSpeed()
			{
				return 30;
			}

			public IEnumerable<RoadSetting> GetRoadSettings()
			{
				return m_RoadSettings;
			}

			public string GetSingleLaneCondition()
			{
				return "DIR = \"1\"";
			}

			List<RoadSetting> m_RoadSettings = new List<RoadSetting>
			{
				new RoadSetting(){RoadAlias = "國道", RoadValue = "HW", Speed = 110, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "國道附屬道路", RoadValue = "HU", Speed = 110, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "公務專用道路", RoadValue = "OE", Speed = 110, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "市區快速道路", RoadValue = "RE", Speed = 90, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "省道快速公路", RoadValue = "1E", Speed = 90, ForbiddenTypes = { CNetworkManager.TransportMode.Walking, CNetworkManager.TransportMode.Motorcycle } },
				new RoadSetting(){RoadAlias = "省道", RoadValue = "1W", Speed = 60 },
				new RoadSetting(){RoadAlias = "省道共線", RoadValue = "1U", Speed = 60 },
				new RoadSetting(){RoadAlias = "縣(市)道", RoadValue = "2W", Speed = 40 },
				new RoadSetting(){RoadAlias = "縣(市)道共線", RoadValue = "2U", Speed = 40 },
				new RoadSetting(){RoadAlias = "鄉(區)道", RoadValue = "3W", Speed = 40 },
				new RoadSetting(){RoadAlias = "鄉(區)道共線", RoadValue = "3U", Speed = 40 },
				new RoadSetting(){RoadAlias = "產業道路", RoadValue = "4W", Speed = 30 },
				new RoadSetting(){RoadAlias = "產業道路共線", RoadValue = "4U", Speed = 30 },
				new RoadSetting(){RoadAlias = "市區道路(路、街)", RoadValue = "RD", Speed = 30 },
				new RoadSetting(){RoadAlias = "市區道路(巷、弄)", RoadValue = "AL", Speed = 20 },
				new RoadSetting(){RoadAlias = "區塊道路", RoadValue = "BR", Speed = 20 },
				new RoadSetting(){RoadAlias = "有路名但無法歸類", RoadValue = "OR", Speed = 20 },
				new RoadSetting(){RoadAlias = "無路名", RoadValue = "OT", Speed = 20 },
			};
		}

		/// <summary>
		/// Keeps the sequence returned by the source, not a copy. With the two shown sources that
		/// is the source's own list, so ignore flags set here stay on that source instance and are
		/// seen by any other generator built from it.
		/// </summary>
		public SpeedModeOptionGenerator(ISource source)
		{
			m_RoadSettings = source.GetRoadSettings();
			m_Source = source;
		}

		public bool SetIgnoreRoad(string roadName, bool isIgnore)
		{
			// Matches on RoadValue, not RoadAlias, and changes only the first match; returns false
			// when no road has that value.
			var setting = m_RoadSettings.FirstOrDefault(roadSetting => roadSetting.RoadValue == roadName);
			if (setting == null)
				return false;
			setting.isIgnore = isIgnore;
			return true;
		}
		/// <summary>
		/// The flag can only be turned on; nothing here clears it.
		/// </summary>
		public void IgnoreOtherRoad()
		{
			m_IgnoreOtherRoad = true;
		}
		public void SetSpeedLimit(double speedLimit)
		{
			m_SpeedLimit = speedLimit;
		}
		/// <summary>
		/// Only sets isIgnore to true on roads that forbid the mode and never clears a flag, so
		/// calling it for two modes ignores the union of their forbidden roads.
		/// </summary>
		public void SetTransportMode(CNetworkManager.TransportMode transportMode)
		{
			foreach (var roadSetting in m_RoadSettings)
			{
				if (roadSetting.ForbiddenTypes.Contains(transportMode))
				{
					roadSetting.isIgnore = true;
				}
			}
		}

		/// <summary>
		/// Inverse of speed times 1000, so faster roads weigh less: 60 gives 1/60000, about
		/// 1.67e-5, and 110 gives about 9.09e-6. A speed of 0 gives positive infinity.
		/// </summary>
		protected double SpeedToWeight(double speed)
		{
			return 1.0 / (speed * 1000.0);
		}

		/// <summary>
		/// double.TryParse decides: 5111 stays bare, while HW comes back wrapped in double quotes.
		/// </summary>
		private static string QuoteValue(string value)
		{
			double number;
			return double.TryParse(value, out number) ? value : "\"" + value + "\"";
		}

		public NetworkSearchOption CreateOption()
		{
			var option = new NetworkSearchOption();
			option.SingleLaneCondition = m_Source.GetSingleLaneCondition();
			option.OppositeSingleLaneCondition = m_Source.GetOppositeSingleLaneCondition();
			option.DefaultWeight = SpeedToWeight(m_Source.GetDefaultSpeed());
			// Without a SetSpeedLimit call, m_SpeedLimit is double.MaxValue and MinWeightLimit
			// becomes 0.
			option.MinWeightLimit = SpeedToWeight(m_SpeedLimit);
			var roadFiled = m_Source.GetRoadFiled();
			// The value is put after " = ", in double quotes unless numeric, for example "code = 5111" or
			// "ROADCLASS1 = \"HW\"".
			option.CastWeight_Conditions = m_RoadSettings.Select(roadSetting => new NetworkSearchOption.CCastWeight_Condition() { Condition = roadFiled + " = " + QuoteValue(roadSetting.RoadValue), Weight = SpeedToWeight(roadSetting.Speed) }).ToList();
			var filterCond = new List<string>();
			foreach (var roadSetting in m_RoadSettings)
			{
				if (roadSetting.isIgnore)
				{
					// Each ignored road adds an "<>" term. These terms are ANDed together with the
					// OR group below, and that group is wrapped in parentheses, so each term
					// applies to the whole group.
					filterCond.Add(roadFiled + " <> " + QuoteValue(roadSetting.RoadValue));
				}
			}
			// The OR group lists every road in the table, ignored ones too. With motorway ignored
			// on OSM the filter reads code <> 5111 AND (code = 5111 OR code = 5131 OR ...), so
			// only the listed roads other than motorway remain.
			if (m_IgnoreOtherRoad)
			{
				var otherRoadCondition = string.Join(" OR ", m_RoadSettings.Select(roadSetting => roadFiled + " = " + QuoteValue(roadSetting.RoadValue)));
				filterCond.Add("(" + otherRoadCondition + ")");
			}
			// With no ignored road and no IgnoreOtherRoad call the list is empty, and
			// FilterCondition becomes the empty string.
			option.FilterCondition = string.Join(" AND ", filterCond);
			return option;
		}

		IEnumerable<RoadSetting> m_RoadSettings;
		ISource m_Source;
		bool m_IgnoreOtherRoad;
		double m_SpeedLimit = double.MaxValue;
	}
}

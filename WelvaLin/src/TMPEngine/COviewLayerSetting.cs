/*
 * Holds layer display and access settings and converts them to and from a VarStruct key-value tree
 * and JSON. ToJson builds a struct with the virtual ToStruct and serializes it. FromJson parses
 * text into a fresh struct and passes it to the virtual FromStruct, which overwrites only the
 * fields whose keys are present. The vector subclass extends both methods by calling the base
 * first, so base and subclass keys sit side by side in one flat struct, and the two key sets do
 * not overlap. Color maps are flattened into one comma-separated "key:color" string, and
 * conditions into an array of sparse structs.
 */
using System;
using WelvaLin.Serialize;
using System.Drawing;

namespace WelvaLin.TMPEngine
{
	/// <summary>
	/// Every value is stored as a string. Booleans become "1" or "0", and enums use their member
	/// names, so renaming an enum member breaks settings already saved.
	/// </summary>
	public abstract class CLayerSetting
	{
        public string Name = "";
        /// <summary>
        /// Written by its member name and read back with Enum.Parse.
        /// </summary>
        public LAYER_TYPE Type;
        public string Url = "";
        public int EPSG;
        public bool WaitCapability;
        public bool Show = true;
        /// <summary>
        /// Neither save nor load checks the range, so a value outside 0 to 1 is kept as given.
        /// </summary>
        public Double Alpha = 1.0;
        public enum VISIBLETYPE
        {
            RESOLUTION,
            LEVEL,
            SCALE_DENOMINATOR,
        }
        /// <summary>
        /// LEVEL stays in effect whenever a loaded struct has no VisibleType key.
        /// </summary>
        public VISIBLETYPE VisibleType = VISIBLETYPE.LEVEL;
        /// <summary>
        /// Both limits default to 0, and FromStruct parses them independently, so a minimum greater
        /// than the maximum is accepted.
        /// </summary>
        public Double VisibleMin;
        public Double VisibleMax;
        public Double OffsetX;
        public Double OffsetY;
        public bool AccessControl;
        public string Metadata = "";
        public int OGCEPSGCode;
        /// <summary>
        /// These three defaults survive a load only when the matching key is missing.
        /// </summary>
        public bool WMTS = true;
        public bool WMS = true;
        public bool WFS = false;

		/// <summary>
		/// Numbers go through ToString with the current culture. A culture that writes decimal
		/// commas produces text that Parse under another culture may read differently.
		/// </summary>
		internal virtual WelvaLin.Serialize.VarStruct ToStruct()
		{                        
            // Each key string here must match the one FromStruct looks up; a mismatch on either
            // side drops that field on a round trip, because FromStruct ignores missing keys.
            WelvaLin.Serialize.VarStruct rtn = new WelvaLin.Serialize.VarStruct();
            rtn["Name"].Set( Name );
            rtn["Type"].Set( Type.ToString() );
            rtn["EPSG"].Set( EPSG.ToString() );
            rtn["Url"].Set( Url );
			rtn["WaitCapability"].Set(WaitCapability ? "1" : "0");
			rtn["Show"].Set( Show ? "1" : "0");
            rtn["Alpha"].Set( Alpha.ToString() );
            rtn["VisibleType"].Set( VisibleType.ToString() );
            rtn["VisibleMin"].Set( VisibleMin.ToString() );
            rtn["VisibleMax"].Set( VisibleMax.ToString() );
            rtn["OffsetX"].Set( OffsetX.ToString() );
            rtn["OffsetY"].Set( OffsetY.ToString() );
			rtn["AccessControl"].Set( AccessControl  ? "1" : "0" );
            rtn["OGCEPSGCode"].Set( OGCEPSGCode.ToString() );
			rtn["WMTS"].Set(WMTS ? "1" : "0");
			rtn["WMS"].Set(WMS ? "1" : "0");
			rtn["WFS"].Set(WFS ? "1" : "0");
			return rtn;
		}
		/// <summary>
		/// Missing keys leave the current field value untouched. Malformed numbers or unknown enum
		/// names throw from Parse, and fields already assigned stay changed.
		/// </summary>
		internal virtual void FromStruct( WelvaLin.Serialize.VarStruct param )
		{
			// One buffer is reused across keys. This relies on TryGet setting it on every success.
			string temp_string = "";
			if (param.TryGet("Name", ref temp_string))
			{
				this.Name = temp_string;
			}
			if (param.TryGet("Type", ref temp_string))
			{
				// Enum.Parse here is case-sensitive and also accepts numeric text, so "2" yields
				// the value 2 even if no member has that value.
				this.Type = (LAYER_TYPE)System.Enum.Parse(typeof(LAYER_TYPE), temp_string);
			}
			if (param.TryGet("EPSG", ref temp_string))
			{
				// Text outside the int range, such as "3000000000", throws OverflowException
				// rather than wrapping.
				this.EPSG = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("Url", ref temp_string))
			{
				this.Url = temp_string;
			}
			
			if (param.TryGet("WaitCapability", ref temp_string))
			{
                // Any text other than "1", including "true", reads as false.
                this.WaitCapability = temp_string == "1";
			}
			
			if (param.TryGet("Show", ref temp_string))
			{
				// The same "1"-only rule as WaitCapability applies; ToStruct writes only "1" or
				// "0", so its own output round-trips.
				this.Show = (temp_string == "1") ? true : false;
			}
			
			if (param.TryGet("Alpha", ref temp_string))
			{
				this.Alpha = System.Double.Parse(temp_string);
			}
			if (param.TryGet("VisibleType", ref temp_string))
			{
				this.VisibleType = (VISIBLETYPE)System.Enum.Parse(typeof(VISIBLETYPE), temp_string);
			}
			if (param.TryGet("VisibleMin", ref temp_string))
			{
				this.VisibleMin = System.Double.Parse(temp_string);
			}
			if (param.TryGet("VisibleMax", ref temp_string))
			{
				this.VisibleMax = System.Double.Parse(temp_string);
			}
			if (param.TryGet("OffsetX", ref temp_string))
			{
				this.OffsetX = System.Double.Parse(temp_string);
			}
			if (param.TryGet("OffsetY", ref temp_string))
			{
				this.OffsetY = System.Double.Parse(temp_string);
			}
			
			if (param.TryGet("AccessControl", ref temp_string))
			{
				this.AccessControl =	(temp_string == "1") ? true : false;
			}
			if (param.TryGet("OGCEPSGCode", ref temp_string))
			{
				this.OGCEPSGCode = System.Int32.Parse(temp_string);
			}			
			if (param.TryGet("WMTS", ref temp_string))
			{
				this.WMTS = (temp_string == "1") ? true : false;
			}
			if (param.TryGet("WMS", ref temp_string))
			{
				this.WMS = (temp_string == "1") ? true : false;
			}
			if (param.TryGet("WFS", ref temp_string))
			{
				this.WFS = (temp_string == "1") ? true : false;
			}
		}

		/// <summary>
		/// ToStruct is virtual, so on a subclass this JSON also carries the subclass keys.
		/// </summary>
		public virtual string ToJson()
		{
			return this.ToStruct().ToJson();
		}
		/// <summary>
		/// Values are merged into the existing object. Keys absent from the JSON keep their current
		/// values.
		/// </summary>
		public virtual void FromJson(string json)
		{
			// The struct starts empty and is filled only from the text, then handed to the virtual
			// FromStruct, so on a CVectorLayerSetting the subclass override runs and reads the
			// base fields through its base call.
			WelvaLin.Serialize.VarStruct param = new WelvaLin.Serialize.VarStruct();
			param.FromJson(json);
			this.FromStruct(param);
		}
	}
	/// <summary>
	/// Display settings for vector layers. Conditions are stored sparsely: only values that differ
	/// from the Condition defaults are written.
	/// </summary>
	public class CVectorLayerSetting : CLayerSetting
	{
		/// <summary>
		/// HS_NONE is member 0, so a new setting or Condition starts with no hatch, and conditions
		/// leave HatchStyle out while it is HS_NONE.
		/// </summary>
		public enum HATCH_STYLE
		{
			HS_NONE,
			HS_HORIZONTAL,
			HS_VERTICAL,
			HS_FORWARDDIAGONAL,
			HS_BACKWARDDIAGONAL,
			HS_CROSS,
			HS_DIAGONAL,
			HS_PERCENT05,
			HS_PERCENT10,
			HS_PERCENT20,
			HS_PERCENT25,
			HS_PERCENT30,
			HS_PERCENT40,
			HS_PERCENT50,
			HS_PERCENT60,
			HS_PERCENT70,
			HS_PERCENT75,
			HS_PERCENT80,
			HS_PERCENT90,
			HS_LIGHTDOWNWARD,
			HS_LIGHTUPWARD,
			HS_DARKDOWNWARD,
			HS_DARKUPWARD,
			HS_WIDEDOWNWARD,
			HS_WIDEUPWARD,
			HS_LIGHTVERTICAL,
			HS_LIGHTHORIZONTAL,
			HS_NARROWVERTICAL,
			HS_NARROWHORIZONTAL,
			HS_DARKVERTICAL,
			HS_DARKHORIZONTAL,
			HS_DASHEDDOWNWARD,
			HS_DASHEDUPWARD,
			HS_DASHEDHORIZONTAL,
			HS_DASHEDVERTICAL,
			HS_SMALLCONFETTI,
			HS_LARGECONFETTI,
			HS_ZIGZAG,
			HS_WAVE,
			HS_DIAGONALBRICK,
			HS_HORIZONTALBRICK,
			HS_WEAVE,
			HS_PLAID,
			HS_DIVOT,
			HS_DOTTEDGRID,
			HS_DOTTEDDIAMOND,
			HS_SHINGLE,
			HS_TRELLIS,
			HS_SPHERE,
			HS_SMALLGRID,
			HS_SMALLCHECKERBOARD,
			HS_LARGECHECKERBOARD,
			HS_OUTLINEDDIAMOND,
			HS_SOLIDDIAMOND,
		}
		/// <summary>
		/// Starts at 1, so the default value 0 of this enum has no member name.
		/// </summary>
		public enum PEN_STYLE
		{
			/// <summary>
			/// No field in this code is left at the unnamed value 0: the layer starts at PS_SOLID
			/// and each Condition at PS_NULL.
			/// </summary>
			PS_SOLID = 1,
			PS_DASH,
			PS_DOT,
			PS_DASHDOT,
			PS_DASHDOTDOT,
			PS_NULL,
			PS_INSIDEFRAME,
		}
		public enum SHOW_TAG
		{
			NEVER,
			ALWAYS,
			OPTIMIZE,
		}
		/// <summary>
		/// In this code it is used by Condition.TagAngleUnit, whose default is Deg.
		/// </summary>
		public enum ANGLE_UNIT
		{
			Rad,
			Deg,
		}
		/// <summary>
		/// Null is member 0, the default of Condition.VisibleValueForCondition, and ToStruct never
		/// writes it.
		/// </summary>
		public enum VISIBLE_CONDITION
		{
			Null,
			Geo,
			Tag,
			All,
		}
		public int ID;

		public bool MemMode;
		public bool ShowGeo = true;
		public SHOW_TAG ShowTagType = SHOW_TAG.OPTIMIZE;
		public bool DrawOnGeoTooSmall = true;
		public Double LineWidth = 1.0;
		public int LineExtend;
		/// <summary>
		/// Colors pass through Utility.FromColor on save and Utility.ToColor on load; the text form
		/// is whatever that pair produces.
		/// </summary>
		public System.Drawing.Color DrawColor = System.Drawing.Color.Red;
		public System.Drawing.Color FillColor = System.Drawing.Color.Yellow;
		public bool NullInside = true;
		public string FieldNameForDrawColor = "";
		/// <summary>
		/// Maps a key to a Color and is saved as one text value. A non-string key is written as
		/// empty text, because the "as string" cast gives null, and so reads back as the empty key.
		/// </summary>
		public System.Collections.Hashtable DrawColorAttributeMap = new System.Collections.Hashtable();
		public string FieldNameForFillColor = "";
		public System.Collections.Hashtable FillColorAttributeMap = new System.Collections.Hashtable();
		public PEN_STYLE PenStyle = PEN_STYLE.PS_SOLID;
		public HATCH_STYLE HatchStyle;
		public string Texture = "";
		public int TextureWidth;
		public int TextureHeight;
		public System.Double TextureRotateAngleDegree;
		public int TagSize = 16;
		public System.Drawing.Color TagColor = System.Drawing.Color.White;		
		public int BorderSize = 4;
		public System.Drawing.Color BorderColor = System.Drawing.Color.Black;
		public System.Double TagOffsetX;
		public System.Double TagOffsetY;
		public string Symbol = "";
		public int SymbolWidth;
		public int SymbolHeight;
		public string TableName = "";
		public string Username = "";
		public string Password = "";
		public string SpecifiedFieldNames = "";
		public string SpecifiedGeoField = "";
		/// <summary>
		/// One rule in Conditions. Its defaults (Empty colors, empty strings, -1 sizes and limits,
		/// PS_NULL, HS_NONE, Null) double as "not set" markers that ToStruct uses to leave keys
		/// out.
		/// </summary>
		public class Condition
		{
			public string SQL = "";
			/// <summary>
			/// IsEmpty is true only for Color.Empty itself, so any other color, even a fully
			/// transparent one, is written.
			/// </summary>
			public System.Drawing.Color DrawColor = System.Drawing.Color.Empty;
			public System.Drawing.Color FillColor = System.Drawing.Color.Empty;
			public string Tag = "";
			public System.Double TagRotAngle;
			public CVectorLayerSetting.ANGLE_UNIT TagAngleUnit = CVectorLayerSetting.ANGLE_UNIT.Deg;
			/// <summary>
			/// Only false is written, as "0"; a condition without the key loads as true.
			/// </summary>
			public bool Show = true;
			public string Symbol = "";
			/// <summary>
			/// -1 means unset, and the field is then left out when serialized.
			/// </summary>
			public int SymbolWidth = -1;
			public int SymbolHeight = -1;
			/// <summary>
			/// PS_NULL doubles as "unset": a condition holding PS_NULL saves no PenStyle key and
			/// loads back as PS_NULL through this default.
			/// </summary>
			public CVectorLayerSetting.PEN_STYLE PenStyle = CVectorLayerSetting.PEN_STYLE.PS_NULL;
			public CVectorLayerSetting.HATCH_STYLE HatchStyle;
			public int MinVisibleValue = -1;
			public int MaxVisibleValue = -1;
			public CVectorLayerSetting.VISIBLE_CONDITION VisibleValueForCondition;
			/// <summary>
			/// Kept as text and written only when not empty.
			/// </summary>
			public string LineWidth = "";
		}
		/// <summary>
		/// Order is kept through save and load, since both walk the array by index.
		/// </summary>
		public System.Collections.Generic.List<CVectorLayerSetting.Condition> Conditions = new System.Collections.Generic.List<CVectorLayerSetting.Condition>();
		internal override WelvaLin.Serialize.VarStruct ToStruct()
		{
            // The base fields go in first, and the subclass then adds its own keys to the same
            // struct.
            WelvaLin.Serialize.VarStruct rtn = base.ToStruct();
            rtn["ID"].Set(ID.ToString());
            rtn["MemMode"].Set(MemMode ? "1" : "0");
            rtn["ShowGeo"].Set(ShowGeo ? "1" : "0");
            rtn["ShowTagType"].Set(ShowTagType.ToString());
            rtn["DrawOnGeoTooSmall"].Set(DrawOnGeoTooSmall ? "1" : "0");
            // The layer LineWidth is a double, while Condition.LineWidth is text; both use the key
            // "LineWidth" but at different levels of the tree.
            rtn["LineWidth"].Set(LineWidth.ToString());
            rtn["LineExtend"].Set(LineExtend.ToString());
            rtn["DrawColor"].Set(Utility.FromColor(DrawColor));
            rtn["FillColor"].Set(Utility.FromColor(FillColor));
            rtn["NullInside"].Set(NullInside ? "1" : "0");
            rtn["FieldNameForDrawColor"].Set(FieldNameForDrawColor);
            // For example, keys "a" and "b" with color texts X and Y give "a:X,b:Y", in whatever
            // order the Hashtable yields them.
            rtn["DrawColorAttributeMap"].Set(ConvertColorMapToString(DrawColorAttributeMap));
            rtn["FieldNameForFillColor"].Set(FieldNameForFillColor);
            rtn["FillColorAttributeMap"].Set(ConvertColorMapToString(FillColorAttributeMap));
            rtn["PenStyle"].Set(PenStyle.ToString());
            rtn["HatchStyle"].Set(HatchStyle.ToString());
            rtn["Texture"].Set(Texture);
            rtn["TextureWidth"].Set(TextureWidth.ToString());
            rtn["TextureHeight"].Set(TextureHeight.ToString());
            rtn["TextureRotateAngleDegree"].Set(TextureRotateAngleDegree.ToString());
            rtn["TagSize"].Set(TagSize.ToString());
            rtn["TagColor"].Set(Utility.FromColor(TagColor));
            rtn["BorderSize"].Set(BorderSize.ToString());
            rtn["BorderColor"].Set(Utility.FromColor(BorderColor));
            rtn["TagOffsetX"].Set(TagOffsetX.ToString());
            rtn["TagOffsetY"].Set(TagOffsetY.ToString());
            rtn["Symbol"].Set(Symbol);
            rtn["SymbolWidth"].Set(SymbolWidth.ToString());
            rtn["SymbolHeight"].Set(SymbolHeight.ToString());
            rtn["TableName"].Set(TableName);
            rtn["Username"].Set(Username);
            rtn["Password"].Set(Password);
            rtn["SpecifiedFieldNames"].Set(SpecifiedFieldNames);
            rtn["SpecifiedGeoField"].Set(SpecifiedGeoField);
            // No "Conditions" key is written when the list is empty.
            if (Conditions.Count > 0)
            {
                // The array is sized to Conditions.Count up front, and each slot gets a new struct
                // through CreateStruct before its keys are set.
                WelvaLin.Serialize.VarArray arr = rtn["Conditions"].CreateArray(Conditions.Count);
                for (int i = 0; i < Conditions.Count; i++)
                {
                    TMPEngine.CVectorLayerSetting.Condition cond = Conditions[i];
                    WelvaLin.Serialize.VarStruct c = arr[i].CreateStruct();
                    // SQL is the only condition key that is always written, even when it is empty.
                    c["SQL"].Set(cond.SQL);
                    if (cond.Show == false) c["Show"].Set("0");
                    if (cond.DrawColor.IsEmpty != true) c["DrawColor"].Set(Utility.FromColor(cond.DrawColor));
                    if (cond.FillColor.IsEmpty != true) c["FillColor"].Set(Utility.FromColor(cond.FillColor));
                    if (cond.Symbol != "") c["Symbol"].Set(cond.Symbol);
                    if (cond.SymbolHeight != -1) c["SymbolHeight"].Set(cond.SymbolHeight.ToString());
                    if (cond.SymbolWidth != -1) c["SymbolWidth"].Set(cond.SymbolWidth.ToString());
                    if (cond.Tag != "") c["Tag"].Set(cond.Tag);
                    // TagAngleUnit is written only with a nonzero angle, so a zero angle falls
                    // back to Deg when read again.
                    if (cond.TagRotAngle != 0) c["TagRotAngle"].Set(cond.TagRotAngle.ToString());
                    if (cond.TagRotAngle != 0)c["TagAngleUnit"].Set(cond.TagAngleUnit.ToString());
                    if (cond.PenStyle != CVectorLayerSetting.PEN_STYLE.PS_NULL) c["PenStyle"].Set(cond.PenStyle.ToString());
                    if (cond.HatchStyle != CVectorLayerSetting.HATCH_STYLE.HS_NONE) c["HatchStyle"].Set(cond.HatchStyle.ToString());
                    // Zero is written because the test is greater than -1. Values below -1 are
                    // dropped.
                    if (cond.MinVisibleValue > -1) c["MinVisibleValue"].Set(cond.MinVisibleValue.ToString());
                    if (cond.MaxVisibleValue > -1) c["MaxVisibleValue"].Set(cond.MaxVisibleValue.ToString());
                    if (cond.VisibleValueForCondition != CVectorLayerSetting.VISIBLE_CONDITION.Null) c["VisibleValueForCondition"].Set(cond.VisibleValueForCondition.ToString());
                    if (cond.LineWidth != "") c["LineWidth"].Set(cond.LineWidth.ToString());
                }
            }
            return rtn;
		}
		internal override void FromStruct( WelvaLin.Serialize.VarStruct param )
		{
			// Base fields load first; if a base Parse throws, none of the subclass fields or
			// conditions are touched.
			base.FromStruct(param);
			// A separate buffer from the base method's; values only reach a field after TryGet
			// succeeds, so a stale buffer is never assigned.
			string temp_string = "";
			if (param.TryGet("ID", ref temp_string))
			{
				this.ID = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("MemMode", ref temp_string))
			{
				this.MemMode = (temp_string == "1") ? true : false;
			}
			
			if (param.TryGet("ShowGeo", ref temp_string))
			{
				this.ShowGeo = (temp_string == "1") ? true : false;
			}
			
			if (param.TryGet("ShowTagType", ref temp_string))
			{
				this.ShowTagType = (SHOW_TAG)System.Enum.Parse(typeof(SHOW_TAG), temp_string);
			}
			
			if (param.TryGet("DrawOnGeoTooSmall", ref temp_string))
			{
				this.DrawOnGeoTooSmall = 	(temp_string == "1") ? true : false;
			}
			if (param.TryGet("LineWidth", ref temp_string))
			{
				this.LineWidth = System.Double.Parse(temp_string);
			}
			if (param.TryGet("LineExtend", ref temp_string))
			{
				this.LineExtend = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("DrawColor", ref temp_string))
			{
				this.DrawColor = Utility.ToColor(temp_string);
			}
			
			if (param.TryGet("FillColor", ref temp_string))
			{
				this.FillColor = Utility.ToColor(temp_string);
			}
			if (param.TryGet("FieldNameForDrawColor", ref temp_string))
			{
				this.FieldNameForDrawColor = temp_string;
			}
			// The map is cleared and refilled, not replaced. Other references to the same
			// Hashtable see the change.
			if (param.TryGet("DrawColorAttributeMap", ref temp_string))
			{
				ConvertStringToColorMap(temp_string, this.DrawColorAttributeMap);
			}
			if (param.TryGet("FieldNameForFillColor", ref temp_string))
			{
				this.FieldNameForFillColor = temp_string;
			}
			if (param.TryGet("FillColorAttributeMap", ref temp_string))
			{
				ConvertStringToColorMap(temp_string, this.FillColorAttributeMap);
			}
			
			if (param.TryGet("NullInside", ref temp_string))
			{
				this.NullInside = (temp_string == "1") ? true : false;
			}
			
			if (param.TryGet("PenStyle", ref temp_string))
			{
				this.PenStyle =	(PEN_STYLE)System.Enum.Parse(typeof(PEN_STYLE), temp_string);
			}
			
			if (param.TryGet("HatchStyle", ref temp_string))
			{
				this.HatchStyle = (HATCH_STYLE)System.Enum.Parse(typeof(HATCH_STYLE), temp_string);
			}
			if (param.TryGet("Texture", ref temp_string))
			{
				this.Texture = temp_string;
			}
			if (param.TryGet("TextureWidth", ref temp_string))
			{
				this.TextureWidth = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("TextureHeight", ref temp_string))
			{
				this.TextureHeight = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("TextureRotateAngleDegree", ref temp_string))
			{
				this.TextureRotateAngleDegree = System.Double.Parse(temp_string);
			}
			if (param.TryGet("TagSize", ref temp_string))
			{
				this.TagSize = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("TagColor", ref temp_string))
			{
				this.TagColor = Utility.ToColor(temp_string);
			}
			if (param.TryGet("BorderSize", ref temp_string))
			{
				this.BorderSize = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("BorderColor", ref temp_string))
			{
				this.BorderColor = Utility.ToColor(temp_string);
			}
			if (param.TryGet("TagOffsetX", ref temp_string))
			{
				this.TagOffsetX = System.Double.Parse(temp_string);
			}
			if (param.TryGet("TagOffsetY", ref temp_string))
			{
				this.TagOffsetY = System.Double.Parse(temp_string);
			}
			if (param.TryGet("Symbol", ref temp_string))
			{
				this.Symbol = temp_string;
			}
			if (param.TryGet("SymbolWidth", ref temp_string))
			{
				this.SymbolWidth = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("SymbolHeight", ref temp_string))
			{
				this.SymbolHeight = System.Int32.Parse(temp_string);
			}
			if (param.TryGet("TableName", ref temp_string))
			{
				this.TableName = temp_string;
			}
			if (param.TryGet("Username", ref temp_string))
			{
				this.Username = temp_string;
			}
			if (param.TryGet("Password", ref temp_string))
			{
				this.Password = temp_string;
			}
			if (param.TryGet("SpecifiedFieldNames", ref temp_string))
			{
				this.SpecifiedFieldNames = temp_string;
			}
			if (param.TryGet("SpecifiedGeoField", ref temp_string))
			{
				this.SpecifiedGeoField = temp_string;
			}

			// Conditions are always cleared, even when the input has no "Conditions" key, unlike
			// the scalar fields.
			Conditions.Clear();
			// The result of GetArray is null-checked; a null result leaves Conditions empty after
			// the Clear above.
			WelvaLin.Serialize.VarArray arr = param["Conditions"].GetArray();
			if (arr != null && arr.GetSize()>0 )
			{
				// Each index gets a fresh Condition, so keys absent from one entry fall back to
				// Condition defaults and never inherit values from the previous entry.
				for (int i = 0; i < arr.GetSize(); i++)
				{
					TMPEngine.CVectorLayerSetting.Condition cond = new TMPEngine.CVectorLayerSetting.Condition();
					WelvaLin.Serialize.VarStruct c = arr[i].GetStruct();
					// Entries that are not structs are skipped, so the list can end up shorter
					// than the stored array.
					if (c != null)
					{
						if (c.TryGet("SQL", ref temp_string))
						{
							cond.SQL = temp_string;
						}
						if (c.TryGet("Show", ref temp_string))
						{
							cond.Show = (temp_string == "1") ? true : false;
						}
						if (c.TryGet("DrawColor", ref temp_string))
						{
							cond.DrawColor = Utility.ToColor(temp_string);
						}
						if (c.TryGet("FillColor", ref temp_string))
						{
							cond.FillColor = Utility.ToColor(temp_string);
						}
						if (c.TryGet("Symbol", ref temp_string))
						{
							cond.Symbol = temp_string;
						}
						if (c.TryGet("SymbolHeight", ref temp_string))
						{
							cond.SymbolHeight = System.Int32.Parse(temp_string);
						}
						if (c.TryGet("SymbolWidth", ref temp_string))
						{
							cond.SymbolWidth = System.Int32.Parse(temp_string);
						}
						if (c.TryGet("Tag", ref temp_string))
						{
							cond.Tag = temp_string;
						}
						if (c.TryGet("TagRotAngle", ref temp_string))
						{
							cond.TagRotAngle = System.Double.Parse(temp_string);
						}
						if (c.TryGet("TagAngleUnit", ref temp_string))
						{
							 // The unit is read independently of the angle, so a struct with a
							 // unit and no angle is accepted, but the unit is dropped on the next
							 // save.
							 cond.TagAngleUnit =  (CVectorLayerSetting.ANGLE_UNIT)System.Enum.Parse(typeof(CVectorLayerSetting.ANGLE_UNIT), temp_string);
						}
						if (c.TryGet("PenStyle", ref temp_string))
						{
							cond.PenStyle = (CVectorLayerSetting.PEN_STYLE)System.Enum.Parse(typeof(CVectorLayerSetting.PEN_STYLE), temp_string);
						}
						if (c.TryGet("HatchStyle", ref temp_string))
						{
							cond.HatchStyle = (CVectorLayerSetting.HATCH_STYLE)System.Enum.Parse(typeof(CVectorLayerSetting.HATCH_STYLE), temp_string);
						}
						if (c.TryGet("MinVisibleValue", ref temp_string))
						{
							// Both limits are taken as given; nothing checks the minimum against
							// the maximum or against the -1 marker.
							cond.MinVisibleValue = System.Int32.Parse(temp_string);
						}
						if (c.TryGet("MaxVisibleValue", ref temp_string))
						{
							cond.MaxVisibleValue = System.Int32.Parse(temp_string);
						}
						if (c.TryGet("VisibleValueForCondition", ref temp_string))
						{
							 cond.VisibleValueForCondition =  (VISIBLE_CONDITION)System.Enum.Parse(typeof(VISIBLE_CONDITION), temp_string);
						}
						if (c.TryGet("LineWidth", ref temp_string))
						{
							cond.LineWidth = temp_string;
						}
						Conditions.Add(cond);
					}
				}
			}

		}
		/// <summary>
		/// Parses "key:color" pairs separated by commas. Pairs without exactly one colon are
		/// skipped, and a duplicate key makes Hashtable.Add throw.
		/// </summary>
		private void ConvertStringToColorMap( string str , System.Collections.Hashtable map )
		{
			map.Clear();
			// An empty input splits into one empty string, which has a single part when split on
			// ':' and is skipped, leaving an empty map.
			string[] pairs = str.Split(new char[] { ',' });
			foreach (string pair in pairs )
			{
				// A color text containing ':' or ',' would split wrongly, so the format relies on
				// Utility.FromColor output containing neither.
				string[] kv = pair.Split(new char[] { ':' });
				if (kv.Length == 2)
				{
					// Both halves are trimmed, so " a : X" gives key "a". Keys that differ only by
					// surrounding spaces, such as "a" and " a", collide and make Add throw.
					string k = kv[0].Trim();
					System.Drawing.Color c = Utility.ToColor(kv[1].Trim());
					map.Add(k, c);
				}
			}
		}
		/// <summary>
		/// Writes the pairs in Hashtable enumeration order. That order is unspecified, so two equal
		/// maps can produce different text.
		/// </summary>
		private string ConvertColorMapToString( System.Collections.Hashtable map )
		{
			// An empty map returns the empty string, which ConvertStringToColorMap reads back as
			// an empty map.
			string rtn = "";
			bool bNeedComma = false;
			foreach (System.Collections.DictionaryEntry kv in map)
			{
				// Entries whose value is null are left out of the text entirely.
				if (kv.Key != null && kv.Value != null)
                {
                    // No comma is written before an empty-string key, so it joins the previous
                    // pair. For example, "a:X" followed by "" with Y gives "a:X:Y", which is
                    // dropped when read back.
                    if (kv.Key as string != "" && bNeedComma==true)
                        rtn += ",";
					// This turns true after the first written pair, so the first pair never gets a
					// leading comma.
					bNeedComma = true;
					// The cast throws InvalidCastException if a value of another type was put in
					// the map.
					string c = Utility.FromColor((System.Drawing.Color)kv.Value);
					string pair = string.Format("{0}:{1}", kv.Key as string, c);
					rtn += pair;
				}
			}
			return rtn;
		}
	}
}

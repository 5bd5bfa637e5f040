/*
 * Tests that round-trip layer settings through JSON (ToJson and FromJson) and through VarStruct
 * (ToStruct and FromStruct). They check the fields shared from CLayerSetting and each subclass's
 * own fields, what happens to keys missing from the input, and how some values are adjusted on
 * reading.
 */
using System.Drawing;
using System.Linq;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;
using Xunit;

namespace WelvaLin.Tests
{
    public class LayerSettingTests
    {
        /// <summary>
        /// Reads into a fresh instance, so every field comes either from the JSON or from the
        /// type's own defaults.
        /// </summary>
        static T RoundTrip<T>(T setting) where T : CLayerSetting, new()
        {
            var back = new T();
            back.FromJson(setting.ToJson());
            return back;
        }

        [Fact]
        public void VectorSettingGoesToJsonAndBackWithItsSharedAndOwnFields()
        {
            // Every field is set away from its default, so a field dropped from the JSON would
            // show up as a mismatch.
            var v = new CVectorLayerSetting
            {
                Name = "roads", Type = LAYER_TYPE.VECTOR_MYSQL, EPSG = 3826, Url = "db://x", WaitCapability = true, Show = false, Alpha = 0.25,
                VisibleType = CLayerSetting.VISIBLETYPE.SCALE_DENOMINATOR, VisibleMin = 0.5, VisibleMax = 5000, OffsetX = -1.5, OffsetY = 2.25,
                AccessControl = true, OGCEPSGCode = 4326, WMTS = false, WMS = false, WFS = true,
                ID = 9, ShowTagType = CVectorLayerSetting.SHOW_TAG.ALWAYS, LineWidth = 1.5, DrawColor = Color.FromArgb(0x80, 1, 2, 3),
                PenStyle = CVectorLayerSetting.PEN_STYLE.PS_DASHDOT, HatchStyle = CVectorLayerSetting.HATCH_STYLE.HS_WAVE, TagOffsetY = 0.75, TableName = "t",
            };
            // One color carries alpha 0x40. The map values are read back as object, cast to Color
            // and compared by ToArgb, so alpha is checked too.
            v.DrawColorAttributeMap.Add("river", Color.Blue);
            v.DrawColorAttributeMap.Add("road", Color.FromArgb(0x40, 0xFF, 0x80, 0x00));
            // The first condition sets only SQL, so its defaults are checked after reading. The
            // second sets most fields.
            v.Conditions.Add(new CVectorLayerSetting.Condition { SQL = "a = 1" });
            v.Conditions.Add(new CVectorLayerSetting.Condition
            {
                SQL = "b > 2", Show = false, FillColor = Color.Green, Tag = "name", TagRotAngle = 1.5, TagAngleUnit = CVectorLayerSetting.ANGLE_UNIT.Rad,
                SymbolWidth = 0, PenStyle = CVectorLayerSetting.PEN_STYLE.PS_DOT, MinVisibleValue = 0, MaxVisibleValue = 18,
                VisibleValueForCondition = CVectorLayerSetting.VISIBLE_CONDITION.Tag, LineWidth = "2.5",
            });

            CVectorLayerSetting b = RoundTrip(v);
            Assert.Equal((v.Name, v.Type, v.EPSG, v.Url, v.WaitCapability, v.Show, v.Alpha, v.VisibleType, v.VisibleMin, v.VisibleMax, v.OffsetX, v.OffsetY),
                (b.Name, b.Type, b.EPSG, b.Url, b.WaitCapability, b.Show, b.Alpha, b.VisibleType, b.VisibleMin, b.VisibleMax, b.OffsetX, b.OffsetY));
            Assert.Equal((v.AccessControl, v.OGCEPSGCode, v.WMTS, v.WMS, v.WFS), (b.AccessControl, b.OGCEPSGCode, b.WMTS, b.WMS, b.WFS));
            Assert.Equal((9, CVectorLayerSetting.SHOW_TAG.ALWAYS, 1.5, v.DrawColor.ToArgb(), v.PenStyle, v.HatchStyle, 0.75, "t"),
                (b.ID, b.ShowTagType, b.LineWidth, b.DrawColor.ToArgb(), b.PenStyle, b.HatchStyle, b.TagOffsetY, b.TableName));
            Assert.Equal(2, b.DrawColorAttributeMap.Count);
            Assert.Equal(Color.Blue.ToArgb(), ((Color)b.DrawColorAttributeMap["river"]).ToArgb());
            Assert.Equal(unchecked((int)0x40FF8000), ((Color)b.DrawColorAttributeMap["road"]).ToArgb());

            // Conditions keep only what differs from the defaults, and read back whole.
            Assert.Equal(2, b.Conditions.Count);
            var c0 = b.Conditions[0];
            // The defaults that come back: Show true, empty FillColor, SymbolWidth -1, PenStyle
            // PS_NULL, MinVisibleValue -1, degrees.
            Assert.Equal(("a = 1", true, true, -1, CVectorLayerSetting.PEN_STYLE.PS_NULL, -1, CVectorLayerSetting.ANGLE_UNIT.Deg),
                (c0.SQL, c0.Show, c0.FillColor.IsEmpty, c0.SymbolWidth, c0.PenStyle, c0.MinVisibleValue, c0.TagAngleUnit));
            var c1 = b.Conditions[1];
            Assert.Equal(("b > 2", false, Color.Green.ToArgb(), "name", 1.5, CVectorLayerSetting.ANGLE_UNIT.Rad, 0, CVectorLayerSetting.PEN_STYLE.PS_DOT),
                (c1.SQL, c1.Show, c1.FillColor.ToArgb(), c1.Tag, c1.TagRotAngle, c1.TagAngleUnit, c1.SymbolWidth, c1.PenStyle));
            // Zero values survive even though they differ from the -1 defaults. DrawColor, never
            // set, stays empty.
            Assert.Equal((0, 18, CVectorLayerSetting.VISIBLE_CONDITION.Tag, "2.5", true), (c1.MinVisibleValue, c1.MaxVisibleValue, c1.VisibleValueForCondition, c1.LineWidth, c1.DrawColor.IsEmpty));
        }

        [Fact]
        public void KeysMissingFromTheJsonLeaveFieldsAsTheyWere()
        {
            var v = new CVectorLayerSetting { Name = "keep", Alpha = 0.5, ID = 4 };
            v.Conditions.Add(new CVectorLayerSetting.Condition());
            // Alpha and ID are absent from this JSON, so they keep 0.5 and 4.
            v.FromJson("{\"Name\": \"new\", \"WMTS\": \"true\"}");
            // Flags are "1" or "0": any other text reads as false. Conditions are always replaced.
            Assert.Equal(("new", 0.5, 4, false), (v.Name, v.Alpha, v.ID, v.WMTS));
            Assert.Empty(v.Conditions);
        }

        [Fact]
        public void RasterMergeAndCustomSettingsKeepTheirOwnFields()
        {
            var r = new CRasterLayerSetting
            {
                Name = "dwg", BKColor = Color.FromArgb(10, 20, 30, 40), DefaultLineWeight = CRasterLayerSetting.DWG_LINEWEIGHT.LnWt158,
                ViewportMode = CRasterLayerSetting.DWG_VIEWPORT_MODE.CUSTOM, CustomViewport_West = 120.5, CustomViewport_North = 25.25,
                ImageFormat = CRasterLayerSetting.IMAGE_FORMAT.JPG, Token = "tok",
            };
            r.IDs.AddRange(new[] { "a", "b" });
            CRasterLayerSetting rb = RoundTrip(r);
            Assert.Equal(("dwg", r.BKColor.ToArgb(), CRasterLayerSetting.DWG_LINEWEIGHT.LnWt158, CRasterLayerSetting.DWG_VIEWPORT_MODE.CUSTOM, 120.5, 25.25, CRasterLayerSetting.IMAGE_FORMAT.JPG, "tok"),
                (rb.Name, rb.BKColor.ToArgb(), rb.DefaultLineWeight, rb.ViewportMode, rb.CustomViewport_West, rb.CustomViewport_North, rb.ImageFormat, rb.Token));
            Assert.Equal(new[] { "a", "b" }, rb.IDs);

            // A stored line weight snaps to the nearest defined one; an empty ID list keeps the IDs.
            rb.FromJson("{\"DefaultLineWeight\": 27, \"IDs\": [], \"Format\": \"image/png\"}");
            Assert.Equal((CRasterLayerSetting.DWG_LINEWEIGHT.LnWt025, CRasterLayerSetting.IMAGE_FORMAT.PNG), (rb.DefaultLineWeight, rb.ImageFormat));
            Assert.Equal(new[] { "a", "b" }, rb.IDs);
            rb.FromJson("{\"DefaultLineWeight\": 300}");
            // 300 is past the defined weights and becomes LnWt211.
            Assert.Equal(CRasterLayerSetting.DWG_LINEWEIGHT.LnWt211, rb.DefaultLineWeight);

            var m = new CSessionMergeLayerSetting { Name = "merged" };
            m.MergeLayers.Add(new CSessionMergeLayerSetting.MergeLayerData { LayerName = "base", LayerShow = false, LayerAlpha = 0.3 });
            m.MergeLayers.Add(new CSessionMergeLayerSetting.MergeLayerData { LayerName = "top" });
            CSessionMergeLayerSetting mb = RoundTrip(m);
            // The second layer set only its name, so it reads back shown with alpha 1.0.
            Assert.Equal(new[] { ("base", false, 0.3), ("top", true, 1.0) }, mb.MergeLayers.Select(l => (l.LayerName, l.LayerShow, l.LayerAlpha)));

            // The newline and quotes in DrawCmd must survive JSON escaping.
            CCustomLayerSetting cb = RoundTrip(new CCustomLayerSetting { Name = "c", DrawCmd = "LINE 0 0 1 1\n\"quoted\"" });
            Assert.Equal(("c", "LINE 0 0 1 1\n\"quoted\""), (cb.Name, cb.DrawCmd));
        }

        [Fact]
        public void OverlaySettingsGoToAStructAndBack()
        {
            var p = new CProjectorLayerSetting { Name = "cam", Url = "u", DBLayerName = "db1", VideoUrl = "rtsp://v", VFov = "45.5", FovLineColor = Color.FromArgb(0xFF, 0x11, 0x22, 0x33), Show = "1" };
            // The struct stores DBLayerName under "ID" and the type by name under "Type".
            VarStruct vs = p.ToStruct();
            Assert.Equal("db1", vs["ID"].GetString());
            Assert.Equal("OV_PROJECTOR", vs["Type"].GetString());
            var pb = new CProjectorLayerSetting();
            pb.FromStruct(vs);
            // HFov was never set and reads back as an empty string.
            Assert.Equal(("cam", "u", "db1", LAYER_TYPE.OV_PROJECTOR, "rtsp://v", "45.5", p.FovLineColor.ToArgb(), "1", ""),
                (pb.Name, pb.Url, pb.DBLayerName, pb.Type, pb.VideoUrl, pb.VFov, pb.FovLineColor.ToArgb(), pb.Show, pb.HFov));

            // Ditch and scene keep their EPSG as text; the type name decides the type read back.
            vs = new CDitchLayerSetting { Name = "d", EPSG = 3826 }.ToStruct();
            Assert.Equal("3826", vs["EPSG"].GetString());
            var sb = new CSceneLayerSetting();
            // A ditch struct read into a scene setting takes type OV_DITCH from the struct, and
            // EPSG is parsed from the text "3826".
            sb.FromStruct(vs);
            Assert.Equal(("d", 3826, LAYER_TYPE.OV_DITCH), (sb.Name, sb.EPSG, sb.Type));
        }
    }
}

/*
 * Tests that write KML in EPSG:4326 with CKMLFile and read it back with Utility.ParseKML, and that
 * write world files beside images. The constructor switches the current culture to de-DE; Dispose
 * restores it and deletes the temporary folder. xUnit builds a new instance for each test, so
 * every test gets its own folder. Shapes and point checks come from GeometryTests through the
 * static import.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;
using Xunit;
using static WelvaLin.Tests.GeometryTests;
using Utility = WelvaLin.Geometry.Utility;

namespace WelvaLin.Tests
{
    /// <summary>KML written in EPSG:4326 and read back, and world files for images.</summary>
    public sealed class KmlAndWorldFileTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("welvalin-geo-").FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the culture from
        /// before the switch.
        /// </summary>
        readonly CultureInfo culture = CultureInfo.CurrentCulture;

        /// <summary>Files are written and read under a culture with a decimal comma, and still hold decimal points.</summary>
        public KmlAndWorldFileTests() { CultureInfo.CurrentCulture = new CultureInfo("de-DE"); }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void KmlWrittenInWgs84IsReadBack()
        {
            // In EPSG:4326 no geodatabase, so no native engine, is needed.
            CKMLFile kml = new CKMLFile(null);
            // The schema has a string field and an integer field. The integer is written as type
            // "int".
            Assert.True(kml.Create(new[] { "name", "n" }, new[] { FIELD_TYPE.STRING, FIELD_TYPE.INTEGER }));
            // The document name is written with & escaped as &amp;.
            kml.Document["name"].Set("R & R");
            VarStruct elements = new VarStruct();
            elements["name"].Set("a<b & c");
            // The attribute values follow the schema order. The elements give the placemark its
            // escaped name element.
            Assert.True(kml.CreateEntity(new GeoPoint(121.5, 25.05, 10), 4326, new[] { "a&b", "1" }, "", elements));
            Assert.True(kml.CreateEntity(new GeoPolyline(new List<GeoPoint> { new GeoPoint(121, 25, 1), new GeoPoint(121.1, 25.1, 2), new GeoPoint(121.2, 25, 3) }), 4326, new[] { "line", "2" }, "", null));
            GeoPolygonSet area = new GeoPolygonSet(Rect(121, 25, 122, 26));
            area.Holes.Add(Rect(121.2, 25.2, 121.4, 25.4));
            Assert.True(kml.CreateEntity(area, 4326, new[] { "area", "3" }, "", null));
            // Each bound of a set becomes its own Polygon, with the holes inside it.
            GeoPolygonSet two = new GeoPolygonSet(Rect(121, 25, 121.5, 25.5));
            two.Bounds.Add(Rect(122, 25, 122.5, 25.5));
            two.Holes.Add(Rect(122.1, 25.1, 122.2, 25.2));
            Assert.True(kml.CreateEntity(two, 4326, new[] { "two", "4" }, "", null));
            // Attributes must match the schema.
            Assert.False(kml.CreateEntity(new GeoPoint(1, 1), 4326, new[] { "short" }, "", null));
            // The refused entity is not counted.
            Assert.Equal(4, kml.Count);
            string path = Path.Combine(folder, "out.kml");
            Assert.True(kml.Save(path));
            string text = File.ReadAllText(path);
            Assert.Contains("<SimpleField type=\"int\" name=\"n\">", text);
            Assert.Contains("<SimpleData name=\"name\">a&amp;b</SimpleData>", text);
            Assert.Contains("<name>a&lt;b &amp; c</name>", text);
            Assert.Contains("<name>R &amp; R</name>", text);

            List<object> read = Utility.ParseKML(path);
            // There are five results from four entities, because the two-bound set is read back as
            // two polygon sets.
            Assert.Equal(5, read.Count);
            GeoPoint point = Assert.IsType<GeoPoint>(read[0]);
            // The values come back exact although the culture uses a decimal comma.
            Assert.Equal(new[] { 121.5, 25.05, 10 }, new[] { point.x, point.y, point.z });
            GeoPolyline line = Assert.IsType<GeoPolyline>(read[1]);
            Assert.Equal(new[] { 1.0, 2, 3 }, line.Buffer.Select(p => p.z));
            Near(new GeoPoint(121.1, 25.1), line[1]);
            GeoPolygonSet back = Assert.IsType<GeoPolygonSet>(read[2]);
            Assert.Equal(5, back.Bounds.Single().Count);
            // 1 - 0.2 * 0.2 = 0.96. Of the two-bound set, the first part is a bare 0.5 x 0.5
            // square (0.25) and the second loses its 0.1 x 0.1 hole (0.24).
            Assert.Equal(0.96, back.GetArea(), 9);
            Assert.True(back.Include(new GeoPoint(121.1, 25.1)) && !back.Include(new GeoPoint(121.3, 25.3)));
            Assert.Equal(0.25, ((GeoPolygonSet)read[3]).GetArea(), 9);
            Assert.Equal(0.24, ((GeoPolygonSet)read[4]).GetArea(), 9);

            // A file never given a schema will not save. After Close no entity can be added.
            Assert.False(new CKMLFile(null).Save(Path.Combine(folder, "none.kml")));
            kml.Close();
            Assert.False(kml.CreateEntity(new GeoPoint(1, 1)));
        }

        [Fact]
        public void ParseKmlOfAMissingOrBrokenFileGivesWhatItRead()
        {
            Assert.Empty(Utility.ParseKML(Path.Combine(folder, "missing.kml")));
            string path = Path.Combine(folder, "broken.kml");
            // The second placemark's coordinates cannot be read, so only the first point comes
            // back.
            File.WriteAllText(path, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Placemark><Point><coordinates>1,2</coordinates></Point></Placemark>"
                + "<Placemark><Point><coordinates>x</coordinates></Point></Placemark></kml>");
            GeoPoint only = Assert.IsType<GeoPoint>(Assert.Single(Utility.ParseKML(path)));
            // With only two coordinates, z reads as 0.
            Assert.Equal(new[] { 1.0, 2, 0 }, new[] { only.x, only.y, only.z });

            // Longitude and latitude alone, and a polygon with two holes.
            File.WriteAllText(path, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Placemark><LineString><coordinates>0,0 3,0 3,4</coordinates></LineString></Placemark>"
                + "<Placemark><Polygon><outerBoundaryIs><LinearRing><coordinates>0,0 10,0 10,10 0,10 0,0</coordinates></LinearRing></outerBoundaryIs>"
                + "<innerBoundaryIs><LinearRing><coordinates>1,1 2,1 2,2 1,2 1,1</coordinates></LinearRing></innerBoundaryIs>"
                + "<innerBoundaryIs><LinearRing><coordinates>5,5 7,5 7,7 5,7 5,5</coordinates></LinearRing></innerBoundaryIs></Polygon></Placemark></kml>");
            List<object> read = Utility.ParseKML(path);
            // The path legs are 3 and 4 long, 7 in all. The polygon is 100 less holes of 1 and 4,
            // giving 95.
            Assert.Equal(7, Assert.IsType<GeoPolyline>(read[0]).Length, 9);
            Assert.Equal(95, Assert.IsType<GeoPolygonSet>(read[1]).GetArea(), 9);
        }

        [Fact]
        public void WorldFileIsWrittenBesideTheImage()
        {
            string image = Path.Combine(folder, "map.png");
            using (Bitmap bitmap = new Bitmap(200, 100))
                bitmap.Save(image, ImageFormat.Png);
            // Pixel width is 300 / 200 = 1.5. Pixel height is 500 / 100 = 5, written negative
            // because rows run down. The last two lines hold the top-left corner (1000.5, 2500),
            // with decimal points despite the culture.
            Assert.True(CRasterLayer.MakeGeoReference(image, new GeoBoundary(1000.5, 2000, 1300.5, 2500)));
            string[] lines = File.ReadAllLines(Path.Combine(folder, "map.pgw"));
            Assert.Equal(new[] { "1.5", "0", "0", "-5", "1000.5", "2500" }, lines);

            // Other kinds of image, or no image, get no world file.
            string bmp = Path.Combine(folder, "map.bmp");
            File.Copy(image, bmp);
            Assert.False(CRasterLayer.MakeGeoReference(bmp, new GeoBoundary(0, 0, 1, 1)));
            Assert.False(CRasterLayer.MakeGeoReference(Path.Combine(folder, "none.png"), new GeoBoundary(0, 0, 1, 1)));
            // Only the PNG got a world file, and nothing else was created.
            Assert.Equal(new[] { "map.bmp", "map.pgw", "map.png" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}

/*
 * Round-trip tests for VarStruct and VarArray through the binary blob and JSON forms. They also
 * cover JSON parsing of escapes, numbers and malformed text, culture-independent number output,
 * blob length checks and colour text conversion. One builder fills a struct with every value kind,
 * including a null, nested arrays and structs, geometry and a removed key. A shared checker then
 * reads it back, so blob and JSON are held to the same expectations.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using Xunit;

namespace WelvaLin.Tests
{
    public class SerializeTests
    {
        /// <summary>
        /// Reads the arguments in triples as x, y, z, so callers pass a count that is a multiple of
        /// three.
        /// </summary>
        static List<GeoPoint> Pts(params double[] xyz)
        {
            var list = new List<GeoPoint>();
            for (int i = 0; i < xyz.Length; i += 3)
                list.Add(new GeoPoint(xyz[i], xyz[i + 1], xyz[i + 2]));
            return list;
        }

        /// <summary>
        /// Outer ring: a 10 by 10 square at z = 1, listed without repeating its first point. Hole:
        /// a triangle inside it. The checker expects exactly these points back, so the open,
        /// unreversed listing must survive both forms.
        /// </summary>
        static GeoPolygonSet SquareWithHole()
        {
            var set = new GeoPolygonSet();
            set.Bounds.Add(new GeoPolygon(Pts(0, 0, 1, 10, 0, 1, 10, 10, 1, 0, 10, 1)));
            set.Holes.Add(new GeoPolygon(Pts(2, 2, 1, 4, 2, 1, 4, 4, 1)));
            return set;
        }

        static void AssertPoints(List<GeoPoint> expected, List<GeoPoint> actual)
        {
            // Compares coordinates as tuples with exact equality, so point order and count must
            // match and no tolerance applies.
            Assert.Equal(expected.Select(p => (p.x, p.y, p.z)), actual.Select(p => (p.x, p.y, p.z)));
        }

        static VarStruct EveryType()
        {
            var vs = new VarStruct();
            // Only reading the indexer is enough: the checker expects "none" present with a Null
            // type, so a read adds a missing key.
            var unused = vs["none"];
            vs["flag"].Set(true);
            vs["gone"].Set(1);
            vs["count"].Set(-7);
            vs["ratio"].Set(0.1);
            // Mixes non-ASCII characters, quotes, a backslash, a newline and a tab to exercise
            // escaping in both forms.
            vs["text"].Set("地號 \"A\\B\"\n\tend");
            vs["box"].Set(new GeoBoundary(120.5, 22.25, 121.75, 25.125));
            vs["spot"].Set(new GeoPoint(1.5, -2.5, 3.25));
            vs["road"].Set(new GeoPolyline(Pts(0, 0, 0, 3, 4, 0, 3, 4, 12)));
            vs["land"].Set(SquareWithHole());
            // Index 0 is never set and must come back as Null; index 3 holds a nested array whose
            // first element also stays Null.
            var arr = vs["list"].CreateArray(4);
            arr[1].Set("second");
            arr[2].CreateStruct()["k"].Set(9);
            arr[3].CreateArray(2)[1].Set(false);
            vs["inner"].CreateStruct()["deep"].Set(2.5);
            // Keys keep their order after a removal too.
            vs.Remove("gone");
            return vs;
        }

        static void AssertEveryType(VarStruct back)
        {
            // Keys are expected in insertion order, with "gone" absent after its removal.
            Assert.Equal(new[] { "none", "flag", "count", "ratio", "text", "box", "spot", "road", "land", "list", "inner" }, back.GetAllKeys());
            Assert.Equal(VarDataType.Null, back["none"].GetDataType());
            Assert.True(back["flag"].GetBool());
            Assert.Equal(-7, back["count"].GetInt32());
            // Exact equality on 0.1 requires both forms to keep the full double, including the
            // JSON text.
            Assert.Equal(0.1, back["ratio"].GetDouble());
            Assert.Equal("地號 \"A\\B\"\n\tend", back["text"].GetString());
            GeoBoundary box = back["box"].GetBoundary();
            Assert.Equal((120.5, 22.25, 121.75, 25.125), (box.west, box.south, box.east, box.north));
            GeoPoint spot = back["spot"].GetPoint();
            Assert.Equal((1.5, -2.5, 3.25), (spot.x, spot.y, spot.z));
            AssertPoints(Pts(0, 0, 0, 3, 4, 0, 3, 4, 12), back["road"].GetPolyline().Buffer);
            GeoPolygonSet land = back["land"].GetPolygon();
            Assert.Single(land.Bounds);
            Assert.Single(land.Holes);
            // JSON writes rings closed and the outer one reversed; reading undoes both.
            AssertPoints(SquareWithHole().Bounds[0].Buffer, land.Bounds[0].Buffer);
            AssertPoints(SquareWithHole().Holes[0].Buffer, land.Holes[0].Buffer);
            VarArray arr = back["list"].GetArray();
            Assert.Equal(4, arr.GetSize());
            Assert.Equal(VarDataType.Null, arr[0].GetDataType());
            Assert.Equal("second", arr[1].GetString());
            Assert.Equal(9, arr[2].GetStruct()["k"].GetInt32());
            Assert.Equal(new[] { VarDataType.Null, VarDataType.Boolean }, Enumerable.Range(0, 2).Select(i => arr[3].GetArray()[i].GetDataType()));
            Assert.Equal(2.5, back["inner"].GetStruct()["deep"].GetDouble());
        }

        [Fact]
        public void StructHoldingEveryDataTypeGoesToBlobAndBack()
        {
            var back = new VarStruct();
            // Read into a fresh struct so every key seen comes from the blob.
            back.FromBlob(EveryType().ToBlob());
            AssertEveryType(back);
        }

        [Fact]
        public void StructHoldingEveryDataTypeGoesToJsonAndBack()
        {
            var back = new VarStruct();
            back.FromJson(EveryType().ToJson());
            AssertEveryType(back);
        }

        [Fact]
        public void ArrayGoesToItsOwnBlobAndJsonAndBack()
        {
            var arr = new VarArray();
            // Fills indices 0 to 2. Assigning index 4 afterwards grows the array and leaves index
            // 3 Null; the last assignment brings the size to 7.
            arr.Set(new[] { 3, 1, 2 });
            arr[4].Set(new GeoPoint(5, 6, 7));
            // The comma in the value checks that it is not split as a separator.
            arr[5].CreateStruct()["name"].Set("x,y");
            arr[6].Set(new GeoBoundary(1, 2, 3, 4));

            // The same assertions run for both paths.
            foreach (bool viaJson in new[] { false, true })
            {
                var back = new VarArray();
                if (viaJson) back.FromJson(arr.ToJson()); else back.FromBlob(arr.ToBlob());
                Assert.Equal(7, back.GetSize());
                Assert.Equal(new[] { 3, 1, 2 }, Enumerable.Range(0, 3).Select(i => back[i].GetInt32()));
                Assert.Equal(VarDataType.Null, back[3].GetDataType());
                Assert.Equal((5.0, 6.0, 7.0), (back[4].GetPoint().x, back[4].GetPoint().y, back[4].GetPoint().z));
                Assert.Equal("x,y", back[5].GetStruct()["name"].GetString());
                Assert.Equal(4.0, back[6].GetBoundary().north);
            }
        }

        [Fact]
        public void JsonTextEscapesAndNumbersAreRead()
        {
            var vs = new VarStruct();
            vs.FromJson("{\"s\": \"q\\\"b\\\\n\\n\\t\\/\\u0041\\u00e9\", \"neg\": -12, \"exp\": 2.5e2, \"small\": 1E-3, \"t\": true, \"f\": FALSE, \"n\": null, \"a\": [1, 2.5, \"x\", [], {}]}");
            Assert.Equal("q\"b\\n\n\t/A\u00e9", vs["s"].GetString());
            // An integer literal stays Integer; 2.5e2 has an exponent and becomes Double 250.
            Assert.Equal(VarDataType.Integer, vs["neg"].GetDataType());
            Assert.Equal(-12, vs["neg"].GetInt32());
            Assert.Equal(VarDataType.Double, vs["exp"].GetDataType());
            Assert.Equal(250.0, vs["exp"].GetDouble());
            Assert.Equal(0.001, vs["small"].GetDouble());
            Assert.True(vs["t"].GetBool());
            // Upper-case FALSE is still read as a Boolean.
            Assert.Equal(VarDataType.Boolean, vs["f"].GetDataType());
            Assert.False(vs["f"].GetBool());
            Assert.Equal(VarDataType.Null, vs["n"].GetDataType());
            VarArray a = vs["a"].GetArray();
            Assert.Equal(new[] { VarDataType.Integer, VarDataType.Double, VarDataType.String, VarDataType.Array, VarDataType.Struct },
                Enumerable.Range(0, 5).Select(i => a[i].GetDataType()));
            Assert.Equal(0, a[3].GetArray().GetSize());
            Assert.Empty(a[4].GetStruct().GetAllKeys());
        }

        [Fact]
        public void KeysAndTextWithQuotesAndBackslashesSurviveJson()
        {
            var vs = new VarStruct();
            // Both the key and the value hold quotes and backslashes; the value adds carriage
            // return, form feed and backspace.
            vs["say \"hi\" \\ bye"].Set("C:\\dir\\\"file\"\r\n\f\b");
            vs["plain"].Set(1);
            var back = new VarStruct();
            back.FromJson(vs.ToJson());
            Assert.Equal(new[] { "say \"hi\" \\ bye", "plain" }, back.GetAllKeys());
            Assert.Equal("C:\\dir\\\"file\"\r\n\f\b", back["say \"hi\" \\ bye"].GetString());
        }

        [Fact]
        public void JsonNumbersUseADotWhateverTheCulture()
        {
            // The culture is process-wide for this thread, so it is restored in finally even when
            // an assertion fails.
            CultureInfo old = CultureInfo.CurrentCulture;
            try
            {
                // Swedish writes a decimal comma and a Unicode minus sign.
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
                var vs = new VarStruct();
                vs["d"].Set(-2.5);
                vs["i"].Set(-7);
                vs["p"].Set(new GeoPoint(0.5, 1.25, 0));
                string json = vs.ToJson();
                // The text must use an ASCII hyphen and a dot, whatever the culture writes.
                Assert.Contains("-2.5", json);
                Assert.Contains("-7", json);
                var back = new VarStruct();
                back.FromJson(json);
                Assert.Equal(-2.5, back["d"].GetDouble());
                Assert.Equal(-7, back["i"].GetInt32());
                Assert.Equal(1.25, back["p"].GetPoint().y);
            }
            finally
            {
                CultureInfo.CurrentCulture = old;
            }
        }

        [Theory]
        [InlineData("{\"a\": 1, \"b\": 2")]        // no closing brace
        [InlineData("{\"a\" 1}")]                  // no colon
        [InlineData("{\"a\": \"open}")]            // unterminated string
        [InlineData("{\"a\": 1 \"b\": 2}")]        // no comma
        [InlineData("{a: 1}")]                     // unquoted key
        [InlineData("{\"a\": [1, 2}")]             // array not closed
        public void MalformedJsonLeavesTheStructUnchanged(string json)
        {
            var vs = new VarStruct();
            vs["keep"].Set("me");
            // The call is not wrapped, so malformed input is expected to be rejected without an
            // exception.
            vs.FromJson(json);
            // The existing key survives, so a failed parse must not clear or partly fill the
            // struct.
            Assert.Equal(new[] { "keep" }, vs.GetAllKeys());
            Assert.Equal("me", vs["keep"].GetString());
        }

        [Fact]
        public void MalformedBlobThrowsBeforeAllocating()
        {
            // A string claiming two billion bytes in a blob of a few dozen.
            var bytes = new List<byte>();
            // The bytes follow the reader's layout for one entry: a leading int 1, the key's byte
            // length, its UTF-16 bytes, the String type code, then a claimed length of
            // 2,000,000,000 with no bytes after it.
            bytes.AddRange(System.BitConverter.GetBytes(1));
            byte[] key = Encoding.Unicode.GetBytes("k");
            bytes.AddRange(System.BitConverter.GetBytes(key.Length));
            bytes.AddRange(key);
            bytes.AddRange(System.BitConverter.GetBytes((int)VarDataType.String));
            bytes.AddRange(System.BitConverter.GetBytes(2000000000));
            // EndOfStreamException is expected, so the claimed length must be checked against the
            // bytes left before any buffer is made.
            Assert.Throws<System.IO.EndOfStreamException>(() => new VarStruct().FromBlob(bytes.ToArray()));
            // A cut blob runs out too.
            byte[] whole = EveryType().ToBlob();
            // Dropping the last 5 bytes cuts the final value short.
            Assert.Throws<System.IO.EndOfStreamException>(() => new VarStruct().FromBlob(whole.Take(whole.Length - 5).ToArray()));
        }

        [Fact]
        public void ColoursConvertBetweenTextAndArgb()
        {
            // Eight hex digits are read as alpha, red, green, blue.
            Color c = VarConverter.ToColor("#80FF0010");
            Assert.Equal((0x80, 0xFF, 0x00, 0x10), (c.A, c.R, c.G, c.B));
            Assert.Equal("#80FF0010", VarConverter.FromColor(c));
            // With six digits alpha defaults to FF, and writing always gives eight digits.
            c = VarConverter.ToColor("#0A0B0C");
            Assert.Equal((0xFF, 0x0A, 0x0B, 0x0C), (c.A, c.R, c.G, c.B));
            Assert.Equal("#FF0A0B0C", VarConverter.FromColor(c));
            // Wrong shapes give black; a bad hex pair stops at the channels read so far.
            Assert.Equal(Color.Black.ToArgb(), VarConverter.ToColor("FF0000").ToArgb());
            Assert.Equal(Color.Black.ToArgb(), VarConverter.ToColor("#FF00").ToArgb());
            // "12" sets red; "ZZ" fails, so green and blue stay 0 while alpha keeps FF.
            c = VarConverter.ToColor("#12ZZ34");
            Assert.Equal((0xFF, 0x12, 0, 0), (c.A, c.R, c.G, c.B));
        }
    }
}

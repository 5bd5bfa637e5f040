/*
 * Converts in both directions between the parsed JSON tree and the VarArray/VarStruct/VarValue
 * model. Reading starts in ToArray or ToStruct. Each walks a JSON container, switches on each
 * element's JSON type and stores scalars straight into VarValue slots. Nested arrays and plain
 * objects are handled by recursion, and objects whose "type" string names a known geometry go to
 * the geometry parsers. Writing starts in ToJsonArray(VarArray) or ToJsonObject(VarStruct, names),
 * which switch on each VarValue's stored data type and recurse the other way. The geometry helpers
 * here each create a fresh geometry object and leave the field work to Utility.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WelvaLin.Geometry;
using WelvaLin.Json;


namespace WelvaLin.Serialize
{
    /// <summary>
    /// Holds no fields of its own; every helper is static and works through its arguments and the
    /// Utility calls it makes.
    /// </summary>
    static class VarUtility
    {
        /// <summary>
        /// Parse [xmin, ymin, xmax, ymax] to GeoBoundary
        /// </summary>
        public static GeoBoundary ToBoundary(JsonArray jArray)
        {
            // A new boundary is created on every call and filled by Utility from the array, so
            // each caller gets its own object rather than a shared one.
            GeoBoundary boundary = new GeoBoundary();
            Utility.ToBoundary(jArray, boundary);
            return boundary;
        }

        /// <summary>
        /// Parses GeoBoundary JSON object
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns></returns>
        public static GeoBoundary ToBoundary(JsonObject jObject)
        {
            // Same pattern as the array form, but Utility reads the values from a JSON object;
            // this is the form ToArray and ToStruct use for "Boundary" objects.
            GeoBoundary boundary = new GeoBoundary();
            Utility.ToBoundary(jObject, boundary);
            return boundary;
        }

        /// <summary>
        /// Parse [x, y, Optional z] to GeoPoint
        /// </summary>
        public static GeoPoint ToPoint(JsonArray jArray)
        {
            // Produces a new point filled by Utility from the coordinate array.
            GeoPoint point = new GeoPoint();
            Utility.ToPoint(jArray, point);
            return point;
        }

        /// <summary>
        /// Parses GeoPoint JSON object
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns></returns>
        public static GeoPoint ToPoint(JsonObject jObject)
        {
            // ToArray and ToStruct call this for both the "Point" and "Point Z" tags; the same
            // call serves both, so nothing here tells the Z variant apart.
            GeoPoint point = new GeoPoint();
            Utility.ToPoint(jObject, point);
            return point;
        }

        /// <summary>
        /// Parse [[x, y, Optional z] , ...] to GeoPoints
        /// </summary>
        public static void ToPoints(JsonArray jArray, List<GeoPoint> points, bool close)
        {
            // Clearing first means the list holds only the points parsed from this array, even
            // when a reused list is passed in; the close flag goes to Utility unchanged.
            points.Clear();
            Utility.ToPoints(jArray, points, close);
        }

        /// <summary>
        /// Prases a JSON object to polyline
        /// </summary>
        /// <returns>GeoPolyline object</returns>
        public static GeoPolyline ToPolyline(JsonObject jObject)
        {
            // Serves both the "LineString" and "LineString Z" tags, returning a fresh polyline on
            // each call.
            GeoPolyline polyline = new GeoPolyline();
            Utility.ToPolyline(jObject, polyline);
            return polyline;
        }

        /// <summary>
        /// Parse [[x, y, Optional z] , ...] to a polygon
        /// </summary>
        public static GeoPolygon ToPolygon(JsonArray jArray)
        {
            // Returns a single GeoPolygon, unlike ToPolygonSet; ToArray and ToStruct call
            // ToPolygonSet instead and store polygons as polygon sets.
            GeoPolygon polygon = new GeoPolygon();
            Utility.ToPolygon(jArray, polygon);
            return polygon;
        }

        /// <summary>
        /// Prases a JSON object to a polygon set
        /// </summary>
        /// <returns>GeoPolygon set object</returns>
        public static GeoPolygonSet ToPolygonSet(JsonObject jObject)
        {
            // Every polygon tag that ToArray and ToStruct recognise ("Polygon", "Polygon Z",
            // "MultiPolygon", "MultiPolygon Z") goes through here. Single polygons and
            // multipolygons therefore both end up as a GeoPolygonSet under the Polygon data type.
            GeoPolygonSet polyset = new GeoPolygonSet();
            Utility.ToPolygonSet(jObject, polyset);
            return polyset;
        }

        /// <summary>
        /// Parse JsonArray to VarArray
        /// </summary>
        /// <param name="jArray"></param>
        /// <param name="vArray"></param>
        public static void ToArray(JsonArray jArray, VarArray vArray)
        {
            // Sizing first makes vArray exactly as long as the JSON array, so JSON element i
            // always lands in slot i. Surplus existing slots are dropped, kept slots stay as they
            // were, and new slots start as null VarValues. Example: a 5-slot array read from a
            // 3-element JSON array keeps slots 0 to 2 and discards 3 and 4.
            var count = jArray.GetCount();
            vArray.SetSize(count);
            for(int i = 0; i < count; i++)
            {
                var jValue = jArray.Get(i);
                var jType = jValue.GetJsonType();

                switch (jType)
                {
                    // A JSON null writes nothing, so the slot keeps what SetSize left there, which
                    // is a null value for a newly added slot.
                    case JsonType.Null:
                        continue;
                    case JsonType.Boolean:
                        vArray[i].Set(((JsonBool)jValue).ToBool());
                        continue;
                    // The JSON number's own classification decides the stored type. An integer
                    // number is stored through ToInt32, and a double as Double. Any other number
                    // kind leaves the slot untouched.
                    case JsonType.Number:
                        var jNum = (JsonNumber)jValue;
                        switch(jNum.GetNumType())
                        {
                            case JsonNumberType.Integer:
                                vArray[i].Set(jNum.ToInt32());
                                continue;
                            case JsonNumberType.Double:
                                vArray[i].Set(jNum.ToDouble());
                                continue;
                            default:
                                continue;
                        }
                    case JsonType.String:
                        vArray[i].Set(((JsonString)jValue).ToString());
                        continue;
                    // CreateArray(0) installs a new empty array in slot i and returns it. The
                    // recursive call then sizes and fills that same instance, so nesting in the
                    // result mirrors the JSON.
                    case JsonType.Array:
                        var vA = vArray[i].CreateArray(0);
                        ToArray((JsonArray)jValue, vA);
                        continue;
                    case JsonType.Object:
                        // type check
                        var jObject = (JsonObject)jValue;
                        // Only a "type" member that is a JSON string counts. If the member is
                        // missing or of another JSON type, the as-cast yields null and the object
                        // is stored as a plain struct.
                        var jType2 = jObject.Find("type") as JsonString;
                        if (jType2 != null)
                        {
                            // If parsing a tagged geometry throws, the catch below stores the same
                            // object as a plain struct instead, and the loop carries on with the
                            // next element.
                            try
                            {
                                var strType = jType2.ToString();
                                switch (strType)
                                {
                                    // Tags are compared as exact, case-sensitive strings; for
                                    // example "point" does not match "Point" and falls to the
                                    // default struct branch.
                                    case "Boundary":
                                        var boundary = ToBoundary(jObject);
                                        if (boundary != null) vArray[i].Set(boundary);
                                        continue;
                                    case "Point":
                                        var point = ToPoint(jObject);
                                        if (point != null) vArray[i].Set(point);
                                        continue;
                                    // Each Z variant reuses the same parser call as its plain
                                    // counterpart.
                                    case "Point Z":
                                        var pointz = ToPoint(jObject);
                                        if (pointz != null) vArray[i].Set(pointz);
                                        continue;
                                    case "LineString":
                                        var polyline = ToPolyline(jObject);
                                        if (polyline != null) vArray[i].Set(polyline);
                                        continue;
                                    case "LineString Z":
                                        var polylinez = ToPolyline(jObject);
                                        if (polylinez != null) vArray[i].Set(polylinez);
                                        continue;
                                    case "Polygon":
                                        var polygon = ToPolygonSet(jObject);
                                        if (polygon != null) vArray[i].Set(polygon);
                                        continue;
                                    case "Polygon Z":
                                        var polygonz = ToPolygonSet(jObject);
                                        if (polygonz != null) vArray[i].Set(polygonz);
                                        continue;
                                    case "MultiPolygon":
                                        var multipolygon = ToPolygonSet(jObject);
                                        if (multipolygon != null) vArray[i].Set(multipolygon);
                                        continue;
                                    case "MultiPolygon Z":
                                        var multipolygonz = ToPolygonSet(jObject);
                                        if (multipolygonz != null) vArray[i].Set(multipolygonz);
                                        continue;
                                    // An unrecognised tag is not treated as an error. The object,
                                    // including its "type" member, is copied into a new VarStruct
                                    // and stored, so unknown tagged objects survive as structs.
                                    default:
                                        var vS = new VarStruct();
                                        ToStruct((JsonObject)jValue, vS);
                                        vArray[i].Set(vS);
                                        continue;
                                }
                            }
                            catch(Exception) // exception case
                            {
                                // The slot is only written here, because the failed parse threw
                                // before its own Set call ran; the struct is rebuilt from the
                                // whole JSON object.
                                var vS = new VarStruct();
                                ToStruct((JsonObject)jValue, vS);
                                vArray[i].Set(vS);
                            }
                        }
                        else
                        {
                            var vS = new VarStruct();
                            ToStruct((JsonObject)jValue, vS);
                            vArray[i].Set(vS);
                        }
                        continue;
                    // Any JSON type not listed above is skipped, leaving the slot as SetSize left
                    // it.
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Parse JsonObject to VarStruct
        /// </summary>
        /// <param name="jObject"></param>
        /// <param name="vStruct"></param>
        public static void ToStruct(JsonObject jObject, VarStruct vStruct)
        {
            // Keys are processed in the order GetAllKeys returns them. Each member is written
            // through the struct's indexer under the same key name.
            var keys = jObject.GetAllKeys();
            for(int i = 0;i < keys.Count;i++)
            {
                var jKey = keys[i];
                var jValue = jObject.Find(keys[i]);
                var jType = jValue.GetJsonType();

                switch (jType)
                {
                    // A JSON null only reads vStruct[jKey] and sets nothing; the only effect is
                    // whatever that indexer access does, and the result is discarded.
                    case JsonType.Null:
                        var dummy = vStruct[jKey];
                        continue;
                    case JsonType.Boolean:
                        vStruct[jKey].Set(((JsonBool)jValue).ToBool());
                        continue;
                    // Same number rule as ToArray: integer numbers go through ToInt32, doubles are
                    // stored as Double, and other number kinds are skipped.
                    case JsonType.Number:
                        var jNum = (JsonNumber)jValue;
                        switch (jNum.GetNumType())
                        {
                            case JsonNumberType.Integer:
                                vStruct[jKey].Set(jNum.ToInt32());
                                continue;
                            case JsonNumberType.Double:
                                vStruct[jKey].Set(jNum.ToDouble());
                                continue;
                            default:
                                continue;
                        }
                    case JsonType.String:
                        vStruct[jKey].Set(((JsonString)jValue).ToString());
                        continue;
                    // As in ToArray, the empty array is attached to the member first, and the
                    // recursive call then fills it.
                    case JsonType.Array:
                        var vA = vStruct[jKey].CreateArray(0);
                        ToArray((JsonArray)jValue, vA);
                        continue;
                    case JsonType.Object:
                        // type check
                        var jObject2 = (JsonObject)jValue;
                        // The tag dispatch below mirrors ToArray exactly, writing the result to
                        // the member named jKey instead of to an array slot.
                        var jType2 = jObject2.Find("type") as JsonString;
                        if (jType2 != null)
                        {
                            try
                            {
                                var strType = jType2.ToString();
                                switch (strType)
                                {
                                    // keys[i] and jKey are the same string, so this branch writes
                                    // to the same member as the others.
                                    case "Boundary":
                                        var boundary = ToBoundary(jObject2);
                                        if (boundary != null) vStruct[keys[i]].Set(boundary);
                                        continue;
                                    case "Point":
                                        var point = ToPoint(jObject2);
                                        if (point != null) vStruct[jKey].Set(point);
                                        continue;
                                    case "Point Z":
                                        var pointz = ToPoint(jObject2);
                                        if (pointz != null) vStruct[jKey].Set(pointz);
                                        continue;
                                    case "LineString":
                                        var polyline = ToPolyline(jObject2);
                                        if (polyline != null) vStruct[jKey].Set(polyline);
                                        continue;
                                    case "LineString Z":
                                        var polylinez = ToPolyline(jObject2);
                                        if (polylinez != null) vStruct[jKey].Set(polylinez);
                                        continue;
                                    case "Polygon":
                                        var polygon = ToPolygonSet(jObject2);
                                        if (polygon != null) vStruct[jKey].Set(polygon);
                                        continue;
                                    case "Polygon Z":
                                        var polygonz = ToPolygonSet(jObject2);
                                        if (polygonz != null) vStruct[jKey].Set(polygonz);
                                        continue;
                                    case "MultiPolygon":
                                        var multipolygon = ToPolygonSet(jObject2);
                                        if (multipolygon != null) vStruct[jKey].Set(multipolygon);
                                        continue;
                                    case "MultiPolygon Z":
                                        var multipolygonz = ToPolygonSet(jObject2);
                                        if (multipolygonz != null) vStruct[jKey].Set(multipolygonz);
                                        continue;
                                    // Unrecognised tags recurse into ToStruct, so nested plain
                                    // objects become nested VarStructs at any depth.
                                    default:
                                        var vS = new VarStruct();
                                        ToStruct((JsonObject)jValue, vS);
                                        vStruct[jKey].Set(vS);
                                        continue;
                                }
                            }
                            catch (Exception) // exception case
                            {
                                // On an exception, the whole object becomes a plain struct under
                                // the same key, as in ToArray.
                                var vS = new VarStruct();
                                ToStruct((JsonObject)jValue, vS);
                                vStruct[jKey].Set(vS);
                            }
                        }
                        else
                        {
                            var vS = new VarStruct();
                            ToStruct((JsonObject)jValue, vS);
                            vStruct[jKey].Set(vS);
                        }
                        continue;
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Convert boundary to JsonArray as [xmin, ymin, xmax, ymax]
        /// </summary>
        /// <param name="boundary">boundary</param>
        /// <returns>JsonArray object</returns>
        public static JsonArray ToJsonArray(GeoBoundary boundary)
        {
            return Utility.ToJsonArray(boundary);
        }

        /// <summary>
        /// Convert point to JsonArray as [x, y] or [x, y, z]
        /// </summary>
        /// <param name="point">point</param>
        /// <returns>JsonArray object</returns>
        public static JsonArray ToJsonArray(GeoPoint point)
        {
            return Utility.ToJsonArray(point, true);
        }

        /// <summary>
        /// Convert point array to JsonArray as [[x, y], ...] or [[x, y, z], ...]
        /// </summary>
        /// <param name="points">point list</param>
        /// <param name="close">Define last point as loop closing point (Typically for polygon)</param>
        /// <returns>JsonArray object</returns>
        public static JsonArray ToJsonArray(List<GeoPoint> points, bool close)
        {
            // Passes the caller's close flag on, together with a fixed true flag, to Utility.
            return Utility.ToJsonArray(points, close, true);
        }

        /// <summary>
        /// Convert VarArray to JsonArray
        /// </summary>
        public static JsonArray ToJsonArray(VarArray aArray)
        {
            // Every element is emitted, null ones as JsonNull, so the JSON array keeps the
            // VarArray's length and positions. Read back through ToArray, each value returns to
            // its index.
            var jArray = new JsonArray();
            for(int i = 0; i < aArray.GetSize(); i++)
            {
                // i always stays below GetSize, so the indexer's grow-on-read path is never taken
                // here.
                var value = aArray[i];
                var vType = value.GetDataType();

                switch (vType)
                {
                    case VarDataType.Null:
                        jArray.Add(new JsonNull());
                        continue;
                    case VarDataType.Boolean:
                        jArray.Add(new JsonBool(value.GetBool()));
                        continue;
                    // The int is widened to Int64 for the JsonNumber constructor without changing
                    // its value; for example, 42 stays 42.
                    case VarDataType.Integer:
                        jArray.Add(new JsonNumber((Int64)(value.GetInt32())));
                        continue;
                    // Only finite doubles reach this branch, because VarValue.Set(double) stores
                    // NaN and infinities as Null instead.
                    case VarDataType.Double:
                        jArray.Add(new JsonNumber(value.GetDouble()));
                        continue;
                    case VarDataType.String:
                        jArray.Add(new JsonString(value.GetString()));
                        continue;
                    // Geometry values are written as JSON objects through the ToJsonObject
                    // overloads, not as coordinate arrays.
                    case VarDataType.Boundary:
                        jArray.Add(ToJsonObject(value.GetBoundary()));
                        continue;
                    case VarDataType.Point:
                        jArray.Add(ToJsonObject(value.GetPoint()));
                        continue;
                    case VarDataType.Polyline:
                        jArray.Add(ToJsonObject(value.GetPolyline()));
                        continue;
                    // The Polygon data type holds a GeoPolygonSet, so it is written with the
                    // polygon-set overload.
                    case VarDataType.Polygon:
                        jArray.Add(ToJsonObject(value.GetPolygon()));
                        continue;
                    case VarDataType.Array:
                        var vA = value.GetArray();
                        jArray.Add(ToJsonArray(vA));
                        continue;
                    // A nested struct is exported with all of its own keys; only a direct call to
                    // ToJsonObject lets the caller choose names.
                    case VarDataType.Struct:
                        var vS = value.GetStruct();
                        jArray.Add(ToJsonObject(vS, vS.GetAllKeys()));
                        continue;
                    // A data type with no case here adds nothing, which shortens the JSON array
                    // and shifts later elements down by one. Example: [Integer 1, unlisted,
                    // Integer 2] becomes [1, 2].
                    default:
                        continue;
                }
            }

            return jArray;
        }

        /// <summary>
        /// Convert boundary to JSON object as {xmax:.., xmin:.., ymax:..., ymin:...}
        /// </summary>
        /// <returns>JSON object</returns>
        public static JsonObject ToJsonObject(GeoBoundary boundary)
        {
            return Utility.ToJsonObject(boundary);
        }

        /// <summary>
        /// Convert point to JSON object as {x:.., y:.., z:...}
        /// </summary>
        /// <returns>JSON object</returns>
        public static JsonObject ToJsonObject(GeoPoint point)
        {
            return Utility.ToJsonObject(point, true);
        }

        /// <summary>
        /// Convert polyline to JSON object as {z: .., points: .., type:..}
        /// </summary>
        /// <returns>JSON object</returns>
        public static JsonObject ToJsonObject(GeoPolyline polyline)
        {
            return Utility.ToJsonObject(polyline, true);
        }

        /// <summary>
        /// Convert polygon set to JSON object as {z: .., parts: .., type:..}
        /// </summary>
        /// <param name="polygonSet">polygon set</param>
        /// <returns>JSON object</returns>
        public static JsonObject ToJsonObject(GeoPolygonSet polygonSet)
        {
            return Utility.ToJsonObject(polygonSet, true);
        }

        /// <summary>
        /// Convert VarStruct to JsonObject
        /// </summary>
        public static JsonObject ToJsonObject(VarStruct vStruct, string[] names)
        {
            // Only names in the array are exported, in array order, so the caller controls which
            // members appear and in what sequence.
            var jObject = new JsonObject();
            for(int i = 0; i < names.Length; i++)
            {
                var value = vStruct[names[i]];
                var vType = value.GetDataType();

                switch (vType)
                {
                    // Null members are written as explicit JSON nulls rather than left out, so the
                    // key still appears in the output.
                    case VarDataType.Null:
                        jObject.Set(names[i], new JsonNull());
                        continue;
                    case VarDataType.Boolean:
                        jObject.Set(names[i], new JsonBool(value.GetBool()));
                        continue;
                    // Same widening to Int64 as in ToJsonArray.
                    case VarDataType.Integer:
                        jObject.Set(names[i], new JsonNumber((Int64)(value.GetInt32())));
                        continue;
                    case VarDataType.Double:
                        jObject.Set(names[i], new JsonNumber(value.GetDouble()));
                        continue;
                    case VarDataType.String:
                        jObject.Set(names[i], new JsonString(value.GetString()));
                        continue;
                    case VarDataType.Boundary:
                        jObject.Set(names[i], ToJsonObject(value.GetBoundary()));
                        continue;
                    case VarDataType.Point:
                        jObject.Set(names[i], ToJsonObject(value.GetPoint()));
                        continue;
                    case VarDataType.Polyline:
                        jObject.Set(names[i], ToJsonObject(value.GetPolyline()));
                        continue;
                    case VarDataType.Polygon:
                        jObject.Set(names[i], ToJsonObject(value.GetPolygon()));
                        continue;
                    case VarDataType.Array:
                        var vA = value.GetArray();
                        jObject.Set(names[i], ToJsonArray(vA));
                        continue;
                    case VarDataType.Struct:
                        var vS = value.GetStruct();
                        // The recursion uses the nested struct's full key list, so only the
                        // outermost call can filter members.
                        jObject.Set(names[i], ToJsonObject(vS, vS.GetAllKeys()));
                        continue;
                    default:
                        continue;
                }
            }

            return jObject;
        }
    }
}

/*
 * Gathers static geometry helpers that the other geometry types call: a tolerance that can be
 * overridden per thread, angle folding and degree/radian conversion, list copy and append for the
 * Geo* collections, ring orientation and polyline simplification, segment touch points, GeoJSON
 * reading and writing, label placement for polygon sets, KML parsing and an adjacency check
 * between two polygon layers. GeoJSON reading runs from a string through a parsed JsonObject down
 * to a JsonArray, and writing runs the other way from ToJsonArray through ToJsonObject to
 * ToGeoJson. Outer rings are reversed on reading and reversed again on writing, so a set that is
 * read and then written keeps its ring point order. The only shared mutable state is ErrorRange
 * and the lock-guarded per-thread map behind ThreadErrorRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// 通用的幾何處理物件
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Conversion factors: PI_DIV_180 turns degrees into radians and _180_DIV_PI turns radians
        /// into degrees, while RAD_to_RAD folds angles with PI and PI_TIME_2.
        /// </summary>
        private const double PI = 3.141592654;
        private const double PI_TIME_2 = 6.283185307179586;
        private const double PI_DIV_180 = 0.017453292519943295;
        private const double _180_DIV_PI = 57.29577951308232;
        /// <summary>
        /// 浮動容錯距離。
        /// <para>在此數值內，我們都認為是同一個值</para>
        /// </summary>
        public static double ErrorRange = 0.00001;

        /// <summary>
        /// Maps a thread's ManagedThreadId to its own tolerance. ThreadErrorRange and
        /// ClearThreadErrorRange lock on this dictionary for every read and write, because
        /// Dictionary does not support concurrent writers. An entry stays until
        /// ClearThreadErrorRange runs on that same thread.
        /// </summary>
        internal static Dictionary<int, double> ThreadErrorRangeMap = new Dictionary<int, double>();

        /// <summary>
        /// 多執行緒專用的ErrorRange
        /// </summary>
        public static double ThreadErrorRange
        {
            get
            {
                double ret;
                lock (ThreadErrorRangeMap)
                {
                    // A thread with no entry gets the global ErrorRange, so changing ErrorRange
                    // still affects every thread that never set its own value.
                    if (ThreadErrorRangeMap.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out ret) == false)
                        ret = ErrorRange;
                }
                return ret;
            }
            set
            {
                // Negative values are ignored and leave any earlier per-thread value in place.
                if (value >= 0)
                {
                    lock (ThreadErrorRangeMap)
                    {
                        // Removing first lets Add replace an existing entry; Add alone would throw
                        // on a key already present.
                        if (ThreadErrorRangeMap.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId))
                            ThreadErrorRangeMap.Remove(System.Threading.Thread.CurrentThread.ManagedThreadId);
                        ThreadErrorRangeMap.Add(System.Threading.Thread.CurrentThread.ManagedThreadId, value);
                    }
                }
            }
        }
        /// <summary>
        /// Drops the calling thread's override so ThreadErrorRange falls back to ErrorRange again;
        /// with no entry for the thread it does nothing.
        /// </summary>
        public static void ClearThreadErrorRange()
        {
            lock (ThreadErrorRangeMap)
            {
                if (ThreadErrorRangeMap.ContainsKey(System.Threading.Thread.CurrentThread.ManagedThreadId))
                    ThreadErrorRangeMap.Remove(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }
        /// <summary>
        /// 取小數及整數
        /// </summary>
        /// <param name="val"></param>
        /// <param name="integer">整數位</param>
        /// <returns></returns>
        /// <remarks>
        /// 2008/07/28：overload 一個使用 out 參數的版本提供給 IModPointAdjust 使用
        /// 2008/11/14：改回只有一個版本，保特一致性，需要整數直接用 (int) XXX 取得就行了
        /// </remarks>
        public static double Modf(double val, ref double integer)
        {
            // The cast truncates toward zero, so 3.7 gives integer 3 and returns about 0.7, while
            // -3.7 gives -3 and returns about -0.7; the fraction carries the sign of val.
            integer = (int)val;
            return (val - integer);
        }


        public static int ChangeToInt(double value)
        {
            double integer = 0;
            // Rounds half up for non-negative input: 2.5 gives 3 and 2.4 gives 2. A negative value
            // has a negative fraction that never reaches 0.5, so -2.7 gives -2.
            if (Modf(value, ref integer) >= 0.5)
                integer += 1;
            return (int)integer;
        }

        /// <summary>
        /// 向量的內積
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static double DotProduct(GeoPoint p1, GeoPoint p2)
        {
            // Uses only x and y, so any z component is ignored.
            return p1.x * p2.x + p1.y * p2.y;
        }

        /// <summary>
        /// 將弧度轉換為 2*PI 內
        /// </summary>
        /// <param name="rad"></param>
        /// <returns></returns>
        public static double RAD_to_RAD(double rad)
        {
            // Angles beyond one full turn first drop their whole turns in one step, so a large
            // input needs few loop passes afterwards; 7 has multiple 1 and becomes about 0.717.
            if ((rad > PI_TIME_2) ||
                (rad < -PI_TIME_2))
            {
                // 弧度超過的 2PI 的倍數，先用整個版本處理掉，再轉到小於 2PI
                long multiple = (long)(rad / PI_TIME_2);
                rad -= (multiple * PI_TIME_2);
            }
            // The loops then bring the result into -PI..PI; a value between PI and 2*PI, such as
            // 4, becomes about -2.283.
            while (rad > PI)
                rad -= PI_TIME_2;
            while (rad < -PI)
                rad += PI_TIME_2;
            return rad;
        }

        /// <summary>
        /// 將弧度轉換為角度，範圍會在 -180 ~ 180 之內。
        /// </summary>
        /// <param name="rad"></param>
        /// <returns></returns>
        public static double RAD_to_DEG(double rad)
        {
            // Folding into -PI..PI first is what keeps the degree result within -180..180: 7
            // radians becomes about 0.717 radians and then about 41.07 degrees.
            rad = RAD_to_RAD(rad);
            // 提出負號，轉換後再還原
            double inv = 1;
            // The sign is split off and restored after scaling, which gives the same product as
            // multiplying the signed value directly.
            if (rad < 0)
            {
                rad = Math.Abs(rad);
                inv = -1;
            }
            rad = rad * _180_DIV_PI;
            rad *= inv;
            return rad;
        }

        /// <summary>
        /// 將角度轉換為弧度，弧度範圍會在 -PI ~ PI 內。
        /// </summary>
        /// <param name="rad"></param>
        /// <returns></returns>
        public static double DEG_to_RAD(double rad)
        {
            // The parameter rad holds degrees here. It is folded into -180..180 first, so 370
            // becomes 10 and the result is about 0.1745.
            rad = DEG_to_DEG(rad);
            // 提出負號，轉換後再還原
            double inv = 1;
            if (rad < 0)
            {
                rad = Math.Abs(rad);
                inv = -1;
            }
            return (inv * rad * PI_DIV_180);
        }

        /// <summary>
        /// 將角度限制在 -180 ~ 180 之內。
        /// </summary>
        /// <param name="rad"></param>
        /// <returns></returns>
        public static double DEG_to_DEG(double rad)
        {
            // Same folding as RAD_to_RAD, done in degrees: 730 drops two whole turns and becomes
            // 10.
            if ((rad > 360) ||
                (rad < -360))
            {
                // 弧度超過的 2PI 的倍數，先用整個版本處理掉，再轉到小於 2PI
                long multiple = (long)(rad / 360);
                rad -= (multiple * 360);
            }
            // An exact 180 or -180 is left as it is, so both ends of the range can be returned:
            // 540 becomes 180, while -190 is lifted to 170.
            while (rad > 180)
                rad -= 360;
            while (rad < -180)
                rad += 360;
            return rad;
        }


        /// <summary>
        /// Copy list(delete old item).
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="sour"></param>
        /// <returns>dest.Count</returns>
        internal static int Copy(List<GeoPoint> dest, List<GeoPoint> sour)
        {
            // dest is cleared before sour is read, so dest and sour must be different lists;
            // passing the same list leaves it empty.
            dest.Clear();
            if (sour.Count > 0)
            {
                // dest receives newly constructed GeoPoint objects built from the source items
                // rather than the source references.
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPoint(sour[i]));
            }
            return dest.Count;
        }

        /// <summary>
        /// Append list.
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="sour"></param>
        /// <returns>dest.Count</returns>
        internal static int Append(List<GeoPoint> dest, List<GeoPoint> sour)
        {
            // Unlike Copy, items already in dest are kept and the new ones go after them; the
            // return value is the combined count.
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPoint(sour[i]));
            }
            return dest.Count;
        }
        /// <summary>
        /// The GeoPolyline, GeoPolygon and GeoPolygonSet overloads follow the same pattern as the
        /// GeoPoint pair, constructing each added item from its source item through that type's
        /// constructor.
        /// </summary>
        internal static int Copy(List<GeoPolyline> dest, List<GeoPolyline> sour)
        {
            dest.Clear();
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPolyline(sour[i]));
            }
            return dest.Count;
        }
        internal static int Append(List<GeoPolyline> dest, List<GeoPolyline> sour)
        {
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPolyline(sour[i]));
            }
            return dest.Count;
        }
        internal static int Copy(List<GeoPolygon> dest, List<GeoPolygon> sour)
        {
            dest.Clear();
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPolygon(sour[i]));
            }
            return dest.Count;
        }
        internal static int Append(List<GeoPolygon> dest, List<GeoPolygon> sour)
        {
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPolygon(sour[i]));
            }
            return dest.Count;
        }
        internal static int Copy(List<GeoPolygonSet> dest, List<GeoPolygonSet> sour)
        {
            dest.Clear();
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPolygonSet(sour[i]));
            }
            return dest.Count;
        }
        internal static int Append(List<GeoPolygonSet> dest, List<GeoPolygonSet> sour)
        {
            if (sour.Count > 0)
            {
                for (int i = 0; i < sour.Count; i++)
                    dest.Add(new GeoPolygonSet(sour[i]));
            }
            return dest.Count;
        }

        /// <summary>
        /// 檢查是否為時針方向的多邊形
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static bool IsClockwise(List<GeoPoint> buffer)
        {
            // Fewer than three points cannot enclose an area, so they are reported as not
            // clockwise.
            if (buffer.Count < 3)
                return false;
            double sum = 0;
            for (int i = 0; i < buffer.Count; i++)
            {
                // The modulo wraps the last point to the first, so the closing edge is included
                // without a repeated point in the list.
                int next = (i + 1) % buffer.Count;
                sum += ((buffer[i].x * buffer[next].y) - (buffer[next].x * buffer[i].y));
            }
            // The sum is the shoelace formula, twice the signed area, and it is negative for
            // clockwise order with y pointing up. For (0,0),(0,1),(1,1),(1,0) the terms are 0, -1,
            // -1 and 0, so the sum is -2 and the result is true. Collinear points sum to 0 and
            // return false.
            return (sum < 0);
        }

        /// <summary>
        /// 依指定之容錯值將連成多線段要素以最少點數表徵。
        /// </summary>
        /// <param name="maxErr"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        internal static int Simplify(double maxErr, List<GeoPoint> buffer, List<GeoPolyline> dontCutPolylines = null)
        {
            // Greedy reduction: from a kept point, the chord is stretched to later points as long
            // as every point in between stays within maxErr of it and, when dontCutPolylines is
            // given, none of those polylines crosses the chord. The last point that still passed
            // is kept and becomes the new start. Lists of two or fewer points are returned
            // unchanged, and the first and last points are always kept.
            if (buffer.Count > 2)
            {
                List<GeoPoint> temp = new List<GeoPoint>();
                int curt = 0;
                int next, i;
                bool bflag;
                GeoLine gline = new GeoLine();
                // Add first point.
                temp.Add(new GeoPoint(buffer[curt]));
                // Example with maxErr 0.01 on (0,0),(1,0.000001),(2,0),(3,5): the chord to (2,0)
                // passes, the chord to (3,5) lies about 0.86 from the second point and fails, so
                // (2,0) is kept. From there the run reaches the end, (3,5) is kept, and three
                // points remain.
                while (curt < buffer.Count - 1)
                {
                    next = curt;
                    bflag = true;
                    do
                    {
                        next++;
                        // Running past the end leaves the do loop with bflag still true, and the
                        // point added below is then the last point of the list.
                        if (next >= buffer.Count)
                            break;
                        // A directly adjacent point needs no test, because no point lies between
                        // it and curt that could stray from the chord.
                        if (next != curt + 1)
                        {
                            gline.From.CopyFrom(buffer[curt]);
                            gline.To.CopyFrom(buffer[next]);
                            // Check distance
                            for (i = curt + 1; (bflag && (i < next)); i++)
                            {
                                // The crossing test depends only on the chord, so once it fails
                                // bflag stays false and both loops stop at their bflag conditions.
                                if (bflag && dontCutPolylines != null)
                                {
                                    List<GeoPolyline> dontCut = dontCutPolylines;
                                    if (dontCut.Count > 0)
                                    {
                                        GeoPolyline gline2 = new GeoPolyline();
                                        for (int f = 0; bflag && f < dontCut.Count; f++)
                                        {
                                            gline2.Buffer.Add(new GeoPoint(gline.From));
                                            gline2.Buffer.Add(new GeoPoint(gline.To));
                                            if (dontCut[f].IsIntersect(gline2, true))//改成只看相交 防止exe
                                                bflag = false;
                                        }
                                    }
                                }

                                // Any intermediate point farther than maxErr from the chord ends
                                // the stretch; the chord ending at next is rejected and next - 1
                                // is kept.
                                if (bflag && gline.Distance(buffer[i]) > maxErr)
                                {
                                    bflag = false;
                                    break;
                                }
                            }
                        }
                    } while (bflag);
                    // next - 1 is the farthest point whose chord from curt passed every test. It
                    // is at least curt + 1, so each pass moves forward and the loop ends.
                    temp.Add(new GeoPoint(buffer[next - 1]));
                    curt = next - 1;
                }
                // buffer is overwritten in place with the kept points, and its new count is
                // returned.
                Copy(buffer, temp);
            }
            return buffer.Count;
        }

        /// <summary>
        /// Fills buffer with the points where two segments meet. When PtInsideLine reports an
        /// endpoint of either segment lying on the other, each such endpoint is added, up to four,
        /// and the same location can appear twice when the segments share an endpoint. Otherwise at
        /// most one crossing point is added. Returns the number of points collected.
        /// </summary>
        internal static int CollectPoint(GeoLine line1, GeoLine line2, List<GeoPoint> buffer)
        {
            buffer.Clear();

            if (line1.PtInsideLine(line2.From) ||
                line1.PtInsideLine(line2.To) ||
                line2.PtInsideLine(line1.From) ||
                line2.PtInsideLine(line1.To))
            {
                // 重疊時從兩條線裡面擠出可能性最高的兩個端點。
                if (line1.PtInsideLine(line2.From)) buffer.Add(line2.From);
                if (line1.PtInsideLine(line2.To)) buffer.Add(line2.To);
                if (line2.PtInsideLine(line1.From)) buffer.Add(line1.From);
                if (line2.PtInsideLine(line1.To)) buffer.Add(line1.To);
            }
            else
            {
                // 查交點
                GeoPoint ipt = new GeoPoint();
                // Only an intersection classified as SKEW_CROSS is collected; any other status
                // leaves buffer empty.
                if (line1.Intersect(line2, ipt, false) == GEO_STATUS.SKEW_CROSS)
                    buffer.Add(ipt);
            }
			return buffer.Count;
		}

		/// <summary>
		/// Reads a bbox array in the order west, south, east, north. Entries past the fourth are
		/// ignored, and fewer than four throws COOR_NOT_ENOUGH without touching tar.
		/// </summary>
		internal static void ToBoundary(Json.JsonArray src, GeoBoundary tar)
        {
            if (src.GetCount() >= 4)
            {
                tar.west = Json.JsonValue.ToDouble(src.Get(0));
                tar.south = Json.JsonValue.ToDouble(src.Get(1));
                tar.east = Json.JsonValue.ToDouble(src.Get(2));
                tar.north = Json.JsonValue.ToDouble(src.Get(3));
            }
            else
                throw new GeoException(GeoException.COOR_NOT_ENOUGH);
        }

        /// <summary>
        /// A missing bbox key, or a value that is not an array, throws NOT_FIND_KEY followed by the
        /// key name.
        /// </summary>
        internal static void ToBoundary(Json.JsonObject src, GeoBoundary tar)
        {
            Json.JsonArray jarray = (object)src.Find("bbox") as Json.JsonArray;
            if (jarray != null)
                ToBoundary(jarray, tar);
            else
                throw new GeoException(GeoException.NOT_FIND_KEY + "bbox");
        }

        /// <summary>
        /// Start of the string to JsonObject to JsonArray chain: parsing begins at position 0, and
        /// a null parse result throws FORMAT_ERROR. The string overloads of ToPoint, ToPolyline and
        /// ToPolygonSet work the same way.
        /// </summary>
        internal static void ToBoundary(string json, GeoBoundary tar)
        {
            int pos = 0;
            Json.JsonObject jtemp = Json.JsonObject.Parse(json, ref pos);
            if (jtemp != null)
                ToBoundary(jtemp, tar);
            else
                throw new GeoException(GeoException.FORMAT_ERROR);
        }

        /// <summary>
        /// A position needs at least x and y. A third value sets z, and with only two values tar.z
        /// keeps whatever it held before.
        /// </summary>
        internal static void ToPoint(Json.JsonArray src, GeoPoint tar)
        {
            int max_count = src.GetCount();
            if (max_count >= 2)
            {
                tar.x = Json.JsonValue.ToDouble(src.Get(0));
                tar.y = Json.JsonValue.ToDouble(src.Get(1));
                if (max_count >= 3)
                    tar.z = Json.JsonValue.ToDouble(src.Get(2));
            }
            else
                throw new GeoException(GeoException.COOR_NOT_ENOUGH);
        }

        /// <summary>
        /// Same lookup pattern as the bbox overload, reading the coordinates key instead.
        /// </summary>
        internal static void ToPoint(Json.JsonObject src, GeoPoint tar)
        {
            Json.JsonArray jarray = (object)src.Find("coordinates") as Json.JsonArray;
            if (jarray != null)
                ToPoint(jarray, tar);
            else
                throw new GeoException(GeoException.NOT_FIND_KEY + "coordinates");
        }

        internal static void ToPoint(string json, GeoPoint tar)
        {
            int pos = 0;
            Json.JsonObject jtemp = Json.JsonObject.Parse(json, ref pos);
            if (jtemp != null)
                ToPoint(jtemp, tar);
            else
                throw new GeoException(GeoException.FORMAT_ERROR);
        }

        /// <summary>
        /// Rebuilds tar from an array of positions. Entries that are not arrays are skipped without
        /// error, and each position goes through ToPoint, which throws on fewer than two numbers.
        /// </summary>
        internal static void ToPoints(Json.JsonArray src, List<GeoPoint> tar, bool close)
        {
            tar.Clear();
            for (int i = 0; i < src.GetCount(); i++)
            {
                Json.JsonArray jarray = (object)src.Get(i) as Json.JsonArray;
                if (jarray != null)
                {
                    GeoPoint p = new GeoPoint();
                    ToPoint(jarray, p);
                    tar.Add(p);
                }
            }
            // GeoJSON rings repeat their first position at the end; with close set that duplicate
            // is dropped, judged on x and y only. This step reads tar[0], so close needs at least
            // one position to have been read.
            if (close)
            {
                int last = tar.Count - 1;
                if ((tar[last].x == tar[0].x) && (tar[last].y == tar[0].y))
                    tar.RemoveAt(last);
            }
        }

        /// <summary>
        /// Line strings are read without close, so every position is kept, including a last one
        /// equal to the first.
        /// </summary>
        internal static void ToPolyline(Json.JsonObject src, GeoPolyline tar)
        {
            Json.JsonArray jarray = (object)src.Find("coordinates") as Json.JsonArray;
            if (jarray != null)
            {
                ToPoints(jarray, tar.Buffer, false);
            }
            else
                throw new GeoException(GeoException.NOT_FIND_KEY + "coordinates");
        }

        internal static void ToPolyline(string json, GeoPolyline tar)
        {
            int pos = 0;
            Json.JsonObject jtemp = Json.JsonObject.Parse(json, ref pos);
            if (jtemp != null)
                ToPolyline(jtemp, tar);
            else
                throw new GeoException(GeoException.FORMAT_ERROR);
        }

        /// <summary>
        /// Rings are read with close set, so the stored polygon has no repeated closing point;
        /// ToJsonArray adds it back when writing.
        /// </summary>
        internal static void ToPolygon(Json.JsonArray src, GeoPolygon tar)
        {
            // 多邊形要是封閉的
            ToPoints(src, tar.Buffer, true);
        }

        /// <summary>
        /// Accepts MultiPolygon, an array of polygons that are each an array of rings, and Polygon,
        /// a single array of rings. In each polygon the first ring goes to Bounds with its point
        /// order reversed, and every later ring goes to Holes, so holes from all polygons share one
        /// list that does not link them to their outer ring. A missing coordinates key throws
        /// NOT_FIND_KEY, a missing type or a member that is not an array throws FORMAT_ERROR, and a
        /// type containing neither word adds nothing.
        /// </summary>
        internal static void ToPolygonSet(Json.JsonObject src, GeoPolygonSet tar)
        {
            // MultiPolygon
            Json.JsonString jtype = (object)src.Find("type") as Json.JsonString;
            Json.JsonArray jarray = (object)src.Find("coordinates") as Json.JsonArray;
            if (jarray != null)
            {
                if (jtype != null)
                {
                    // MultiPolygon must be tested first, because its name also contains Polygon
                    // and would otherwise be taken by the single-polygon branch.
                    if (jtype.ToString().Contains("MultiPolygon"))
                    {
                        for (int i = 0; i < jarray.GetCount(); i++)
                        {
                            Json.JsonArray jarray2 = (object)jarray.Get(i) as Json.JsonArray;
                            if (jarray2 != null)
                            {
                                for (int j = 0; j < jarray2.GetCount(); j++)
                                {
                                    Json.JsonArray jarray3 = (object)jarray2.Get(j) as Json.JsonArray;

                                    if (jarray3 != null)
                                    {
                                        GeoPolygon poly = new GeoPolygon();
                                        ToPolygon(jarray3, poly);

                                        if (j == 0)
                                        {
                                            // 外框反轉點序
                                            List<GeoPoint> plist = new List<GeoPoint>();
                                            // The first point stays first and the rest are
                                            // reversed, so A,B,C,D becomes A,D,C,B; ToJsonObject
                                            // for a polygon set applies the inverse when writing.
                                            plist.Add(new GeoPoint(poly.Buffer[0]));
                                            for (int q = poly.Buffer.Count - 1; q > 0; q--)
                                                plist.Add(new GeoPoint(poly.Buffer[q]));
                                            poly.Buffer.Clear();
                                            Utility.Copy(poly.Buffer, plist);
                                            tar.Bounds.Add(poly);
                                        }
                                        else
                                            tar.Holes.Add(poly);
                                    }
                                    else
                                        throw new GeoException(GeoException.FORMAT_ERROR);
                                }
                            }
                            else
                                throw new GeoException(GeoException.FORMAT_ERROR);
                        }
                    }
                    else if (jtype.ToString().Contains("Polygon"))// Polygon
                    {
                        for (int i = 0; i < jarray.GetCount(); i++)
                        {
                            Json.JsonArray jarray2 = (object)jarray.Get(i) as Json.JsonArray;
                            if (jarray2 != null)
                            {
                                GeoPolygon poly = new GeoPolygon();
                                ToPolygon(jarray2, poly);
                                if (i == 0)
                                {
                                    // 外框反轉點序
                                    List<GeoPoint> plist = new List<GeoPoint>();
                                    // Same outer-ring reversal as in the MultiPolygon branch.
                                    plist.Add(new GeoPoint(poly.Buffer[0]));
                                    for (int q = poly.Buffer.Count - 1; q > 0; q--)
                                        plist.Add(new GeoPoint(poly.Buffer[q]));
                                    poly.Buffer.Clear();
                                    Utility.Copy(poly.Buffer, plist);

                                    tar.Bounds.Add(poly);
                                }
                                else
                                    tar.Holes.Add(poly);
                            }
                            else
                                throw new GeoException(GeoException.FORMAT_ERROR);
                        }
                    }
                }
                else
                    throw new GeoException(GeoException.FORMAT_ERROR);
            }
            else
                throw new GeoException(GeoException.NOT_FIND_KEY + "coordinates");
        }

        internal static void ToPolygonSet(string json, GeoPolygonSet tar)
        {

            int pos = 0;
            Json.JsonObject jtemp = Json.JsonObject.Parse(json, ref pos);
            if (jtemp != null)
                ToPolygonSet(jtemp, tar);
            else
                throw new GeoException(GeoException.FORMAT_ERROR);
        }

        /// <summary>
        /// Writes the box in the same west, south, east, north order that ToBoundary reads.
        /// </summary>
        internal static Json.JsonArray ToJsonArray(GeoBoundary boundary)
        {
            Json.JsonArray jarray = new Json.JsonArray();
            jarray.Add(new Json.JsonNumber(boundary.west));
            jarray.Add(new Json.JsonNumber(boundary.south));
            jarray.Add(new Json.JsonNumber(boundary.east));
            jarray.Add(new Json.JsonNumber(boundary.north));
            return jarray;
        }

        /// <summary>
        /// z is written only when includeZ is set, giving two or three numbers per position.
        /// </summary>
        internal static Json.JsonArray ToJsonArray(GeoPoint point, bool includeZ)
        {
            Json.JsonArray jarray = new Json.JsonArray();
            jarray.Add(new Json.JsonNumber(point.x));
            jarray.Add(new Json.JsonNumber(point.y));
            if (includeZ)
                jarray.Add(new Json.JsonNumber(point.z));
            return jarray;
        }

        internal static Json.JsonArray ToJsonArray(List<GeoPoint> points, bool close, bool includeZ)
        {
            Json.JsonArray jarray = new Json.JsonArray();
            // With close set one extra position is written that repeats points[0], so A,B,C gives
            // A,B,C,A. An empty list with close set still indexes points[0], so closed output
            // needs at least one point.
            int count = points.Count + (close ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                Json.JsonArray jitem = null;
                if (close && (i == (count - 1)))
                    jitem = ToJsonArray(points[0], includeZ);
                else
                    jitem = ToJsonArray(points[i], includeZ);
                jarray.Add(jitem);
            }
            return jarray;
        }

        /// <summary>
        /// The box goes under bbox, the key ToBoundary looks for, and the type text is Boundary.
        /// </summary>
        internal static Json.JsonObject ToJsonObject(GeoBoundary boundary)
        {
            Json.JsonObject jobj = new Json.JsonObject();
            jobj.Set("type", new Json.JsonString("Boundary"));
            jobj.Set("bbox", ToJsonArray(boundary));
            return jobj;
        }

        /// <summary>
        /// With includeZ the type text carries a trailing Z, as in Point Z; the LineString and
        /// MultiPolygon writers follow the same rule.
        /// </summary>
        internal static Json.JsonObject ToJsonObject(GeoPoint point, bool includeZ)
        {
            Json.JsonObject jobj = new Json.JsonObject();
            if (includeZ)
                jobj.Set("type", new Json.JsonString("Point Z"));
            else
                jobj.Set("type", new Json.JsonString("Point"));
            jobj.Set("coordinates", ToJsonArray(point, includeZ));
            return jobj;
        }

        internal static Json.JsonObject ToJsonObject(GeoPolyline polyline, bool includeZ)
        {
            Json.JsonObject jobj = new Json.JsonObject();
            if (includeZ)
                jobj.Set("type", new Json.JsonString("LineString Z"));
            else
                jobj.Set("type", new Json.JsonString("LineString"));
            jobj.Set("coordinates", ToJsonArray(polyline.Buffer, false, includeZ));
            return jobj;
        }

        /// <summary>
        /// Always writes a MultiPolygon with one entry per outer ring in Bounds. Each outer ring is
        /// closed and then reversed in full, which undoes the reversal done by ToPolygonSet: stored
        /// A,D,C,B becomes A,D,C,B,A and then A,B,C,D,A. Holes are written without reversal, each
        /// under the first outer ring whose Include reports it inside, and a hole that no outer
        /// ring includes is not written.
        /// </summary>
        internal static Json.JsonObject ToJsonObject(GeoPolygonSet polygonSet, bool includeZ)
        {
            Json.JsonObject jobj = new Json.JsonObject();
            if (includeZ)
                jobj.Set("type", new Json.JsonString("MultiPolygon Z"));
            else
                jobj.Set("type", new Json.JsonString("MultiPolygon"));
            int hcount = polygonSet.Holes.Count;
            // toggles marks holes already placed, so a hole included by two outer rings is written
            // under the first one only.
            bool[] toggles = new bool[hcount];
            for (int h = 0; h < hcount; h++)
                toggles[h] = false;
            Json.JsonArray jarray = new Json.JsonArray();
            int count = polygonSet.Bounds.Count;
            for (int i = 0; i < count; i++)
            {
                Json.JsonArray jarray2 = new Json.JsonArray();
                Json.JsonArray jtemp = ToJsonArray(polygonSet.Bounds[i].Buffer, true, includeZ);
                Json.JsonArray jarray3 = new Json.JsonArray();
                // Reversing the closed list keeps the same point at both ends, because the
                // repeated closing point becomes the first.
                for (int k = jtemp.GetCount() - 1; k >= 0; k--)
                    jarray3.Add(jtemp.Get(k));
                jarray2.Add(jarray3);
                for (int h = 0; h < hcount; h++)
                {
                    if (!toggles[h] && polygonSet.Bounds[i].Include(polygonSet.Holes[h], true))
                    {// 有包含某一個 Holes 要加入
                        jarray3 = ToJsonArray(polygonSet.Holes[h].Buffer, true, includeZ);
                        jarray2.Add(jarray3);
                        toggles[h] = true;
                    }
                }
                jarray.Add(jarray2);
            }
            jobj.Set("coordinates", jarray);
            return jobj;
        }

        /// <summary>
        /// Each ToGeoJson overload turns the object built by the matching ToJsonObject into a
        /// string.
        /// </summary>
        internal static string ToGeoJson(GeoBoundary boundary)
        {
            return ToJsonObject(boundary).Stringify();
        }

        internal static string ToGeoJson(GeoPoint point, bool includeZ)
        {
            return ToJsonObject(point, includeZ).Stringify();
        }

        internal static string ToGeoJson(GeoPolyline polyline, bool includeZ)
        {
            return ToJsonObject(polyline, includeZ).Stringify();
        }

        internal static string ToGeoJson(GeoPolygonSet polygonSet, bool includeZ)
        {
            return ToJsonObject(polygonSet, includeZ).Stringify();
        }

        /// <summary>
        /// 搜尋Polygon的中心,這中心不保證在Polygon內,它是在Polygon內鄰Y軸最長且X中間的點
        /// </summary>
        /// <param name="polygonSet"></param>
        /// <returns>每個外框一個標籤位置</returns>
        public static GeoPoint[] CreatePolygonSetTagLocates(GeoPolygonSet polygonSet)
        {
            // Returns the sorted x values where the horizontal line at y crosses the closed ring;
            // after sorting, the pairs (0,1), (2,3) and so on are the stretches of the line inside
            // the ring. For the square (0,0),(10,0),(10,10),(0,10) at y 5 the result is [0,10].
            List<double> XRaySplitBy(double y, List<GeoPoint> Bound)
            {
                List<double> answer = new List<double>();
                answer.Capacity = Bound.Count;
                for (int i = 0; i < Bound.Count; i++)
                {
                    GeoPoint p1 = Bound[i];
                    GeoPoint p2 = Bound[(i + 1) % Bound.Count];
                    // The half-open test counts a vertex lying on the line for only one of its two
                    // edges, and a horizontal edge never passes, so the division below never has
                    // p2.y equal to p1.y.
                    if (p1.y < y != p2.y < y)
                    {
                        double x = p1.x + (p2.x - p1.x) * (y - p1.y) / (p2.y - p1.y);//內插法
                        answer.Add(x);
                    }
                }
                answer.Sort();
                return answer;
            }
            // The same crossing search along the vertical line at x, returning sorted y values.
            List<double> YRaySplitBy(double x, List<GeoPoint> Bound)
            {
                List<double> answer = new List<double>();
                answer.Capacity = Bound.Count;
                for (int i = 0; i < Bound.Count; i++)
                {
                    GeoPoint p1 = Bound[i];
                    GeoPoint p2 = Bound[(i + 1) % Bound.Count];
                    if (p1.x < x != p2.x < x)
                    {
                        double y = p1.y + (p2.y - p1.y) * (x - p1.x) / (p2.x - p1.x);//內插法
                        answer.Add(y);
                    }
                }
                answer.Sort();
                return answer;
            }
            //(x1,x2,x3,x4...)-(y1,y2,y3,y4...)
            List<double> Difference(List<double> cx, List<double> cy)
            {
                // Subtracts the inside stretches of cy from those of cx by walking both sorted
                // lists together. A cx value is kept when an even number of cy values lie before
                // it, so it is outside every hole stretch, and a cy value is kept when an odd
                // number of cx values lie before it, so it falls inside a ring stretch.
                List<double> answer = new List<double>();
                answer.Capacity = cx.Count + cy.Count;
                int i = 0, j = 0;
                // Example: cx [0,10] and cy [3,5] keep 0, then 3 and 5 because they lie inside
                // 0..10, then 10, so the result [0,3,5,10] describes the stretches 0..3 and 5..10.
                while (i < cx.Count || j < cy.Count)
                {
                    // The comparison is strict, so on equal values the cy entry is taken first.
                    if (j == cy.Count || (i < cx.Count && cx[i] < cy[j]))
                    {
                        if (j % 2 == 0)
                            answer.Add(cx[i]);
                        i++;
                    }
                    else
                    {
                        if (i % 2 == 1)
                            answer.Add(cy[j]);
                        j++;
                    }
                }
                return answer;
            }

            List<GeoPoint> locates = new List<GeoPoint>();
            locates.Capacity = polygonSet.Bounds.Count;//預設1個Bound就有一個locate
            for (int i = 0; i < polygonSet.Bounds.Count; i++)
            {
                // The search starts from the centre of the outer ring's Boundary, which can lie
                // outside the ring itself for concave shapes.
                GeoPoint center = polygonSet.Bounds[i].Boundary.Center;
                
                // Every hole in the set is subtracted, not only those inside this outer ring,
                // because Holes is one shared list; a hole that the line does not cross adds no
                // values and changes nothing.
                List<double> HxLine = XRaySplitBy(center.y, polygonSet.Bounds[i].Buffer);//從p點往左右搜尋的最長長度
                for (int j = 0; j < polygonSet.Holes.Count; j++)
                    HxLine = Difference(HxLine, XRaySplitBy(center.y, polygonSet.Holes[j].Buffer));//扣掉洞的部分
                
                List<double> HyLine = YRaySplitBy(center.x, polygonSet.Bounds[i].Buffer);
                for (int j = 0; j < polygonSet.Holes.Count; j++)
                    HyLine = Difference(HyLine, YRaySplitBy(center.x, polygonSet.Holes[j].Buffer));

                // When neither line crosses the ring, the Boundary centre is used as it is.
                if (HxLine.Count > 0 || HyLine.Count > 0)
                {
                    List<(double, GeoPoint)> myvalues = new List<(double, GeoPoint)>();
                    myvalues.Capacity = HxLine.Count / 2 + HyLine.Count / 2;
                    // Each pair of values is one inside stretch: its length is the score, and its
                    // midpoint on the line through the centre is the candidate position.
                    for (int j = 0; j + 1 < HxLine.Count; j += 2)
                        myvalues.Add((HxLine[j + 1] - HxLine[j], new GeoPoint((HxLine[j + 1] + HxLine[j]) * 0.5, center.y)));
                    for (int j = 0; j + 1 < HyLine.Count; j += 2)
                        myvalues.Add((HyLine[j + 1] - HyLine[j], new GeoPoint(center.x, (HyLine[j + 1] + HyLine[j]) * 0.5)));
                    // MaxBy returns the first candidate of greatest length, so a horizontal
                    // stretch wins a tie; a plain 10 by 10 square gives [0,10] both ways and the
                    // tag (5,5).
                    locates.Add(myvalues.MaxBy(v => v.Item1).Item2);
                }
                else
                    locates.Add(center);
            }
            // One position per entry of Bounds, in the same order.
            return locates.ToArray();
        }

        /// <summary>
        /// 解析KML檔
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>回傳List<N個 WelvaLin.Geometry.GeoPoint、N個 WelvaLin.Geometry.GeoPolyline、N個 WelvaLin.Geometry.GeoPolygonSet、> </returns>
        public static List<Object> ParseKML(string filePath)
        {
            // Results come back grouped by kind, all points first, then all line strings, then all
            // polygons, whatever their order in the file. Any exception from loading or reading is
            // caught below, so a failure returns whatever was gathered before it, possibly an
            // empty list.
            List<Object> results = new List<Object>();

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // With no resolver set, XmlDocument does not fetch external resources that the
                // file refers to.
                doc.XmlResolver = null;
                doc.Load(filePath);

                // Set up namespace manager to work with the default namespace
                string namespaceUri = doc.DocumentElement.NamespaceURI;
                // XPath needs a prefix to match elements in a default namespace, so the root
                // element's namespace is bound to the prefix KML for the queries below.
                System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("KML", namespaceUri); // Use any prefix like "KML"

                // Whitespace splits a coordinate list into tuples, and commas split a tuple into
                // its two or three values.
                char[] delimiterChars = { ' ', '\t', ',','\r', '\n', '\0' };
                char[] tupleDelimiterChars = { ' ', '\t', '\r', '\n', '\0' };

                // The descendant axes match a Point at any depth in the document, including inside
                // grouping elements.
                System.Xml.XmlNodeList pointNodes = doc.SelectNodes("//KML:Point//KML:coordinates", nsmgr);//無namespace則為: "//Point//coordinates"
                foreach (System.Xml.XmlNode childrenNode in pointNodes)
                {
                    // Splitting on both whitespace and commas flattens the text into numbers, and
                    // only the first two or three are read, so a Point holding several tuples
                    // yields just its first. Fewer than two numbers makes the index access throw,
                    // which ends the whole parse through the outer catch.
                    string[] steps = childrenNode.InnerText.Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
                    double x = 0;
                    double y = 0;
                    double z = 0;
                    x = Convert.ToDouble(steps[0], System.Globalization.CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(steps[1], System.Globalization.CultureInfo.InvariantCulture);
                    //KML有時候會沒有z值而只有經緯度,   0.xxx,25.00438853176386,0 
                    if (steps.Length >= 3)
                        z = Convert.ToDouble(steps[2], System.Globalization.CultureInfo.InvariantCulture);



                    WelvaLin.Geometry.GeoPoint p = new WelvaLin.Geometry.GeoPoint(x, y, z);
                    results.Add(p);
                }


                System.Xml.XmlNodeList lineNodes = doc.SelectNodes("//KML:LineString//KML:coordinates", nsmgr);//無namespace則為: "//LineString//coordinates"
                foreach (System.Xml.XmlNode childrenNode in lineNodes)
                {
                    // Lines are split in two stages, tuples by whitespace and then numbers by
                    // comma, so each tuple becomes one vertex.
                    string[] tuples = childrenNode.InnerText.Split(tupleDelimiterChars, System.StringSplitOptions.RemoveEmptyEntries);

                    WelvaLin.Geometry.GeoPolyline lines = new WelvaLin.Geometry.GeoPolyline();

                    // Each whitespace-separated tuple is read as x,y or x,y,z.
                    foreach (string tuple in tuples)
                    {
                        string[] steps = tuple.Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
                        double x = Convert.ToDouble(steps[0], System.Globalization.CultureInfo.InvariantCulture);
                        double y = Convert.ToDouble(steps[1], System.Globalization.CultureInfo.InvariantCulture);
                        double z = 0;

                        //KML有時候會沒有z值而只有經緯度,   0.xxx,25.00438853176386,0 
                        if (steps.Length >= 3)
                            z = Convert.ToDouble(steps[2], System.Globalization.CultureInfo.InvariantCulture);

                        WelvaLin.Geometry.GeoPoint p = new WelvaLin.Geometry.GeoPoint(x, y, z);
                        lines.Buffer.Add(p);
                    }

                    results.Add(lines);
                }


                System.Xml.XmlNodeList plgNodes = doc.SelectNodes("//KML:Polygon", nsmgr);//無namespace則為: "//Polygon"
                foreach (System.Xml.XmlNode childrenNode in plgNodes)
                {
                    WelvaLin.Geometry.GeoPolygonSet polySets = new WelvaLin.Geometry.GeoPolygonSet();

                    //outerBoundaryIs
                    System.Xml.XmlNode outerBoundaryIs = childrenNode["outerBoundaryIs"] == null ? null : childrenNode["outerBoundaryIs"]["LinearRing"] == null ? null : childrenNode["outerBoundaryIs"]["LinearRing"]["coordinates"];
                    // The outer ring is reached through child-element indexers by plain name
                    // rather than through the namespace manager, and a Polygon without it gets no
                    // entry in Bounds. Each Polygon becomes its own GeoPolygonSet with at most one
                    // outer ring.
                    if (outerBoundaryIs != null)
                    {
                        string[] tuples = outerBoundaryIs.InnerText.Split(tupleDelimiterChars, System.StringSplitOptions.RemoveEmptyEntries);

                        WelvaLin.Geometry.GeoPolygon pg = new WelvaLin.Geometry.GeoPolygon();

                        foreach (string tuple in tuples)
                        {
                            string[] steps = tuple.Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
                            double x = Convert.ToDouble(steps[0], System.Globalization.CultureInfo.InvariantCulture);
                            double y = Convert.ToDouble(steps[1], System.Globalization.CultureInfo.InvariantCulture);
                            double z = 0;

                            //KML有時候會沒有z值而只有經緯度,   0.xxx,25.00438853176386,0 
                            if (steps.Length >= 3)
                                z = Convert.ToDouble(steps[2], System.Globalization.CultureInfo.InvariantCulture);

                            WelvaLin.Geometry.GeoPoint p = new WelvaLin.Geometry.GeoPoint(x, y, z);
                            pg.Buffer.Add(p);
                        }
                        // Any repeated closing coordinate is kept here, unlike ToPoints with close
                        // set, and the ring's point order is not reversed.
                        polySets.Bounds.Add(pg);

                    }

                    //innerBoundaryIs
                    foreach (System.Xml.XmlNode innerBoundaryIs in childrenNode.SelectNodes("KML:innerBoundaryIs/KML:LinearRing/KML:coordinates", nsmgr))
                    {
                        string[] tuples = innerBoundaryIs.InnerText.Split(tupleDelimiterChars, System.StringSplitOptions.RemoveEmptyEntries);

                        WelvaLin.Geometry.GeoPolygon pg = new WelvaLin.Geometry.GeoPolygon();

                        foreach (string tuple in tuples)
                        {
                            string[] steps = tuple.Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);
                            double x = Convert.ToDouble(steps[0], System.Globalization.CultureInfo.InvariantCulture);
                            double y = Convert.ToDouble(steps[1], System.Globalization.CultureInfo.InvariantCulture);
                            // Each innerBoundaryIs of the Polygon becomes its own hole.
                            double z = 0;

                            //KML有時候會沒有z值而只有經緯度,   0.xxx,25.00438853176386,0 
                            if (steps.Length >= 3)
                                z = Convert.ToDouble(steps[2], System.Globalization.CultureInfo.InvariantCulture);

                            WelvaLin.Geometry.GeoPoint p = new WelvaLin.Geometry.GeoPoint(x, y, z);
                            pg.Buffer.Add(p);
                        }
                        polySets.Holes.Add(pg);
                    }

                    results.Add(polySets);
                }
            }
            catch (Exception)
            {
                //整體的try-catch 可以防止 傳過來的檔案不是.kml且內容也不符合XML格式時產生的錯誤要求中斷程式(若try-catch寫在內部則可能會有問題時要求中斷程式)
            }

            // Reached both after success and after a caught failure.
            return results;
        }


        /// <summary>
        /// 以地籍圖為主，地籍圖與土地使用現況圖同邊檢查。
        /// </summary>
        /// <param name="cadastralBuffer"></param>
        /// <param name="useZoningBuffer"></param>
        /// <param name="adjacentTolerance"></param>
        /// <param name="cadastralIndexs">回傳從0開始，地圖索引值是跟著地圖排序，而不是ObjID。</param>
        /// <returns></returns>
        public static int CheckCadastralAdjacentEdgeToUseZoning(List<GeoPolygonSet> cadastralBuffer, List<GeoPolygonSet> useZoningBuffer, double adjacentTolerance, List<int> cadastralIndexs)
        {
            // Finds the cadastral polygon sets that share an edge with the use-zoning layer. Every
            // outer ring and hole of every use-zoning set becomes one polyline, and a cadastral
            // set counts when two consecutive vertices of one of its outer rings both lie within
            // adjacentTolerance of the same polyline. Each set index is added at most once, in
            // ascending order, and the number of indices is returned; if either input is empty the
            // result is 0 with an empty list.
            cadastralIndexs.Clear();
            if (cadastralBuffer.Count == 0 || useZoningBuffer.Count == 0)
                return 0;

            List<GeoPolyline> UzLines = new List<GeoPolyline>();
            for (int i = 0; i < useZoningBuffer.Count; i++)
            {
                // 收集所有土地現況圖的邊線
                if (useZoningBuffer[i].Bounds.Count > 0)
                {
                    for (int j = 0; j < useZoningBuffer[i].Bounds.Count; j++)
                    {
                        if (useZoningBuffer[i].Bounds[j].Count > 0)
                            UzLines.Add(useZoningBuffer[i].Bounds[j].ConvertToPolyline());
                    }
                }
                if (useZoningBuffer[i].Holes.Count > 0)
                {
                    for (int j = 0; j < useZoningBuffer[i].Holes.Count; j++)
                    {
                        if (useZoningBuffer[i].Holes[j].Count > 0)
                            UzLines.Add(useZoningBuffer[i].Holes[j].ConvertToPolyline());
                    }
                }

            }


            // 先做邊界盒判斷 
            List<GeoBoundary> CadastralBoundary = new List<GeoBoundary>();
            List<GeoBoundary> UzBoundary = new List<GeoBoundary>();
            // Boxes are compared before the per-vertex distance test. The cadastral boxes are
            // grown by adjacentTolerance on each side, so a use-zoning line just outside a box but
            // within the tolerance still reaches the vertex test.
            for (int i = 0; i < cadastralBuffer.Count; i++)
                CadastralBoundary.Add(cadastralBuffer[i].Boundary);
            for (int i = 0; i < UzLines.Count; i++)
                UzBoundary.Add(UzLines[i].Boundary);

            // 外擴邊界值(依 adjacentTolerance)
            for (int i = 0; i < CadastralBoundary.Count; i++)
                CadastralBoundary[i].Inflate(adjacentTolerance, adjacentTolerance);

            for (int i = 0; i < cadastralBuffer.Count; i++)
            {
                bool bflag = false;
                // bflag ends the search for this cadastral set at its first match, so each index
                // is added only once.
                for (int j = 0; (bflag == false && j < UzLines.Count); j++)
                {
                    if (CadastralBoundary[i].IntersectRect(UzBoundary[j]))
                    {
                        // 主決策機制是地籍圖
                        GeoPolygonSet mainSet = cadastralBuffer[i];
                        GeoPolyline otherLine = UzLines[j];

                        // 檢查外框
                        if (mainSet.Bounds.Count > 0)
                        {
                            // Only the outer rings in Bounds are tested; holes of the cadastral
                            // set are not.
                            for (int k = 0; (bflag == false && k < mainSet.Bounds.Count); k++)
                            {
                                GeoPolygon gpg = mainSet.Bounds[k];
                                bool isCurSame = false;
                                int curtPos;
                                // g runs one past the last vertex and wraps through the modulo, so
                                // the closing edge from the last vertex back to the first is
                                // checked too: with 4 vertices the positions are 0,1,2,3,0.
                                for (int g = 0; (bflag == false && g <= gpg.Count); g++)
                                {
                                    curtPos = g % gpg.Count;
                                    bool isTrue = (gpg[curtPos].Distance(otherLine) <= adjacentTolerance);
                                    // isCurSame holds the result for the previous vertex, so a
                                    // match needs two consecutive vertices near the line; a single
                                    // vertex touching it, as at a corner contact, does not count.
                                    if (isTrue && isCurSame)
                                    {
                                        cadastralIndexs.Add(i);
                                        bflag = true;
                                    }
                                    isCurSame = isTrue;
                                }
                            }
                        }
                    }
                }
            }

            return cadastralIndexs.Count;
        }



        /// <summary>
        /// Delaunay套疊法<para>檢查原理: 以外心球所圍出的圓形</para> 
        /// </summary>
        /// <param name="aPoints"></param>
        /// <returns></returns>
        public static List<int> DelaunayTriangulation(List<GeoPoint> aPoints)
        {
            // Passes the points to DelaunayTriangulation_IncrementalAlgorithm and returns its
            // index list unchanged.
            return DelaunayTriangulation_IncrementalAlgorithm.DelaunayTriangulation(aPoints);
        }


    }
}

/*
 * Parses the BNI parcel data file (宗地資料檔) from fixed-width text into an array of Datum entries,
 * and formats the result back as labelled text. The file-level Read keeps calling Datum.Read until
 * the FieldReader reports end of input. Each Datum.Read call consumes one or more consecutive rows
 * that share the same header and collects border points across them, 11 per row. The first parse
 * or consistency error stops everything and is returned as the result. Data is filled only when
 * the whole input succeeds, and ToString relies on it being set.
 */
using WelvaLin.Geometry;
using System;
using System.Linq;
using System.Text;

namespace WelvaLin.TMPEngine
{
    public class BNIFile : CadastreFile
    {
        /// <summary>
        /// 『宗地資料檔』，檔名代碼為 BNI
        /// </summary>
        public Datum[] Data;

        /// <summary>
        /// Wraps the TextReader in a new FieldReader and hands off to the overload below.
        /// </summary>
        public static Result<BNIFile, FieldReader.ParseError> Read(System.IO.TextReader reader)
        {
            return Read(new FieldReader(reader));
        }

        /// <summary>
        /// Empty input gives an empty Data array, provided ReadEnd also succeeds. One Datum.Read
        /// call may consume several lines.
        /// </summary>
        public static Result<BNIFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            var bni = new BNIFile();
            var data = new System.Collections.Generic.List<Datum>();
            while (!reader.IsEOF())
            {
                var result1 = Datum.Read(reader);
                if (!result1.IsSuccess)
                {
                    // The first failing entry aborts the whole file, and the entries read so far
                    // are discarded.
                    return Result<BNIFile, FieldReader.ParseError>.NewError(result1.Error);
                }

                data.Add(result1.Value);
            }

            // ReadEnd has the last say: if it fails, its error is returned even though every entry
            // parsed.
            var result = reader.ReadEnd();
            if (!result.IsSuccess)
            {
                return Result<BNIFile, FieldReader.ParseError>.NewError(result.Error);
            }

            // Data is assigned only here, so ToString needs a BNIFile produced by a successful
            // Read.
            bni.Data = data.ToArray();
            return Result<BNIFile, FieldReader.ParseError>.NewSuccess(bni);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // A title line comes first, then one line per Datum in input order.
            builder.AppendLine("重測系統 宗地資料檔");
            foreach (var datum in Data)
            {
                builder.AppendLine(datum.ToString());
            }
            return builder.ToString();
        }

        /// <summary>
        /// One parcel entry, assembled from consecutive rows whose headers must all match.
        /// </summary>
        public class Datum
        {
            /// <summary>
            /// This is the number of border points carried by one full row; only the last row of an
            /// entry may hold fewer.
            /// </summary>
            const int MAX_ROW_POINT_COUNT = 11;

            /// <summary>
            /// 原地號(母號-子號)
            /// </summary>
            public (int, int) OriginalLandNumber;

            /// <summary>
            /// 原段號
            /// </summary>
            public int OriginalSegmentNumber;

            /// <summary>
            /// 圓弧
            /// </summary>
            public int Arc;

            /// <summary>
            /// 本宗坵塊是否為原地號之地中地，0：不是。1：是。
            /// </summary>
            public int LandInTheMiddle;

            /// <summary>
            /// 界址點
            /// </summary>
            public (char, int)[] BorderPoints;

            // 每讀取 1 次，增加 11 個界址點，直到「界址點數量」所確定的 11 的倍數
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                Datum datum = new Datum();

                // count holds the row number of the last accepted row. Its value of 0 marks that
                // no row has been read yet, which makes the first row set the entry's fields.
                int count = 0;
                int original_number, original_sub_number;
                int original_segment_number;
                int point_count;
                int point_total_count;
                int arc;
                int land_in_the_middle;
                for (; ; )
                {
                    // The position is saved at the start of the row, so semantic errors point at
                    // the start of the offending row rather than at where the check failed.
                    var _line = reader.Line;
                    var _col = reader.Column;
                    // 原地號 母號
                    var result1 = reader.ReadInt(4);
                    if (!result1.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result1.Error);
                    }
                    original_number = result1.Value;

                    // 原地號 子號
                    var result2 = reader.ReadInt(4);
                    if (!result2.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result2.Error);
                    }
                    original_sub_number = result2.Value;

                    // 原段號
                    var result3 = reader.ReadInt(4);
                    if (!result3.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result3.Error);
                    }
                    original_segment_number = result3.Value;

                    // 本列界址點次
                    var result4 = reader.ReadInt(3);
                    if (!result4.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result4.Error);
                    }
                    point_count = result4.Value;

                    // 圓弧
                    var result5 = reader.ReadInt(2);
                    if (!result5.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result5.Error);
                    }
                    arc = result5.Value;

                    // 地中地
                    var result6 = reader.ReadInt(2);
                    if (!result6.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result6.Error);
                    }
                    land_in_the_middle = result6.Value;

                    // 界址點數量
                    var result7 = reader.ReadInt(4);
                    if (!result7.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result7.Error);
                    }
                    point_total_count = result7.Value;
                    // The first row fixes the header values and sizes BorderPoints from the total
                    // point count. Later rows are only compared against these values.
                    if (0 == count)
                    {
                        datum.OriginalLandNumber.Item1 = original_number;
                        datum.OriginalLandNumber.Item2 = original_sub_number;
                        datum.BorderPoints = new (char, int)[point_total_count];

                        datum.OriginalSegmentNumber = original_segment_number;
                        datum.Arc = arc;
                        datum.LandInTheMiddle = land_in_the_middle;
                    }
                    // Row numbers must run 1, 2, 3 without gaps. A first row not numbered 1, or a
                    // repeated or skipped row, is a semantic error.
                    if (point_count != (count + 1))
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(new FieldReader.SemanticError
                        {
                            Line = _line,
                            Column = _col
                        });
                    }
                    count = point_count;
                    // Every continuation row must repeat the first row's header exactly, including
                    // the total point count. On the first row this check always passes.
                    if (datum.OriginalLandNumber.Item1 != original_number ||
                        datum.OriginalLandNumber.Item2 != original_sub_number ||
                        datum.BorderPoints.Length != point_total_count ||
                        datum.OriginalSegmentNumber != original_segment_number ||
                        datum.Arc != arc ||
                        datum.LandInTheMiddle != land_in_the_middle)
                    {

                        return Result<Datum, FieldReader.ParseError>.NewError(new FieldReader.SemanticError
                        {
                            Line = _line,
                            Column = _col
                        });
                    }

                    // Row n fills indices (n-1)*11 up to min(total, n*11)-1. For a total of 25,
                    // row 1 fills 0–10, row 2 fills 11–21 and row 3 fills 22–24.
                    int end = Math.Min(point_total_count, point_count * MAX_ROW_POINT_COUNT);
                    for (int i = (point_count - 1) * MAX_ROW_POINT_COUNT; i < end; i++)
                    {
                        // Each border point is a single character followed by a 4-wide integer.
                        var result8 = reader.ReadChar();
                        if (!result8.IsSuccess)
                        {
                            return Result<Datum, FieldReader.ParseError>.NewError(result8.Error);
                        }
                        datum.BorderPoints[i].Item1 = result8.Value;

                        var result9 = reader.ReadInt(4);
                        if (!result9.IsSuccess)
                        {
                            return Result<Datum, FieldReader.ParseError>.NewError(result9.Error);
                        }
                        datum.BorderPoints[i].Item2 = result9.Value;
                    }

                    // Every row must end with a newline, including a short last row.
                    var result_nl = reader.ReadNewline();
                    if (!result_nl.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(result_nl.Error);
                    }

                    // Reading stops once this row reaches the total. With 25 points, rows 1 and 2
                    // continue (25 > 11, 25 > 22) and row 3 stops (25 <= 33). A total of 0 gives
                    // an empty BorderPoints and a single row.
                    if (point_total_count <= (point_count * MAX_ROW_POINT_COUNT))
                    {
                        break;
                    }
                }

                return Result<Datum, FieldReader.ParseError>.NewSuccess(value: datum);
            }

            public override string ToString()
            {
                var builder = new StringBuilder();
                // The land number is shown as mother-sub, right-aligned in at least 5 characters;
                // longer values are not cut.
                builder.AppendFormat("原地號: {0,5},", (OriginalLandNumber.Item1.ToString() + '-' + OriginalLandNumber.Item2.ToString()));
                builder.AppendFormat("原段號: {0,4},", OriginalSegmentNumber);
                builder.AppendFormat("圓弧: {0,2},", Arc);
                builder.AppendFormat("地中地: {0,2},", LandInTheMiddle);
                // Each point prints as its character followed by its number, padded left to 6
                // characters, so ('A', 12) becomes "   A12".
                builder.AppendFormat("界址點: {0}", string.Join(",", BorderPoints.Select(tuple => (tuple.Item1.ToString() + tuple.Item2.ToString()).PadLeft(6))));
                return builder.ToString();
            }
        }
    }
}

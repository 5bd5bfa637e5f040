/*
 * Parses the INN file (新舊地號對照檔), which pairs an original land number and segment with a new land
 * number, one fixed-width line per entry. The file-level Read repeatedly calls Datum.Read until
 * the FieldReader reports end of input, then calls ReadEnd. The first error from either is
 * returned, and the entries read so far are dropped. Data is assigned only on success, which
 * ToString relies on. Each Datum holds numbers only and prints them back as mother-sub pairs.
 */
using WelvaLin.Geometry;
using System.Text;

namespace WelvaLin.TMPEngine
{
    public class INNFile : CadastreFile
    {
        /// <summary>
        /// 『新舊地號對照檔』，檔名代碼為 INN
        /// </summary>
        public Datum[] Data;

        /// <summary>
        /// Wraps the TextReader in a new FieldReader and hands off to the overload below.
        /// </summary>
        public static Result<INNFile, FieldReader.ParseError> Read(System.IO.TextReader reader)
        {
            return Read(new FieldReader(reader));
        }

        /// <summary>
        /// Empty input yields an empty Data array if ReadEnd succeeds.
        /// </summary>
        public static Result<INNFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            var bni = new INNFile();
            var data = new System.Collections.Generic.List<Datum>();

            while (!reader.IsEOF())
            {
                var result1 = Datum.Read(reader);
                if (!result1.IsSuccess)
                {
                    return Result<INNFile, FieldReader.ParseError>.NewError(result1.Error);
                }

                data.Add(result1.Value);
            }

            var result = reader.ReadEnd();
            if (!result.IsSuccess)
            {
                return Result<INNFile, FieldReader.ParseError>.NewError(result.Error);
            }

            bni.Data = data.ToArray();
            return Result<INNFile, FieldReader.ParseError>.NewSuccess(bni);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("重測系統 新舊地號對照檔");
            foreach (var datum in Data)
            {
                builder.AppendLine(datum.ToString());
            }
            return builder.ToString();
        }

        public class Datum
        {
            /// <summary>
            /// 原地號(母號-子號)
            /// </summary>
            public (int, int) OriginalLandNumber;

            /// <summary>
            /// 原段號
            /// </summary>
            public int OriginalSegmentNumber;

            /// <summary>
            /// 新地號(母號-子號)
            /// </summary>
            public (int, int) NewLandNumber;

            /// <summary>
            /// 新舊地號
            /// 格式 Format: I4, 1X, I4, I4, 1X, I4, I4
            /// </summary>
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                Datum datum = new Datum();
                // Per the format comment, a line is laid out as follows: characters 1–4 original
                // mother number, 5 a gap, 6–9 original sub number, 10–13 segment, 14 a gap, 15–18
                // new mother number, 19–22 new sub number, then the newline.
                var result1 = reader.ReadInt(4);
                if (!result1.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result1.Error);
                }
                datum.OriginalLandNumber.Item1 = result1.Value;

                // This consumes the one-character gap between the original mother and sub numbers.
                var result1_ws = reader.ReadWhiteSpace();
                if (!result1_ws.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result1_ws.Error);
                }

                var result2 = reader.ReadInt(4);
                if (!result2.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result2.Error);
                }
                datum.OriginalLandNumber.Item2 = result2.Value;

                // The segment number follows the original sub number directly, with no gap.
                var result3 = reader.ReadInt(4);
                if (!result3.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result3.Error);
                }
                datum.OriginalSegmentNumber = result3.Value;

                // This consumes the gap that separates the segment number from the new land
                // number.
                var result3_ws = reader.ReadWhiteSpace();
                if (!result3_ws.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result3_ws.Error);
                }

                var result4 = reader.ReadInt(4);
                if (!result4.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result4.Error);
                }
                datum.NewLandNumber.Item1 = result4.Value;

                // The new sub number follows the new mother number directly; unlike the original
                // number, there is no gap between them.
                var result5 = reader.ReadInt(4);
                if (!result5.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result5.Error);
                }
                datum.NewLandNumber.Item2 = result5.Value;

                // A missing newline after the last field fails this entry and therefore the whole
                // file.
                var result_nl = reader.ReadNewline();
                if (!result_nl.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result_nl.Error);
                }

                return Result<Datum, FieldReader.ParseError>.NewSuccess(value: datum);
            }

            public override string ToString()
            {
                var builder = new StringBuilder();
                // A width of 9 fits a mother-sub pair of two 4-digit numbers and a hyphen, for
                // example "1234-5678".
                builder.AppendFormat("原地號: {0,9},", (OriginalLandNumber.Item1.ToString() + '-' + OriginalLandNumber.Item2.ToString()));
                builder.AppendFormat("原段號: {0,4},", OriginalSegmentNumber);
                // The new land number uses the same mother-sub form and width as the original.
                builder.AppendFormat("新地號: {0,9}", (NewLandNumber.Item1.ToString() + '-' + NewLandNumber.Item2.ToString()));
                return builder.ToString();
            }
        }
    }
}

/*
 * Parses the CNT border coordinate file (界址坐標檔) into an array of Datum entries, one per line, each
 * holding a point label and its coordinates. The file-level Read calls Datum.Read until end of
 * input, then ReadEnd. Any error ends the read and is returned. ToString lists every entry under a
 * title line and relies on Data being set by a successful Read.
 */
using WelvaLin.Geometry;
using System.Text;

namespace WelvaLin.TMPEngine
{
    public class CNTFile : CadastreFile
    {
        /// <summary>
        /// 『界址坐標檔』，檔名代碼為 CNT
        /// </summary>
        public Datum[] Data;

        /// <summary>
        /// Wraps the TextReader in a new FieldReader and hands off to the overload below.
        /// </summary>
        public static Result<CNTFile, FieldReader.ParseError> Read(System.IO.TextReader reader)
        {
            return Read(new FieldReader(reader));
        }

        /// <summary>
        /// Empty input gives an empty Data array if ReadEnd succeeds. A failing line discards all
        /// entries read before it.
        /// </summary>
        public static Result<CNTFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            var bni = new CNTFile();
            var data = new System.Collections.Generic.List<Datum>();

            while (!reader.IsEOF())
            {
                var result1 = Datum.Read(reader);
                if (!result1.IsSuccess)
                {
                    return Result<CNTFile, FieldReader.ParseError>.NewError(result1.Error);
                }

                data.Add(result1.Value);
            }

            var result = reader.ReadEnd();
            if (!result.IsSuccess)
            {
                return Result<CNTFile, FieldReader.ParseError>.NewError(result.Error);
            }

            bni.Data = data.ToArray();
            return Result<CNTFile, FieldReader.ParseError>.NewSuccess(bni);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("重測系統 界址坐標檔");
            foreach (var datum in Data)
            {
                builder.AppendLine(datum.ToString());
            }
            return builder.ToString();
        }

        public class Datum
        {
            /// <summary>
            /// 界址點號
            /// </summary>
            public string BorderPointNumber;
            /// <summary>
            /// 界址坐標
            /// </summary>
            public GeoPoint Point;

            /// <summary>
            /// 界址坐標
            /// 格式 Format: A6, F12.3, F11.3
            /// </summary>
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                Datum datum = new Datum();

                // The point number is a 6-wide text label, kept without its padding.
                var result1 = reader.ReadStr(6);
                if (!result1.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result1.Error);
                }
                datum.BorderPointNumber = result1.Value.Trim();

                // The GeoPoint is created before either coordinate is read, so the two fields
                // below can be filled in turn.
                datum.Point = new GeoPoint();
                var result2 = reader.ReadFloat(12, 3);
                if (!result2.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result2.Error);
                }
                // The first number in the record, 12 wide, is stored as y.
                datum.Point.y = result2.Value;

                var result3 = reader.ReadFloat(11, 3);
                if (!result3.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(result3.Error);
                }
                // The second number, 11 wide, is stored as x.
                datum.Point.x = result3.Value;

                // Each record must end with a newline, so one entry equals exactly one line.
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
                builder.AppendFormat("界址點號: {0,6},", BorderPointNumber);
                // x is printed before y, each in the width of its input field and with 3 decimals.
                builder.AppendFormat("坐標: (x={0,11:F3}, y={1,12:F3})", Point.x, Point.y);
                return builder.ToString();
            }
        }
    }
}

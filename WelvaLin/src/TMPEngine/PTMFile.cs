/*
 * Reads a headerless fixed-width parcel table, one row per parcel, until the reader reports end of
 * input. Each row begins with five four-digit fields: the two parts of the original land number,
 * the original and new segment numbers, and a point count. A two-digit field and a whitespace gap
 * follow. The row then gives the land category, an original area with six decimals, and several
 * small coded fields, ending with a four-digit owner count. Only reading and text display are
 * provided here, with no writer. As with the other files, the first failing field ends the read
 * with its error.
 */
namespace WelvaLin.TMPEngine
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public class PTMFile : CadastreFile
    {
        // Public Properties
        public Datum[] Data;

        /// <summary>
        /// Wraps the TextReader in a new FieldReader and delegates to the overload below.
        /// </summary>
        public static Result<PTMFile, FieldReader.ParseError> Read(TextReader reader)
        {
            return Read(new FieldReader(reader));
        }

        /// <summary>
        /// Read <see cref="PTMFile"/> from <see cref="TextReader"/> using <see cref="FieldReader"/>.
        /// </summary>
        /// <param name="reader"></param>
        public static Result<PTMFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            // A list gathers the rows, because their number is known only once the input runs out.
            PTMFile file = new PTMFile();
            List<Datum> dataList = new List<Datum>();

            // IsEOF is checked before each row. If it is already true, no row is read and Data
            // ends up empty once ReadEnd succeeds. A row cut short fails inside Datum.Read
            // instead.
            while (!reader.IsEOF())
            {
                var readDatum = Datum.Read(reader);
                if (!readDatum.IsSuccess)
                {
                    return Result<PTMFile, FieldReader.ParseError>.NewError(readDatum.Error);
                }
                dataList.Add(readDatum.Value);
            }

            // Assigning Data after this check means a failed end check returns only the error and
            // no file.
            var readEnd = reader.ReadEnd();
            if (!readEnd.IsSuccess)
            {
                return Result<PTMFile, FieldReader.ParseError>.NewError(readEnd.Error);
            }
            file.Data = dataList.ToArray();

            return Result<PTMFile, FieldReader.ParseError>.NewSuccess(file);
        }

        /// <summary>
        /// Produces a title line and then one line per row; unlike the other file types, no blank
        /// line follows.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("重測系統 宗地資料檔");

            foreach (var datum in Data)
            {
                str.AppendLine(datum.ToString());
            }

            return str.ToString();
        }

        /// <summary>
        /// One parcel row. Its numeric fields keep the raw values read, with no range checks.
        /// </summary>
        public class Datum
        {
            // Public Properties
            public (int, int) OriginalLandNumber;
            public int OriginalSegmentNumber;
            public int NewSegmentNumber;
            public int BorderPointCount;
            public int LandInTheMiddle;
            public int LandCategory;
            public double OriginalArea;
            public int LandGrade;
            public int InvestigationSituation;
            public int IsPublic;
            public int UsageSituation;
            public int BuildingRegistration;
            public int NumberOfOwners;

            /// <summary>
            /// Reads 14 values in declaration order. The widths are 4, 4, 4, 4, 4 and 2, then a
            /// whitespace gap, then 2, 11 (6 decimals), 2, 3, 2, 2, 2 and 4, and finally the
            /// newline. The fixed fields add up to 50 characters, not counting the gap.
            /// </summary>
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                Datum datum = new Datum();

                var readOriginalLandNumberA = reader.ReadInt(4);
                if (!readOriginalLandNumberA.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readOriginalLandNumberA.Error);
                }
                // OriginalLandNumber is a value-tuple field, so each part is set directly on the
                // datum without building a new tuple.
                datum.OriginalLandNumber.Item1 = readOriginalLandNumberA.Value;

                var readOriginalLandNumberB = reader.ReadInt(4);
                if (!readOriginalLandNumberB.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readOriginalLandNumberB.Error);
                }
                datum.OriginalLandNumber.Item2 = readOriginalLandNumberB.Value;

                var readOriginalSegmentNumber = reader.ReadInt(4);
                if (!readOriginalSegmentNumber.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readOriginalSegmentNumber.Error);
                }
                datum.OriginalSegmentNumber = readOriginalSegmentNumber.Value;

                var readNewSegmentNumber = reader.ReadInt(4);
                if (!readNewSegmentNumber.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readNewSegmentNumber.Error);
                }
                datum.NewSegmentNumber = readNewSegmentNumber.Value;

                var readBorderPointCount = reader.ReadInt(4);
                if (!readBorderPointCount.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readBorderPointCount.Error);
                }
                datum.BorderPointCount = readBorderPointCount.Value;

                var readLandInTheMiddle = reader.ReadInt(2);
                if (!readLandInTheMiddle.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readLandInTheMiddle.Error);
                }
                datum.LandInTheMiddle = readLandInTheMiddle.Value;


                // The only non-numeric separator in the row. Whatever ReadWhiteSpace accepts here
                // sits between the two-digit field above and the land category, and it is not
                // stored.
                var readWhiteSpace = reader.ReadWhiteSpace();
                if (!readWhiteSpace.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readWhiteSpace.Error);
                }


                var readLandCategory = reader.ReadInt(2);
                if (!readLandCategory.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readLandCategory.Error);
                }
                datum.LandCategory = readLandCategory.Value;

                // Eleven characters wide with six decimals, the same layout ToString uses for the
                // area.
                var readOriginalArea = reader.ReadFloat(11, 6);
                if (!readOriginalArea.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readOriginalArea.Error);
                }
                datum.OriginalArea = readOriginalArea.Value;

                var readLandGrade = reader.ReadInt(2);
                if (!readLandGrade.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readLandGrade.Error);
                }
                datum.LandGrade = readLandGrade.Value;

                var readInvestigationSituation = reader.ReadInt(3);
                if (!readInvestigationSituation.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readInvestigationSituation.Error);
                }
                datum.InvestigationSituation = readInvestigationSituation.Value;

                var readIsPublic = reader.ReadInt(2);
                if (!readIsPublic.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readIsPublic.Error);
                }
                datum.IsPublic = readIsPublic.Value;

                var readUsageSituation = reader.ReadInt(2);
                if (!readUsageSituation.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readUsageSituation.Error);
                }
                datum.UsageSituation = readUsageSituation.Value;

                var readBuildingRegistration = reader.ReadInt(2);
                if (!readBuildingRegistration.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readBuildingRegistration.Error);
                }
                datum.BuildingRegistration = readBuildingRegistration.Value;

                var readNumberOfOwners = reader.ReadInt(4);
                if (!readNumberOfOwners.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readNumberOfOwners.Error);
                }
                datum.NumberOfOwners = readNumberOfOwners.Value;

                // The row is complete only after its newline; the caller then checks IsEOF again
                // before reading the next row.
                var readNewline = reader.ReadNewline();
                if (!readNewline.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readNewline.Error);
                }

                return Result<Datum, FieldReader.ParseError>.NewSuccess(datum);
            }

            /// <summary>
            /// Builds one comma-separated line of labelled fields, each padded to its file width.
            /// The original land number appears as "A-B", right-aligned in nine characters.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                str.Append($"原地號: {$"{OriginalLandNumber.Item1}-{OriginalLandNumber.Item2}",9},");
                str.Append($"原段號: {OriginalSegmentNumber,4},");
                str.Append($"新段號: {NewSegmentNumber,4},");
                str.Append($"界址點數: {BorderPointCount,4},");
                str.Append($"有無地中地: {LandInTheMiddle,2},");
                str.Append($"地目: {LandCategory,2},");
                str.Append($"原登記面積: {OriginalArea,11:F6},");
                str.Append($"等則: {LandGrade,2},");
                str.Append($"調查情形: {InvestigationSituation,3},");
                str.Append($"公私有: {IsPublic,2},");
                str.Append($"使用情形: {UsageSituation,2},");
                str.Append($"建物登記: {BuildingRegistration,2},");
                str.Append($"所有權人數: {NumberOfOwners,4}");

                return str.ToString();
            }
        }
    }
}

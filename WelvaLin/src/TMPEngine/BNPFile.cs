/*
 * Parses and writes a fixed-width text file that lists parcels and their border points. The header
 * line holds a two-character office code, a four-digit segment number and a five-digit line count.
 * Read consumes the header, then calls Datum.Read until the reader's line counter passes that
 * count, and finally hands the rest to ReadEnd. Write emits the same header with a count
 * recomputed from the data, then lets each Datum write its own rows. A parcel's points are split
 * across rows of at most 11. Each row repeats the land number, a row serial number and the point
 * total, so one Datum can span several lines. The first failing field stops the whole operation
 * and its error is returned.
 */
namespace WelvaLin.TMPEngine
{
    using System.Text;
    using System.IO;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public class BNPFile : CadastreFile
    {
        // Public Properties
        public string LandOfficeCode;
        /// <summary>
        /// Four-digit header field that directly follows the office code.
        /// </summary>
        public int NewSegmentNumber;

        /// <summary>
        /// Parcels in file order. Write, ToString and ComputeTotalDataLineNumber all dereference
        /// it, so it must be set before any of them is called.
        /// </summary>
        public Datum[] Data;

        /// <summary>
        /// Wraps the TextReader in a new FieldReader and delegates to the overload below, so both
        /// entry points parse identically.
        /// </summary>
        public static Result<BNPFile, FieldReader.ParseError> Read(TextReader reader)
        {
            return Read(new FieldReader(reader));
        }

        /// <summary>
        /// Read <see cref="BNPFile"/> from <see cref="TextReader"/> using <see cref="FieldReader"/>.
        /// </summary>
        /// <param name="reader"></param>
        public static Result<BNPFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            // Fields are filled in header order. On any failure the partly built file is dropped
            // and only the error travels back to the caller.
            BNPFile file = new BNPFile();
            // Kept only in a local and not stored on the file, because Write derives this value
            // from Data instead.
            int totalBorderPointsNumber;

            var readLandOfficeCode = reader.ReadStr(2);
            if (!readLandOfficeCode.IsSuccess)
            {
                return Result<BNPFile, FieldReader.ParseError>.NewError(readLandOfficeCode.Error);
            }
            file.LandOfficeCode = readLandOfficeCode.Value;

            var readNewSegmentNumber = reader.ReadInt(4);
            if (!readNewSegmentNumber.IsSuccess)
            {
                return Result<BNPFile, FieldReader.ParseError>.NewError(readNewSegmentNumber.Error);
            }
            file.NewSegmentNumber = readNewSegmentNumber.Value;

            // In this five-digit slot Write puts ComputeTotalDataLineNumber, which counts data
            // rows, not points.
            var readTotalBorderPointsNumber = reader.ReadInt(5);
            if (!readTotalBorderPointsNumber.IsSuccess)
            {
                return Result<BNPFile, FieldReader.ParseError>.NewError(readTotalBorderPointsNumber.Error);
            }
            totalBorderPointsNumber = readTotalBorderPointsNumber.Value;

            // The header must end after its three fields; the first data row starts on the next
            // line.
            var readNewline = reader.ReadNewline();
            if (!readNewline.IsSuccess)
            {
                return Result<BNPFile, FieldReader.ParseError>.NewError(readNewline.Error);
            }

            var dataList = new List<Datum>();
            // The bound is the reader's Line position rather than a count of Datum objects,
            // because one Datum can consume several rows. The check runs only before each Datum,
            // so a parcel whose rows run past the count is still read whole.
            while (reader.Line <= totalBorderPointsNumber)
            {
                var readDatum = Datum.Read(reader);
                if (!readDatum.IsSuccess)
                {
                    return Result<BNPFile, FieldReader.ParseError>.NewError(readDatum.Error);
                }
                dataList.Add(readDatum.Value);
            }
            file.Data = dataList.ToArray();

            // Whatever follows the counted rows goes to ReadEnd, and its failure fails the whole
            // read.
            var readEnd = reader.ReadEnd();
            if (!readEnd.IsSuccess)
            {
                return Result<BNPFile, FieldReader.ParseError>.NewError(readEnd.Error);
            }

            return Result<BNPFile, FieldReader.ParseError>.NewSuccess(file);
        }

        /// <summary>
        /// Wraps the TextWriter in a new FieldWriter and delegates to the overload below.
        /// </summary>
        public Result<FieldWriter.WriteError> Write(TextWriter writer)
        {
            return Write(new FieldWriter(writer));
        }

        /// <summary>
        /// On failure the same Result is returned after its Where text is extended with the field
        /// name. Nested calls append the outer context after the inner one, for example " in
        /// BorderPoints[3].Item2 in Data[2]".
        /// </summary>
        public Result<FieldWriter.WriteError> Write(FieldWriter writer)
        {
            var writeLandOfficeCode = writer.WriteStr(LandOfficeCode, 2);
            if (!writeLandOfficeCode.IsSuccess)
            {
                writeLandOfficeCode.Error.Where += " in LandOfficeCode";
                return writeLandOfficeCode;
            }

            var writeNewSegmentNumber = writer.WriteInt(NewSegmentNumber, 4);
            if (!writeNewSegmentNumber.IsSuccess)
            {
                writeNewSegmentNumber.Error.Where += " in NewSegmentNumber";
                return writeNewSegmentNumber;
            }

            // Derived rather than stored. For two parcels with 25 and 4 points it is 3 + 1 = 4
            // rows, which is what Read's line bound expects.
            var totalBorderPointsNumber = ComputeTotalDataLineNumber();

            var writeTotalBorderPointsNumber = writer.WriteInt(totalBorderPointsNumber, 5);
            if (!writeTotalBorderPointsNumber.IsSuccess)
            {
                writeTotalBorderPointsNumber.Error.Where += " in TotalDataLineNumber";
                return writeTotalBorderPointsNumber;
            }

            writer.WriteNewline();

            for (var i = 0; i < Data.Length; ++i)
            {
                var writeDatum = Data[i].Write(writer);
                if (!writeDatum.IsSuccess)
                {
                    writeDatum.Error.Where += String.Format(" in Data[{0}]", i);
                    return writeDatum;
                }
            }

            // Reached only when every row was written; each error path returns before this flush.
            writer.Flush();

            return Result<FieldWriter.WriteError>.NewSuccess();
        }

        /// <summary>
        /// Sums each parcel's row count; an empty Data array gives 0.
        /// </summary>
        public int ComputeTotalDataLineNumber()
        {
            return Data.Sum(datum => datum.ComputeDataLineNumber());
        }

        /// <summary>
        /// Produces a title line, one line with the office code and segment number, one line per
        /// Datum, and a trailing blank line. The header count is not shown.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("複丈系統整合版 地號界址檔");

            str.AppendFormat("地政事務所代碼: \"{0}\", 新段號: {1}", LandOfficeCode, NewSegmentNumber);
            str.AppendLine();

            foreach (var datum in Data)
            {
                str.AppendLine(datum.ToString());
            }

            str.AppendLine();

            return str.ToString();
        }

        /// <summary>
        /// One parcel: a land number in two four-digit parts, plus its border points, each a single
        /// character followed by a five-digit number.
        /// </summary>
        public class Datum
        {
            // "界址點編號" part need to split 11 data per line.
            private const int MAX_ROW_POINT_COUNT = 11;

            // Because of padding after "界址點編號" part.
            private const int DATA_LINE_WIDTH = 81;


            // Public Properties
            public (int, int) NewLandNumber;
            /// <summary>
            /// Sized from the point total on the parcel's first row; each later row fills its own
            /// slice of 11 by serial number.
            /// </summary>
            public (char, int)[] BorderPoints;

            /// <summary>
            /// Reads consecutive rows of one parcel. Each row carries land numbers A and B, a
            /// three-digit serial, the total point count and that row's share of the points. The
            /// first row allocates BorderPoints, and every later row must repeat the same land
            /// number and total. A row with a wrong serial or a mismatched header returns a
            /// SemanticError that points at the start of that row.
            /// </summary>
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                Datum datum = new Datum();
                // Serial number of the last accepted row; 0 means no row has been read yet, so the
                // first row must carry serial 1.
                int currSerialNumber = 0;

                int newLandNumberA, newLandNumberB, serialNumber, totalBorderPoints;

                // A do-while always reads at least one row. A total of 0 still consumes a row that
                // carries no points.
                do
                {
                    // For semantic check
                    var line = reader.Line;
                    // Together with line, this is the position before the row's first field, so
                    // semantic errors point at the row start, not where reading stopped.
                    var column = reader.Column;

                    var readLandNumberA = reader.ReadInt(4);
                    if (!readLandNumberA.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(readLandNumberA.Error);
                    }
                    newLandNumberA = readLandNumberA.Value;

                    var readLandNumberB = reader.ReadInt(4);
                    if (!readLandNumberB.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(readLandNumberB.Error);
                    }
                    newLandNumberB = readLandNumberB.Value;

                    var readSerialNumber = reader.ReadInt(3);
                    if (!readSerialNumber.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(readSerialNumber.Error);
                    }
                    serialNumber = readSerialNumber.Value;

                    var readTotalBorderPoints = reader.ReadInt(4);
                    if (!readTotalBorderPoints.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(readTotalBorderPoints.Error);
                    }
                    totalBorderPoints = readTotalBorderPoints.Value;

                    // Only the first row initialises the parcel, so the comparison below is
                    // trivially true for it and only tests later rows.
                    if (currSerialNumber == 0)
                    {
                        datum.NewLandNumber.Item1 = newLandNumberA;
                        datum.NewLandNumber.Item2 = newLandNumberB;
                        datum.BorderPoints = new (char, int)[totalBorderPoints];
                    }
                    // Serials must run 1, 2, 3 with no gaps. A parcel that starts at 2 or repeats
                    // a number fails here.
                    if (serialNumber != currSerialNumber + 1)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(
                            new FieldReader.SemanticError { Line = line, Column = column });
                    }
                    currSerialNumber = serialNumber;
                    if (datum.NewLandNumber.Item1 != newLandNumberA ||
                        datum.NewLandNumber.Item2 != newLandNumberB ||
                        datum.BorderPoints.Length != totalBorderPoints)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(
                            new FieldReader.SemanticError { Line = line, Column = column });
                    }

                    // Row n covers indices (n-1)*11 up to min(total, n*11). For a total of 25, row
                    // 1 reads 0–10, row 2 reads 11–21 and row 3 reads 22–24.
                    int currlimit = Math.Min(totalBorderPoints, serialNumber * MAX_ROW_POINT_COUNT);
                    // Warning: Be careful of the index used below!

                    for (int i = (serialNumber - 1) * MAX_ROW_POINT_COUNT; i < currlimit; ++i)
                    {
                        var readChar = reader.ReadChar();
                        if (!readChar.IsSuccess)
                        {
                            return Result<Datum, FieldReader.ParseError>.NewError(readChar.Error);
                        }
                        // Assigning through BorderPoints[i] changes the array element in place,
                        // because the value tuple is stored in the array itself.
                        datum.BorderPoints[i].Item1 = readChar.Value;

                        var readCharInt = reader.ReadInt(5);
                        if (!readCharInt.IsSuccess)
                        {
                            return Result<Datum, FieldReader.ParseError>.NewError(readCharInt.Error);
                        }
                        datum.BorderPoints[i].Item2 = readCharInt.Value;
                    }

                    // After the newline, the loop condition decides whether another row follows.
                    // With 25 points it stops after row 3, since 25 > 33 is false; with exactly 11
                    // points one row suffices.
                    var readNewline = reader.ReadNewline();
                    if (!readNewline.IsSuccess)
                    {
                        return Result<Datum, FieldReader.ParseError>.NewError(readNewline.Error);
                    }
                } while (totalBorderPoints > serialNumber * MAX_ROW_POINT_COUNT);

                return Result<Datum, FieldReader.ParseError>.NewSuccess(datum);
            }

            /// <summary>
            /// Emits ceil(Length / 11) rows. Each row repeats the land number, its serial and the
            /// full point count, then its slice of points, then padding and a newline. An empty
            /// BorderPoints writes no rows.
            /// </summary>
            public Result<FieldWriter.WriteError> Write(FieldWriter writer)
            {
                int currSerialNumber = 0;

                // Tested before the increment, so with 25 points the body runs for serials 1, 2
                // and 3.
                while (this.BorderPoints.Length > currSerialNumber * MAX_ROW_POINT_COUNT)
                {
                    currSerialNumber++;

                    var writeNewLandNumberA = writer.WriteInt(this.NewLandNumber.Item1, 4);
                    if (!writeNewLandNumberA.IsSuccess)
                    {
                        writeNewLandNumberA.Error.Where += " in NewLandNumber.Item1";
                        return writeNewLandNumberA;
                    }

                    var writeNewLandNumberB = writer.WriteInt(this.NewLandNumber.Item2, 4);
                    if (!writeNewLandNumberB.IsSuccess)
                    {
                        writeNewLandNumberB.Error.Where += " in NewLandNumber.Item2";
                        return writeNewLandNumberB;
                    }

                    var writeCurrSerialNumber = writer.WriteInt(currSerialNumber, 3);
                    if (!writeCurrSerialNumber.IsSuccess)
                    {
                        writeCurrSerialNumber.Error.Where += " in currSerialNumber";
                        return writeCurrSerialNumber;
                    }

                    // Every row repeats the total, and Read checks it against the first row.
                    var writeBorderPointsLength = writer.WriteInt(this.BorderPoints.Length, 4);
                    if (!writeBorderPointsLength.IsSuccess)
                    {
                        writeBorderPointsLength.Error.Where += " in BorderPoints.Length";
                        return writeBorderPointsLength;
                    }

                    // Uses the same slice bounds as Read, so written points land back at the same
                    // indices when read again.
                    int currlimit = Math.Min(this.BorderPoints.Length, currSerialNumber * MAX_ROW_POINT_COUNT);
                    // Warning: Be careful of the index used below!

                    for (int i = (currSerialNumber - 1) * MAX_ROW_POINT_COUNT; i < currlimit; ++i)
                    {
                        var writeBorderPointsItem1 = writer.WriteChar(BorderPoints[i].Item1);
                        if (!writeBorderPointsItem1.IsSuccess)
                        {
                            writeBorderPointsItem1.Error.Where += $" in BorderPoints[{i}].Item1";
                            return writeBorderPointsItem1;
                        }

                        var writeBorderPointsItem2 = writer.WriteInt(BorderPoints[i].Item2, 5);
                        if (!writeBorderPointsItem2.IsSuccess)
                        {
                            writeBorderPointsItem2.Error.Where += $" in BorderPoints[{i}].Item2";
                            return writeBorderPointsItem2;
                        }
                    }

                    // Data Line Padding
                    writer.PaddingTo(DATA_LINE_WIDTH);
                    // A full row is 4 + 4 + 3 + 4 = 15 characters of header plus 11 × 6 characters
                    // of points, 81 in all, which equals DATA_LINE_WIDTH.
                    writer.WriteNewline();
                }

                return Result<FieldWriter.WriteError>.NewSuccess();
            }

            /// <summary>
            /// Ceiling division without floating point: 25 points give (25 + 10) / 11 = 3 rows, 11
            /// points give 1 and 0 points give 0.
            /// </summary>
            public int ComputeDataLineNumber()
            {
                return (BorderPoints.Length + (MAX_ROW_POINT_COUNT - 1)) / MAX_ROW_POINT_COUNT;
            }

            /// <summary>
            /// Shows the land number as "A-B" right-aligned in four characters. Each point's
            /// character and number are joined and left-padded to six, and the points are separated
            /// by commas.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                str.Append($"新地號: {$"{NewLandNumber.Item1}-{NewLandNumber.Item2}",4}, 界址點: [{String.Join(",", BorderPoints.Select(tuple => (tuple.Item1.ToString() + tuple.Item2.ToString()).PadLeft(6)))}]");

                return str.ToString();
            }
        }
    }
}

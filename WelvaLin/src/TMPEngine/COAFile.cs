/*
 * Reads and writes a fixed-width coordinate file made of one header line and then exactly as many
 * point rows as the header states. The header holds the office code, segment number and four
 * further numeric fields, then a five-digit row count. Read parses the header, sizes Data from the
 * count, calls Datum.Read once per row and then hands the rest to ReadEnd. Write emits the same
 * header with the count taken from Data.Length, then lets each Datum write its row. Each row holds
 * a point number, a confirm character, the Y and X coordinates and a category character. Reading
 * and writing both stop at the first failing field and return its error.
 */
namespace WelvaLin.TMPEngine
{
    using System.IO;
    using System.Text;

    using WelvaLin.Geometry;

    public class COAFile : CadastreFile
    {
        // Public Properties
        public string LandOfficeCode;
        /// <summary>
        /// These header fields follow the two-character office code in declaration order, with
        /// widths 4, 5, 1, 1 and 5. They are stored as read and never checked against the rows.
        /// </summary>
        public int NewSegmentNumber;
        public int MaxPointNumber;
        public int DataSource;
        public int CoordinateSystemCategroy;
        public int Scale;

        /// <summary>
        /// Point rows in file order. Its length, not a stored field, becomes the header's row count
        /// on Write.
        /// </summary>
        public Datum[] Data;

        /// <summary>
        /// Wraps the TextReader in a new FieldReader and delegates to the overload below.
        /// </summary>
        public static Result<COAFile, FieldReader.ParseError> Read(TextReader reader)
        {
            return Read(new FieldReader(reader));
        }

        /// <summary>
        /// Read <see cref="COAFile"/> from <see cref="TextReader"/> using <see cref="FieldReader"/>.
        /// </summary>
        /// <param name="reader"></param>
        public static Result<COAFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            // Header fields are filled one by one; the first failure discards the file object and
            // returns only the error.
            COAFile file = new COAFile();

            var readLandOfficeCode = reader.ReadStr(2);
            if (!readLandOfficeCode.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readLandOfficeCode.Error);
            }
            file.LandOfficeCode = readLandOfficeCode.Value;

            var readNewSegmentNumber = reader.ReadInt(4);
            if (!readNewSegmentNumber.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readNewSegmentNumber.Error);
            }
            file.NewSegmentNumber = readNewSegmentNumber.Value;

            var readMaxPointNumber = reader.ReadInt(5);
            if (!readMaxPointNumber.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readMaxPointNumber.Error);
            }
            file.MaxPointNumber = readMaxPointNumber.Value;

            var readDataSource = reader.ReadInt(1);
            if (!readDataSource.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readDataSource.Error);
            }
            file.DataSource = readDataSource.Value;

            var readCoordinateSystemCategroy = reader.ReadInt(1);
            if (!readCoordinateSystemCategroy.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readCoordinateSystemCategroy.Error);
            }
            file.CoordinateSystemCategroy = readCoordinateSystemCategroy.Value;

            var readScale = reader.ReadInt(5);
            if (!readScale.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readScale.Error);
            }
            file.Scale = readScale.Value;

            // Five-digit count of the rows that follow. It is used only to size Data and is not
            // kept on the file.
            var readDataLength = reader.ReadInt(5);
            if (!readDataLength.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readDataLength.Error);
            }
            int dataLength = readDataLength.Value;

            var readNewline = reader.ReadNewline();
            if (!readNewline.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readNewline.Error);
            }

            // The array is sized before any row is read, so the loop reads exactly that many rows.
            // A count of 0 goes straight to ReadEnd.
            file.Data = new Datum[dataLength];
            for (int i = 0; i < dataLength; ++i)
            {
                var readDatum = Datum.Read(reader);
                if (!readDatum.IsSuccess)
                {
                    return Result<COAFile, FieldReader.ParseError>.NewError(readDatum.Error);
                }
                file.Data[i] = readDatum.Value;
            }

            // Any rows beyond the count are left for ReadEnd, and its failure fails the whole
            // read.
            var readEnd = reader.ReadEnd();
            if (!readEnd.IsSuccess)
            {
                return Result<COAFile, FieldReader.ParseError>.NewError(readEnd.Error);
            }

            return Result<COAFile, FieldReader.ParseError>.NewSuccess(file);
        }

        /// <summary>
        /// Wraps the TextWriter in a new FieldWriter and delegates to the overload below.
        /// </summary>
        public Result<FieldWriter.WriteError> Write(TextWriter writer)
        {
            return Write(new FieldWriter(writer));
        }

        /// <summary>
        /// Mirrors Read field for field. Each error gets its field name appended to Where, and a
        /// row error also gets its index, for example " in Point.x in Data[4]".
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

            var writeMaxPointNumber = writer.WriteInt(MaxPointNumber, 5);
            if (!writeMaxPointNumber.IsSuccess)
            {
                writeMaxPointNumber.Error.Where += " in MaxPointNumber";
                return writeMaxPointNumber;
            }

            var writeDataSource = writer.WriteInt(DataSource, 1);
            if (!writeDataSource.IsSuccess)
            {
                writeDataSource.Error.Where += " in DataSource";
                return writeDataSource;
            }

            var writeCoordinateSystemCategroy = writer.WriteInt(CoordinateSystemCategroy, 1);
            if (!writeCoordinateSystemCategroy.IsSuccess)
            {
                writeCoordinateSystemCategroy.Error.Where += " in CoordinateSystemCategroy";
                return writeCoordinateSystemCategroy;
            }

            var writeScale = writer.WriteInt(Scale, 5);
            if (!writeScale.IsSuccess)
            {
                writeScale.Error.Where += " in Scale";
                return writeScale;
            }

            // Writing Data.Length keeps the header count equal to the number of rows emitted
            // below.
            var writeDataLength = writer.WriteInt(Data.Length, 5);
            if (!writeDataLength.IsSuccess)
            {
                writeDataLength.Error.Where += " in Data.Length";
                return writeDataLength;
            }

            writer.WriteNewline();

            for (int i = 0; i < Data.Length; ++i)
            {
                var writeDatum = Data[i].Write(writer);
                if (!writeDatum.IsSuccess)
                {
                    writeDatum.Error.Where += $" in Data[{i}]";
                    return writeDatum;
                }
            }

            // Runs only after every row was written; each error path returns before it.
            writer.Flush();

            return Result<FieldWriter.WriteError>.NewSuccess();
        }

        /// <summary>
        /// Produces a title line, one line of header values, one line per row, and a trailing blank
        /// line. The row count is not shown.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("複丈系統整合版 地號界址檔");

            str.AppendFormat("地政事務所代碼: \"{0}\", 新段號: {1}, 最大點號: {2}, 坐標資料來源: {3}, 坐標系統總類: {4}, 比例尺: {5}", LandOfficeCode, NewSegmentNumber, MaxPointNumber, DataSource, CoordinateSystemCategroy, Scale);
            str.AppendLine();

            foreach (var datum in Data)
            {
                str.AppendLine(datum.ToString());
            }

            str.AppendLine();

            return str.ToString();
        }

        /// <summary>
        /// One point row, 5 + 1 + 16 + 15 + 1 = 38 characters before the newline.
        /// </summary>
        public class Datum
        {
            // Public Properties
            public int PointNumber;
            // "Y" or "N"
            public char Confirm;
            /// <summary>
            /// Filled Y first, then X, matching the order of the fields in the row.
            /// </summary>
            public GeoPoint Point;
            public char Category;

            /// <summary>
            /// Reads in order: point number (5), confirm character, Y (16 wide, 8 decimals), X (15
            /// wide, 8 decimals), category character, then the newline. Confirm is stored as read
            /// and not compared with "Y" or "N".
            /// </summary>
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                Datum datum = new Datum();

                var readPointNumber = reader.ReadInt(5);
                if (!readPointNumber.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readPointNumber.Error);
                }
                datum.PointNumber = readPointNumber.Value;

                var readConfirm = reader.ReadChar();
                if (!readConfirm.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readConfirm.Error);
                }
                datum.Confirm = readConfirm.Value;

                // The GeoPoint is created before its coordinates are assigned one at a time below.
                datum.Point = new GeoPoint();

                // Y precedes X in the row, and its field is one character wider.
                var readPointY = reader.ReadFloat(16, 8);
                if (!readPointY.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readPointY.Error);
                }
                datum.Point.y = readPointY.Value;

                var readPointX = reader.ReadFloat(15, 8);
                if (!readPointX.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readPointX.Error);
                }
                datum.Point.x = readPointX.Value;

                var readCategory = reader.ReadChar();
                if (!readCategory.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readCategory.Error);
                }
                datum.Category = readCategory.Value;

                var readNewline = reader.ReadNewline();
                if (!readNewline.IsSuccess)
                {
                    return Result<Datum, FieldReader.ParseError>.NewError(readNewline.Error);
                }

                return Result<Datum, FieldReader.ParseError>.NewSuccess(datum);
            }

            /// <summary>
            /// Writes the same fields in the same order, with the same widths and decimal counts as
            /// Read. Each failure names the field in Where.
            /// </summary>
            public Result<FieldWriter.WriteError> Write(FieldWriter writer)
            {
                var writePointNumber = writer.WriteInt(PointNumber, 5);
                if (!writePointNumber.IsSuccess)
                {
                    writePointNumber.Error.Where += " in PointNumber";
                    return writePointNumber;
                }
                var writeConfirm = writer.WriteChar(Confirm);
                if (!writeConfirm.IsSuccess)
                {
                    writeConfirm.Error.Where += " in Confirm";
                    return writeConfirm;
                }

                var writePointY = writer.WriteFloat(Point.y, 16, 8);
                if (!writePointY.IsSuccess)
                {
                    writePointY.Error.Where += " in Point.y";
                    return writePointY;
                }
                var writePointX = writer.WriteFloat(Point.x, 15, 8);
                if (!writePointX.IsSuccess)
                {
                    writePointX.Error.Where += " in Point.x";
                    return writePointX;
                }
                var writeCategory = writer.WriteChar(Category);
                if (!writeCategory.IsSuccess)
                {
                    writeCategory.Error.Where += " in Category";
                    return writeCategory;
                }
                writer.WriteNewline();

                return Result<FieldWriter.WriteError>.NewSuccess();
            }

            /// <summary>
            /// One-line summary that shows x before y, the reverse of the row order, using the same
            /// widths and decimal counts as the file fields.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                str.AppendFormat("點號: {0,5}, 確定否: '{1,1}', 坐標: (x={2,15:F8}, y={3,16:F8}), 界標種類: '{4,1}'", PointNumber, Confirm.ToString(), Point.x, Point.y, Category.ToString());

                return str.ToString();
            }
        }
    }
}

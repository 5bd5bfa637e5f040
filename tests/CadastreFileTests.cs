/*
 * Tests the fixed-column cadastral text formats by writing records to text, checking the exact
 * columns, and parsing them back. The helpers `Write`, `Read` and `Fails` turn the `Result` values
 * into test assertions, so each test only states the data and what it expects. PAR, COA and BNP
 * are checked in both directions. BNI, CNT, INN and PTM are only read here. Parse errors are
 * checked for their type, zero-based line and column, and expected format or width, and write
 * errors for their type and the `Where` path.
 */
using System.IO;
using System.Linq;
using WelvaLin.Geometry;
using WelvaLin.TMPEngine;
using Xunit;
using ParseError = WelvaLin.TMPEngine.CadastreFile.FieldReader.ParseError;
using FieldReader = WelvaLin.TMPEngine.CadastreFile.FieldReader;
using FieldWriter = WelvaLin.TMPEngine.CadastreFile.FieldWriter;

namespace WelvaLin.Tests
{
    public class CadastreFileTests
    {
        /// <summary>
        /// Builds a two-record sample. The second record is the edge case: zero grade, zero center
        /// and sheet, and an area of 99999.99 that fills the whole F10.2 field.
        /// </summary>
        static PARFile Par()
        {
            return new PARFile
            {
                LandOfficeCode = "AB",
                NewSegmentNumber = 12,
                PublishDate = (112, 5, 6),
                MaxLandNumber = 345,
                Data = new[]
                {
                    new PARFile.Datum { OriginalLandNumber = (1, 0), OriginalSegmentNumber = 7, OriginalArea = 123.45, NewLandNumber = (1, 1), NewArea = 100.5,
                        LandCategory = 'A', LandGrade = 3, Center = new GeoPoint(250123.4, 2771234.5), SheetDesignation = 12 },
                    new PARFile.Datum { OriginalLandNumber = (2, 0), OriginalSegmentNumber = 7, OriginalArea = 0.5, NewLandNumber = (2, 0), NewArea = 99999.99,
                        LandCategory = 'B', LandGrade = 0, Center = new GeoPoint(0, 0), SheetDesignation = 0 },
                },
            };
        }

        /// <summary>
        /// Takes a method group such as `Par().Write`, runs it against a string buffer, asserts
        /// success with the error message as the failure text, and returns the text.
        /// </summary>
        static string Write(System.Func<TextWriter, Result<FieldWriter.WriteError>> write)
        {
            // Forcing "\n" keeps the output the same on every platform, so splitting on '\n'
            // leaves no '\r' that would break the exact-line comparisons.
            var sw = new StringWriter { NewLine = "\n" };
            var res = write(sw);
            Assert.True(res.IsSuccess, res.Error?.Message);
            return sw.ToString();
        }

        /// <summary>
        /// Unwraps a parse result, failing the test with the parser's message if it did not
        /// succeed.
        /// </summary>
        static T Read<T>(Result<T, ParseError> res)
        {
            Assert.True(res.IsSuccess, res.Error?.Message);
            return res.Value;
        }

        [Fact]
        public void ParcelFileIsWrittenInFixedColumnsAndReadBack()
        {
            // The columns hold a decimal point even where the culture writes a comma.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // sv-SE writes a decimal comma. The try/finally restores the thread's culture so later
            // tests are not affected.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
            try { ParcelFileRoundTrip(); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        static void ParcelFileRoundTrip()
        {
            string text = Write(Par().Write);
            // The header "AB  12    2112 5 6 345" traces as "AB", "  12", then "    2" (the record
            // count, taken from `Data.Length` rather than set), then "112", " 5", " 6", " 345". In
            // each record the center is written y before x, as in "2771234.5250123.4", and a zero
            // center becomes "      0.0     0.0".
            Assert.Equal(new[]
            {
                "AB  12    2112 5 6 345",
                "   1   0   7    123.45   1   1    100.50A 32771234.5250123.4 12",
                "   2   0   7      0.50   2   0  99999.99B 0      0.0     0.0  0",
            }, text.TrimEnd('\n').Split('\n'));

            PARFile back = Read(PARFile.Read(new StringReader(text)));
            Assert.Equal(("AB", 12, (112, 5, 6), 345), (back.LandOfficeCode, back.NewSegmentNumber, back.PublishDate, back.MaxLandNumber));
            Assert.Equal(2, back.Data.Length);
            PARFile.Datum d = back.Data[0];
            Assert.Equal(((1, 0), 7, 123.45, (1, 1), 100.5, 'A', 3, 12), (d.OriginalLandNumber, d.OriginalSegmentNumber, d.OriginalArea, d.NewLandNumber, d.NewArea, d.LandCategory, d.LandGrade, d.SheetDesignation));
            // The center comes back as x and y even though its columns hold y first.
            Assert.Equal((250123.4, 2771234.5), (d.Center.x, d.Center.y));
            // 99999.99 passes through the ten-character field without loss.
            Assert.Equal(99999.99, back.Data[1].NewArea);
        }

        [Fact]
        public void CoordinateAndBorderPointFilesReadBackWhatTheyWrite()
        {
            var coa = new COAFile
            {
                LandOfficeCode = "CD", NewSegmentNumber = 1, MaxPointNumber = 999, DataSource = 1, CoordinateSystemCategroy = 2, Scale = 1000,
                Data = new[]
                {
                    new COAFile.Datum { PointNumber = 1, Confirm = 'Y', Point = new GeoPoint(250123.12345678, 2771234.12345678), Category = '1' },
                    new COAFile.Datum { PointNumber = 2, Confirm = 'N', Point = new GeoPoint(0.5, 7), Category = ' ' },
                },
            };
            COAFile coaBack = Read(COAFile.Read(new StringReader(Write(coa.Write))));
            Assert.Equal(("CD", 1, 999, 1, 2, 1000), (coaBack.LandOfficeCode, coaBack.NewSegmentNumber, coaBack.MaxPointNumber, coaBack.DataSource, coaBack.CoordinateSystemCategroy, coaBack.Scale));
            Assert.Equal(new[] { (1, 'Y', '1'), (2, 'N', ' ') }, coaBack.Data.Select(p => (p.PointNumber, p.Confirm, p.Category)));
            // Compares to eight decimal places, so conversion error beyond that is tolerated.
            Assert.Equal(250123.12345678, coaBack.Data[0].Point.x, 8);
            Assert.Equal(2771234.12345678, coaBack.Data[0].Point.y, 8);
            // Whole and half coordinates come back unchanged.
            Assert.Equal((0.5, 7.0), (coaBack.Data[1].Point.x, coaBack.Data[1].Point.y));

            // Twelve points take two lines of eleven at most; three take one.
            var bnp = new BNPFile
            {
                LandOfficeCode = "EF", NewSegmentNumber = 3,
                Data = new[]
                {
                    new BNPFile.Datum { NewLandNumber = (10, 1), BorderPoints = Enumerable.Range(1, 12).Select(i => ('P', i * 100)).ToArray() },
                    new BNPFile.Datum { NewLandNumber = (11, 0), BorderPoints = new[] { ('Q', 1), ('Q', 2), ('R', 99999) } },
                },
            };
            string text = Write(bnp.Write);
            string[] lines = text.TrimEnd('\n').Split('\n');
            // The last number is 3 although there are only two records. It counts data lines: 12
            // points need 2 lines and 3 points need 1.
            Assert.Equal("EF   3    3", lines[0]);
            Assert.Equal(3, lines.Length - 1);
            // Every data line is padded to 81 characters, including the short last line of a
            // record.
            Assert.All(lines.Skip(1), l => Assert.Equal(81, l.Length));
            BNPFile bnpBack = Read(BNPFile.Read(new StringReader(text)));
            Assert.Equal(("EF", 3), (bnpBack.LandOfficeCode, bnpBack.NewSegmentNumber));
            // Border points are joined into strings because the arrays inside the tuples would
            // otherwise compare by reference.
            Assert.Equal(bnp.Data.Select(d => (d.NewLandNumber, string.Join(",", d.BorderPoints))), bnpBack.Data.Select(d => (d.NewLandNumber, string.Join(",", d.BorderPoints))));
        }

        [Fact]
        public void ReadOnlyFormatsTakeTheirFixedColumns()
        {
            // Row header: land number (12,3), segment 45, the row index in {0,3}, arc 0,
            // land-in-the-middle 1, and a count of 12 points. Each point is a letter and a
            // four-wide number, five characters in all.
            string head = "  12   3  45{0,3} 0 1  12";
            string pts1 = string.Concat(Enumerable.Range(1, 11).Select(i => $"P{i,4}"));
            // Row 1 carries eleven points and row 2 carries the twelfth, padded with blanks. A
            // one-point record and a trailing blank line follow.
            string bniText = string.Format(head, 1) + pts1 + "\n" + string.Format(head, 2) + "Q  12   \n" + "   9   0  45  1 0 0   1X   1\n\n";
            BNIFile bni = Read(BNIFile.Read(new StringReader(bniText)));
            Assert.Equal(2, bni.Data.Length);
            Assert.Equal(((12, 3), 45, 0, 1), (bni.Data[0].OriginalLandNumber, bni.Data[0].OriginalSegmentNumber, bni.Data[0].Arc, bni.Data[0].LandInTheMiddle));
            // The two rows are merged into one record of 12 points.
            Assert.Equal(12, bni.Data[0].BorderPoints.Length);
            Assert.Equal(('P', 11), bni.Data[0].BorderPoints[10]);
            Assert.Equal(('Q', 12), bni.Data[0].BorderPoints[11]);
            Assert.Equal(new[] { ('X', 1) }, bni.Data[1].BorderPoints);

            // CNT lines end in CRLF. The point number keeps its text "A12", and the first
            // coordinate column is y.
            CNTFile cnt = Read(CNTFile.Read(new StringReader("   A12 2771234.567 250123.456\r\n   123       0.500      1.000\r\n")));
            Assert.Equal(new[] { ("A12", 250123.456, 2771234.567), ("123", 1.0, 0.5) }, cnt.Data.Select(d => (d.BorderPointNumber, d.Point.x, d.Point.y)));

            INNFile inn = Read(INNFile.Read(new StringReader("   1    2   7    3   4\n  10    0   7   11   0\n")));
            Assert.Equal(new[] { ((1, 2), 7, (3, 4)), ((10, 0), 7, (11, 0)) }, inn.Data.Select(d => (d.OriginalLandNumber, d.OriginalSegmentNumber, d.NewLandNumber)));

            string ptmLine = "   5   1   7   8  12 0  3 123.456789 2  1 1 0 1   3";
            // The second PTM line copies the first with only the land number changed, to check
            // that records are read one per line.
            PTMFile ptm = Read(PTMFile.Read(new StringReader(ptmLine + "\n" + ptmLine.Replace("   5   1", "   6   0"))));
            Assert.Equal(new[] { (5, 1), (6, 0) }, ptm.Data.Select(d => d.OriginalLandNumber));
            PTMFile.Datum p = ptm.Data[0];
            Assert.Equal((7, 8, 12, 0, 3, 123.456789, 2, 1, 1, 0, 1, 3), (p.OriginalSegmentNumber, p.NewSegmentNumber, p.BorderPointCount, p.LandInTheMiddle, p.LandCategory,
                p.OriginalArea, p.LandGrade, p.InvestigationSituation, p.IsPublic, p.UsageSituation, p.BuildingRegistration, p.NumberOfOwners));
        }

        /// <summary>
        /// Asserts the read failed and returns the error so its position can be checked.
        /// </summary>
        static ParseError Fails<T>(Result<T, ParseError> res)
        {
            Assert.False(res.IsSuccess);
            return res.Error;
        }

        [Fact]
        public void BadFieldIsReportedWithItsLineAndColumn()
        {
            // The valid PAR text split into lines, ready to be corrupted. `Join` restores the
            // trailing newline.
            string[] par = Write(Par().Write).TrimEnd('\n').Split('\n');
            string Join(params string[] lines) => string.Join("\n", lines) + "\n";

            // A letter in the first record's original area (columns 12-21) points at the field start.
            var e = Fails(PARFile.Read(new StringReader(Join(par[0], par[1].Substring(0, 15) + "x" + par[1].Substring(16), par[2]))));
            Assert.IsType<FieldReader.FormatError>(e);
            Assert.Equal((1, 12, "F10.2"), (e.Line, e.Column, ((FieldReader.FormatError)e).ExpactedFormat));
            // A sign is not a digit either.
            e = Fails(PARFile.Read(new StringReader(Join(par[0], par[1], "  -2" + par[2].Substring(4)))));
            // "  -2" replaces the first I4 field of the second record, so the error is at column
            // 0.
            Assert.Equal((2, 0, "I4"), (e.Line, e.Column, ((FieldReader.FormatError)e).ExpactedFormat));
            // A line cut short reports the field it ran out in.
            e = Fails(PARFile.Read(new StringReader(Join(par[0], par[1].Substring(0, 30), par[2]))));
            // After 30 characters the line stops inside NewArea (columns 30-39), so the report
            // gives column 30 and width 10.
            Assert.IsType<FieldReader.OutOfRangeError>(e);
            Assert.Equal((1, 30, 10), (e.Line, e.Column, ((FieldReader.OutOfRangeError)e).ExpactedWidth));
            // Text after the last field of a line, or after the declared records.
            e = Fails(PARFile.Read(new StringReader(Join(par[0] + " 9", par[1], par[2]))));
            Assert.IsType<FieldReader.NotWhiteSpaceError>(e);
            // The header is 22 characters long, so the extra " 9" starts at column 22.
            Assert.Equal((0, 22), (e.Line, e.Column));
            e = Fails(PARFile.Read(new StringReader(Join(par[0], par[1], par[2], "", par[2]))));
            Assert.IsType<FieldReader.NotWhiteSpaceError>(e);
            Assert.Equal(4, e.Line);
            // Fewer records than the header declares.
            e = Fails(PARFile.Read(new StringReader(Join(par[0], par[1]))));
            Assert.IsType<FieldReader.EOFError>(e);
            Assert.Equal((2, 0), (e.Line, e.Column));
            // A row of a parcel numbered out of turn is reported at the start of that row.
            string head = "  12   3  45{0,3} 0 0  12";
            // The second row carries row index 3 where 2 is due.
            string bni = string.Format(head, 1) + string.Concat(Enumerable.Repeat("P   1", 11)) + "\n" + string.Format(head, 3) + "P   1\n";
            e = Fails(BNIFile.Read(new StringReader(bni)));
            Assert.IsType<FieldReader.SemanticError>(e);
            Assert.Equal((1, 0), (e.Line, e.Column));
            // INN wants a blank between its numbers.
            e = Fails(INNFile.Read(new StringReader("   1    2   7    3   4\n  10x   0   7   11   0\n")));
            Assert.IsType<FieldReader.NotWhiteSpaceError>(e);
            // The 'x' is at column 4, right after the first four-wide field, where INN expects a
            // blank.
            Assert.Equal((1, 4), (e.Line, e.Column));
        }

        [Fact]
        public void ValuesThatDoNotFitTheirColumnsAreRefusedOnWrite()
        {
            PARFile par = Par();
            par.Data[1].NewArea = -1;
            var res = par.Write(new StringWriter());
            Assert.IsType<FieldWriter.FloatValueNotPositiveError>(res.Error);
            // `Where` names the field and the array index it sits in.
            Assert.Equal(" in NewArea in Data[1]", res.Error.Where);

            par = Par();
            par.Data[0].OriginalArea = 12345678.9;   // 11 characters in a 10-wide field
            res = par.Write(new StringWriter());
            Assert.IsType<FieldWriter.TokenTooLongError>(res.Error);
            Assert.Equal(" in OriginalArea in Data[0]", res.Error.Where);

            par = Par();
            par.LandOfficeCode = "北";
            // A non-ASCII character is refused before any width check.
            Assert.IsType<FieldWriter.TokenNotASCIIError>(par.Write(new StringWriter()).Error);
        }
    }
}

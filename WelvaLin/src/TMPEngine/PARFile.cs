/*
 * Reads and writes a fixed-width parcel data file. It has one header line with a 2-character
 * office code, then integers of widths 4, 5, 3, 2, 2 and 4 for the new segment number, record
 * count, three date parts and maximum land number. One 63-character line follows per Datum, and
 * after that nothing but whitespace. Read walks these fields through a FieldReader, sizes Data
 * from the header count and stops at the first ParseError. Write emits the same fields in the same
 * order and widths through a FieldWriter, taking the count from Data.Length. A write error's Where
 * text grows as the error returns upward, naming the field and then the record index.
 */
using System.Text;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// PAR檔案, 代表"複丈系統整合版 宗地資料檔"檔案格式
    /// PAR檔案將解析後的資訊依照格式規範儲存於物件之中
    /// </summary>
    public class PARFile : CadastreFile
    {
        /// <summary>
        /// 所屬地政事務所代碼
        /// </summary>
        public string LandOfficeCode;
        /// <summary>
        /// 依據書狀「面積更新後公告」欄位新編之段號, 用以區別地號相同但區位不相同之土地
        /// 若無須區分時，本欄免填，以 0 表示
        /// </summary>
        public int NewSegmentNumber;
        /// <summary>
        /// 成果公告日期
        /// </summary>
        public (int, int, int) PublishDate;
        /// <summary>
        /// 該段截至辦理公告之日止, 使用於該段之最大地號
        /// </summary>
        public int MaxLandNumber;
        /// <summary>
        /// 儲存宗地檔案之所有宗地資訊
        /// 其長度取決於 宗地筆數
        /// </summary>
        public Datum[] Data;

        /// <summary>
        /// 以宗地圖文字格式讀取檔案, 並解析檔案內容到物件之中
        /// </summary>
        /// <param name="reader">輸入串流</param>
        /// <returns>回傳一包含檔案的物件, 或回傳格式錯誤</returns>
        public static Result<PARFile, FieldReader.ParseError> Read(System.IO.TextReader reader)
        {
            return Read(new FieldReader(reader));
        }
        /// <summary>
        /// 以宗地圖文字格式讀取檔案, 並解析檔案內容到物件之中
        /// </summary>
        /// <param name="reader">輸入串流</param>
        /// <returns>回傳一包含檔案的物件, 或回傳格式錯誤</returns>
        public static Result<PARFile, FieldReader.ParseError> Read(FieldReader reader)
        {
            // Fields are filled in as they parse; on any error the partly filled object is dropped
            // and only the error is returned.
            PARFile landFile = new PARFile();
            // The count is not stored on the object; Write recomputes it from Data.Length.
            int dataCount;
            // ReadStr keeps padding, so a code that Write wrote as "1" comes back as " 1".
            var land_office_code_res = reader.ReadStr(2);   // 字串：所屬地政事務所代碼
            if (!land_office_code_res.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(land_office_code_res.Error);
            landFile.LandOfficeCode = land_office_code_res.Value;

            var new_segment_num_res = reader.ReadInt(4);    // 整數：新段號
            if (!new_segment_num_res.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(new_segment_num_res.Error);
            landFile.NewSegmentNumber = new_segment_num_res.Value;

            var data_count_res = reader.ReadInt(5);         // 整數：宗地筆數
            if (!data_count_res.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(data_count_res.Error);
            // ReadInt accepts only blanks and digits, so dataCount is never negative and the array
            // below always has a valid size. A count of 0 yields an empty array followed directly
            // by ReadEnd.
            dataCount = data_count_res.Value;

            var publish_date_year = reader.ReadInt(3);   // 整數：公告年月日, 年
            if (!publish_date_year.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(publish_date_year.Error);
            // PublishDate is a ValueTuple field, so assigning Item1 changes the stored tuple in
            // place. The three parts are read as separate fields 3, 2 and 2 wide, with no range
            // check on month or day.
            landFile.PublishDate.Item1 = publish_date_year.Value;

            var publish_date_month = reader.ReadInt(2);
            if (!publish_date_month.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(publish_date_month.Error);
            landFile.PublishDate.Item2 = publish_date_month.Value;

            var publish_date_day = reader.ReadInt(2);
            if (!publish_date_day.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(publish_date_day.Error);
            landFile.PublishDate.Item3 = publish_date_day.Value;

            var max_land_number_res = reader.ReadInt(4);    // 整數：最大地號
            if (!max_land_number_res.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(max_land_number_res.Error);
            landFile.MaxLandNumber = max_land_number_res.Value;
            // The header ends after its 22 characters (2+4+5+3+2+2+4); anything but whitespace
            // after them fails with NotWhiteSpaceError.
            var new_line_res0 = reader.ReadNewline();
            if (!new_line_res0.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(new_line_res0.Error);

            landFile.Data = new Datum[dataCount];
            // Each Datum.Read consumes exactly one line, including its end, so the loop reads
            // dataCount lines. If the input runs out earlier, the next field read returns
            // EOFError.
            for (int index = 0; index < dataCount; index++)
            {
                var datum_res = Datum.Read(reader);         // 讀取宗地資料
                if (!datum_res.IsSuccess)
                    return Result<PARFile, FieldReader.ParseError>.NewError(datum_res.Error);
                landFile.Data[index] = datum_res.Value;
            }
            // Non-blank lines beyond the declared count are rejected here, while trailing blank
            // lines are consumed.
            var end_res = reader.ReadEnd();
            if (!end_res.IsSuccess)
                return Result<PARFile, FieldReader.ParseError>.NewError(end_res.Error);

            return Result<PARFile, FieldReader.ParseError>.NewSuccess(landFile);
        }

        /// <summary>
        /// 以宗地圖文字格式將物件的解析內容轉換為檔案格式
        /// </summary>
        /// <param name="writer">輸出串流</param>
        /// <returns>回傳寫入過程中是否有錯誤, 以及萬一出錯會產生的錯誤細節</returns>
        public Result<FieldWriter.WriteError> Write(System.IO.TextWriter writer)
        {
            // Wraps the stream in a new FieldWriter whose Line and Column start at zero.
            return Write(new FieldWriter(writer));
        }
        /// <summary>
        /// 以宗地圖文字格式將物件的解析內容轉換為檔案格式
        /// </summary>
        /// <param name="writer">輸出串流</param>
        /// <returns>回傳寫入過程中是否有錯誤, 以及萬一出錯會產生的錯誤細節</returns>
        public Result<FieldWriter.WriteError> Write(FieldWriter writer)
        {
            // LandOfficeCode: \"\"
            var land_office_code_write = writer.WriteStr(LandOfficeCode, 2);          // 字串：所屬地政事務所代碼
            if (!land_office_code_write.IsSuccess)
            {
                // The context is added to the error already inside the Result. That same Result is
                // then returned unchanged, since its type already matches this method's.
                land_office_code_write.Error.Where += " in LandOfficeCode";
                return land_office_code_write;
            }
            // NewSectionNumber: (本段免填)
            var new_segment_num_write = writer.WriteInt(NewSegmentNumber, 4);  // 整數：新段號
            if (!new_segment_num_write.IsSuccess)
            {
                new_segment_num_write.Error.Where += " in NewSegmentNumber";
                return new_segment_num_write;
            }
            // Count: 888888_筆_
            var data_count_write = writer.WriteInt(Data.Length, 5);  // 整數：宗地筆數
            // The count comes from Data.Length, so it always matches the records written below.
            // More than 99999 records fail here as TokenTooLongError.
            if (!data_count_write.IsSuccess)
            {
                data_count_write.Error.Where += " in Data.Length";
                return data_count_write;
            }
            // Date: 日期欄位_民國_年_888-88-88_月_日
            var publish_date_write1 = writer.WriteInt(PublishDate.Item1, 3);  // 整數：公告年月日, 年
            if (!publish_date_write1.IsSuccess)
            {
                publish_date_write1.Error.Where += " in PublishDate.Item1";
                return publish_date_write1;
            }

            var publish_date_write2 = writer.WriteInt(PublishDate.Item2, 2);
            if (!publish_date_write2.IsSuccess)
            {
                publish_date_write2.Error.Where += " in PublishDate.Item2";
                return publish_date_write2;
            }

            var publish_date_write3 = writer.WriteInt(PublishDate.Item3, 2);
            if (!publish_date_write3.IsSuccess)
            {
                publish_date_write3.Error.Where += " in PublishDate.Item3";
                return publish_date_write3;
            }
            // LandNumber: 本段最大地號_8888
            var max_land_number_write = writer.WriteInt(MaxLandNumber, 4);    // 整數：最大地號
            if (!max_land_number_write.IsSuccess)
            {
                max_land_number_write.Error.Where += " in MaxLandNumber";
                return max_land_number_write;
            }

            /*
             * (註：
             * 所屬地政事務所代碼：依內政部函頒現行「地政事務所代碼表」填寫。
             */
            writer.WriteNewline();

            // Each Datum.Write writes its own line and line end. A failing record gets the index
            // appended after its field name, for example " in OriginalArea in Data[3]".
            for (int index = 0; index < Data.Length; index++)
            {
                var datum_write = Data[index].Write(writer);
                if (!datum_write.IsSuccess)
                {
                    datum_write.Error.Where += $" in Data[{index}]";
                    return datum_write;
                }
            }

            // Flush runs only once every record has succeeded. An earlier error returns after part
            // of the output has already been handed to the writer.
            writer.Flush();
            return Result<FieldWriter.WriteError>.NewSuccess();
        }

        /// <summary>
        /// 宗地資料
        /// </summary>
        public class Datum
        {
            /// <summary>
            /// 原地號
            /// </summary>
            /// <remarks>
            /// LandNumber: 8888-8888
            /// </remarks>
            public (int, int) OriginalLandNumber;
            /// <summary>
            /// 依書狀「面積更新前注記」欄所示之段號, 用以區別地號相同但區位不相同之土地；若無須區別者，本欄免填
            /// </summary>
            /// <remarks>
            /// SectionNumber: 8888
            /// </remarks>
            public int OriginalSegmentNumber;
            /// <summary>
            /// 原地號之原登記面積
            /// </summary>
            /// <remarks>
            /// Original Area: 88888888.88
            /// </remarks>
            public double OriginalArea;
            /// <summary>
            /// 新地號
            /// </summary>
            /// <remarks>
            /// NewLandNumber: 8888-8888
            /// </remarks>
            public (int, int) NewLandNumber;
            /// <summary>
            /// 新地號之面積
            /// </summary>
            /// <remarks>
            /// New Area: 88888888.88
            /// </remarks>
            public double NewArea;
            /// <summary>
            /// 土地標示部之地目
            /// </summary>
            /// <remarks>
            /// LC
            /// </remarks>
            public char LandCategory;
            /// <summary>
            /// 等則
            /// </summary>
            /// <remarks>
            /// LF
            /// </remarks>
            public int LandGrade;
            /// <summary>
            /// 視中心坐標
            /// </summary>
            public GeoPoint Center;
            /// <summary>
            /// 圖幅號
            /// </summary>
            /// <remarks>
            /// MID
            /// </remarks>
            public int SheetDesignation;

            /// <summary>
            /// 以宗地圖文字格式讀取檔案, 並解析檔案內容到物件之中
            /// </summary>
            public static Result<Datum, FieldReader.ParseError> Read(FieldReader reader)
            {
                // Fields are read in the fixed order of a 63-character line, with widths 4, 4, 4,
                // 10, 4, 4, 10, 1, 2, 9, 8 and 3, and then the line end.
                var datum = new Datum();
                // 原地號：888888-8888_原地號區位
                var o_number_lower = reader.ReadInt(4);
                if (!o_number_lower.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(o_number_lower.Error);
                // Each land number is two separate 4-wide integers stored as a tuple, so "  12
                // 3" becomes (12, 3).
                datum.OriginalLandNumber.Item1 = o_number_lower.Value;

                var o_number_upper = reader.ReadInt(4);
                if (!o_number_upper.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(o_number_upper.Error);
                datum.OriginalLandNumber.Item2 = o_number_upper.Value;
                // 原地號段號：段號_面積
                var o_segment_num = reader.ReadInt(4);
                if (!o_segment_num.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(o_segment_num.Error);
                datum.OriginalSegmentNumber = o_segment_num.Value;
                // 原地號面積：(1)
                var o_area = reader.ReadFloat(10, 2);
                // Areas use F10.2, which puts the '.' at the eighth character, as in "   1234.56".
                // A value without exactly two decimals fails as FormatError.
                if (!o_area.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(o_area.Error);
                datum.OriginalArea = o_area.Value;
                // 新地號：888888-8888
                var n_number_lower = reader.ReadInt(4);
                if (!n_number_lower.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(n_number_lower.Error);
                datum.NewLandNumber.Item1 = n_number_lower.Value;

                var n_number_upper = reader.ReadInt(4);
                if (!n_number_upper.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(n_number_upper.Error);
                datum.NewLandNumber.Item2 = n_number_upper.Value;
                // 面積：88888888.88
                var n_area = reader.ReadFloat(10, 2);
                if (!n_area.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(n_area.Error);
                datum.NewArea = n_area.Value;
                // LC：地目
                var land_cate = reader.ReadChar();
                if (!land_cate.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(land_cate.Error);
                // ReadChar accepts any character, including a space, so a blank category is stored
                // as ' '.
                datum.LandCategory = land_cate.Value;
                // LF：等則
                var land_grade = reader.ReadInt(2);
                if (!land_grade.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(land_grade.Error);
                datum.LandGrade = land_grade.Value;
                // CENTER：Y座標
                datum.Center = new WelvaLin.Geometry.GeoPoint();
                // F9.1 puts the dot at the eighth character, as in " 123456.7".
                var y_coor = reader.ReadFloat(9, 1);
                if (!y_coor.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(y_coor.Error);
                datum.Center.y = y_coor.Value;
                // CENTER：X座標
                var x_coor = reader.ReadFloat(8, 1);
                // X uses F8.1, one character narrower than Y, as in "123456.7".
                if (!x_coor.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(x_coor.Error);
                datum.Center.x = x_coor.Value;
                // MID：圖幅號
                var sheet_desegnation = reader.ReadInt(3);
                if (!sheet_desegnation.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(sheet_desegnation.Error);
                datum.SheetDesignation = sheet_desegnation.Value;
                // 新行
                var new_line = reader.ReadNewline();
                // The line must end after its 63 characters; only trailing whitespace is allowed
                // before the line end.
                if (!new_line.IsSuccess)
                    return Result<Datum, FieldReader.ParseError>.NewError(new_line.Error);

                return Result<Datum, FieldReader.ParseError>.NewSuccess(datum);
            }
            /// <summary>
            /// 以宗地圖文字格式將物件的解析內容轉換為檔案格式
            /// </summary>
            /// <remarks>
            /// 包含換行符號
            /// </remarks>
            public Result<FieldWriter.WriteError> Write(FieldWriter writer)
            {
                // 原地號：888888-8888_原地號區位
                var o_number_lower = writer.WriteInt(OriginalLandNumber.Item1, 4);
                // Fields are written in exactly the order and widths that Read expects. Integers
                // written without error read back as the same values, and areas and coordinates
                // read back rounded to 2 or 1 decimals.
                if (!o_number_lower.IsSuccess)
                {
                    // Where is null until here, so it becomes " in OriginalLandNumber.Item1", and
                    // PARFile.Write then appends the record index.
                    o_number_lower.Error.Where += " in OriginalLandNumber.Item1";
                    return o_number_lower;
                }

                var o_number_upper = writer.WriteInt(OriginalLandNumber.Item2, 4);
                if (!o_number_upper.IsSuccess)
                {
                    o_number_upper.Error.Where += " in OriginalLandNumber.Item2";
                    return o_number_upper;
                }
                // 原地號段號：段號_面積
                var o_segment_num = writer.WriteInt(OriginalSegmentNumber, 4);
                if (!o_segment_num.IsSuccess)
                {
                    o_segment_num.Error.Where += " in OriginalSegmentNumber";
                    return o_segment_num;
                }
                // 原地號面積：(1)
                var o_area = writer.WriteFloat(OriginalArea, 10, 2);
                // Negative areas fail as FloatValueNotPositiveError. Areas that round to
                // 10000000.00 or more need 11 characters and fail as TokenTooLongError.
                if (!o_area.IsSuccess)
                {
                    o_area.Error.Where += " in OriginalArea";
                    return o_area;
                }
                // 新地號：888888-8888
                var n_number_lower = writer.WriteInt(NewLandNumber.Item1, 4);
                if (!n_number_lower.IsSuccess)
                {
                    n_number_lower.Error.Where += " in NewLandNumber.Item1";
                    return n_number_lower;
                }

                var n_number_upper = writer.WriteInt(NewLandNumber.Item2, 4);
                if (!n_number_upper.IsSuccess)
                {
                    n_number_upper.Error.Where += " in NewLandNumber.Item2";
                    return n_number_upper;
                }
                // 面積：88888888.88
                var n_area = writer.WriteFloat(NewArea, 10, 2);
                if (!n_area.IsSuccess)
                {
                    n_area.Error.Where += " in NewArea";
                    return n_area;
                }
                // LC：地目
                var land_cate = writer.WriteChar(LandCategory);
                // WriteChar accepts only ASCII, so a non-ASCII category fails with
                // TokenNotASCIIError.
                if (!land_cate.IsSuccess)
                {
                    land_cate.Error.Where += " in LandCategory";
                    return land_cate;
                }
                // LF：等則
                var land_grade = writer.WriteInt(LandGrade, 2);
                if (!land_grade.IsSuccess)
                {
                    land_grade.Error.Where += " in LandGrade";
                    return land_grade;
                }
                // CENTER：Y座標
                var y_coor = writer.WriteFloat(Center.y, 9, 1);
                // Y is written before X to mirror Read. With widths 9 and 8, Y up to 9999999.9 and
                // X up to 999999.9 fit after rounding to one decimal.
                if (!y_coor.IsSuccess)
                {
                    y_coor.Error.Where += " in Center.y";
                    return y_coor;
                }
                // CENTER：X座標
                var x_coor = writer.WriteFloat(Center.x, 8, 1);
                if (!x_coor.IsSuccess)
                {
                    x_coor.Error.Where += " in Center.x";
                    return x_coor;
                }
                // MID：圖幅號
                var sheet_desegnation = writer.WriteInt(SheetDesignation, 3);
                if (!sheet_desegnation.IsSuccess)
                {
                    sheet_desegnation.Error.Where += " in SheetDesignation";
                    return sheet_desegnation;
                }
                // 新行
                writer.WriteNewline();
                return Result<FieldWriter.WriteError>.NewSuccess();
            }
            /// <summary>
            /// 將物件的解析內容以人類方便閱讀的方式轉為字串
            /// </summary>
            public override string ToString()
            {
                var strbuilder = new System.Text.StringBuilder();
                // The alignments mirror the file widths; for example, {2,10:F2} right-aligns the
                // original area in 10 characters with two decimals. Land numbers are joined as
                // "12-3" before padding, and x is printed before y, the reverse of the file order.
                strbuilder.AppendFormat("原地號: {0,4}, 原段號: {1,4}, 原登記面積: {2,10:F2}, " +
                                        "新地號: {3,4}, 新面積: {4,10:F2}, " +
                                        "地目: '{5,1}', 等則: {6,2}, " +
                                        "視中心坐標: (x={7,8:F1}, y={8,9:F1}), 圖幅號: {9,3}",
                                        OriginalLandNumber.Item1 + "-" + OriginalLandNumber.Item2, OriginalSegmentNumber, OriginalArea,
                                        NewLandNumber.Item1 + "-" + NewLandNumber.Item2, NewArea,
                                        LandCategory.ToString(), LandGrade,
                                        Center.x, Center.y, SheetDesignation);
                return strbuilder.ToString();
            }
        }

        /// <summary>
        /// Prints a title line, the header values and one line per record; Data must be set, or the
        /// foreach throws.
        /// </summary>
        public override string ToString()
        {
            var strbuilder = new System.Text.StringBuilder();
            strbuilder.AppendLine("複丈系統整合版 宗地資料檔");
            // Month and day use D2, so 5 prints as 05, giving for example 112-03-05; the year is
            // printed without padding.
            strbuilder.AppendFormat("地政事務所代碼: \"{0}\", 新段號: {1}, 成果公告確定年月日: {2}-{3:D2}-{4:D2}, 最大地號: {5}",
                LandOfficeCode, NewSegmentNumber, PublishDate.Item1, PublishDate.Item2, PublishDate.Item3, MaxLandNumber);
            strbuilder.AppendLine();
            // One line per Datum through Datum.ToString, followed by one extra blank line.
            foreach (var datum in Data)
            {
                strbuilder.AppendLine(datum.ToString());
            }
            strbuilder.AppendLine();
            return strbuilder.ToString();
        }
    }
}

/*
 * Parses and writes fixed-width, line-oriented text records. FieldReader pulls one line at a time
 * from a TextReader into a StringReader and hands out fields of exact character widths, checking
 * the digit layout of integers and decimals. FieldWriter emits the same kinds of fields
 * right-aligned with blank padding on the left. Both track Line and Column so that errors can
 * report a position, and the reader moves them only after a field or line succeeds. Failures are
 * not thrown but returned as ParseError or WriteError values inside Result objects, so a caller
 * checks IsSuccess after every field and stops at the first error.
 */
using System;
using System.Linq;
using System.IO;

namespace WelvaLin.TMPEngine
{
    public abstract class CadastreFile
    {
        /// <summary>
        /// The constructor is protected, so only derived file types construct instances; the nested
        /// reader and writer are used independently of any instance.
        /// </summary>
        protected CadastreFile() { }

        /// <summary>
        /// 宗地圖檔案讀取器, 用於拆解格式, 並檢驗棄記型態與格式
        /// 目前版本不會檢驗語意
        /// </summary>
        public class FieldReader
        {
            /// <summary>
            /// 宗地圖檔案來源
            /// </summary>
            private readonly TextReader Reader;

            /// <summary>
            /// 當前行號 (從0開始)
            /// 在第一次呼叫ReadField或ReadNewline前會持續是起始值
            /// </summary>
            public int Line { get; private set; }
            /// <summary>
            /// 當前讀取位置, 對應於當前行中已讀過的字元數
            /// </summary>
            public int Column { get; private set; }
            /// <summary>
            /// 當前行的讀取狀態, 使用前為null
            /// </summary>
            private StringReader LineReader;

            /// <summary>
            /// The reader is only stored here; nothing is consumed until the first ReadField,
            /// ReadNewline, ReadEnd or IsEOF call loads a line.
            /// </summary>
            public FieldReader(TextReader reader)
            {
                Reader = reader;
                Line = 0;
                Column = 0;
            }

            /// <summary>
            /// Base of every parse failure below; these objects travel inside Result values and are
            /// never thrown in this code. Line is zero-based, and Column is the count of characters
            /// already consumed on that line.
            /// </summary>
            public class ParseError : Exception
            {
                public int Line;
                public int Column;
            }
            /// <summary>
            /// Column is where the failed field began, because ReadField moves Column only after a
            /// complete read.
            /// </summary>
            public class OutOfRangeError : ParseError
            {
                // 讀取欄位時超出範圍
                // 可能是尚未讀取就直接結束行的讀取
                public int ExpactedWidth;
                public override string Message => $"讀取長度為{ExpactedWidth}的欄位時超出範圍, 位於{Line}:{Column}";
            }
            /// <summary>
            /// Produced by ReadField when it needs a new line and ReadLine returns null.
            /// </summary>
            public class EOFError : ParseError
            {
                // 讀取超出結尾
                public override string Message => $"讀取超出檔案結尾, 位於{Line}:{Column}";
            }
            /// <summary>
            /// ExpactedFormat holds the code built by ReadFloat or ReadInt, for example F10.2 for a
            /// 10-wide value with two decimals, or I4 for a 4-wide integer.
            /// </summary>
            public class FormatError : ParseError
            {
                // 讀取欄位但不符合格式
                public string ExpactedFormat;
                public override string Message => $"讀取格式{ExpactedFormat}失敗, 位於{Line}:{Column}";
            }
            /// <summary>
            /// Used by ReadWhiteSpace for a single non-space character, and by ReadNewline and
            /// ReadEnd when the rest of a line is not all whitespace.
            /// </summary>
            public class NotWhiteSpaceError : ParseError
            {
                // 讀取空白時遇到非空白字元
                public override string Message => $"讀取空白字元時遇到非空白字元, 位於{Line}:{Column}";
            }
            public class SemanticError : ParseError
            {
                // 語意錯誤
                public override string Message => $"語意錯誤, 位於{Line}:{Column}";
            }

            /// <summary>
            /// 讀取特定長度的字串(ASCII)
            /// </summary>
            public Result<string, ParseError> ReadField(int width)
            {
                // The next line is loaded lazily, on the first field requested from it. LineReader
                // stays null between ReadNewline and the next read, so line boundaries are crossed
                // only by explicit calls.
                if (LineReader == null)
                {
                    string line = Reader.ReadLine();
                    // A null from ReadLine means the input is exhausted, so even a zero-width
                    // request fails here with EOFError.
                    if (line == null)
                        return Result<string, ParseError>.NewError(new EOFError
                        {
                            Line = Line,
                            Column = Column
                        });
                    LineReader = new StringReader(line);
                }
                char[] buf = new char[width];
                // StringReader.Read may return fewer characters than asked, so the loop keeps
                // filling buf until width characters have arrived or Read returns 0 at the end of
                // the line. For the line "AB" and width 4, the first Read returns 2 and the second
                // returns 0, giving OutOfRangeError with Column still at the field start.
                for (int readed = 0; readed < width;)
                {
                    int end = LineReader.Read(buf, readed, width - readed);
                    if (end == 0)
                        return Result<string, ParseError>.NewError(new OutOfRangeError
                        {
                            Line = Line,
                            Column = Column,
                            ExpactedWidth = width
                        });
                    readed += end;
                }
                // Column advances by the full width only on success. After a failure the consumed
                // characters are gone from LineReader, but Column is unchanged.
                Column += width;
                return Result<string, ParseError>.NewSuccess(new string(buf));
            }
            /// <summary>
            /// 換行
            /// </summary>
            public Result<ParseError> ReadNewline()
            {
                // When no line is open, the next one is loaded so that an entirely blank line can
                // be consumed. At the end of input the call succeeds without touching Line or
                // Column.
                if (LineReader == null)
                {
                    string line = Reader.ReadLine();
                    if (line == null)
                        return Result<ParseError>.NewSuccess();
                    LineReader = new StringReader(line);
                }
                // ReadToEnd consumes the rest of the line, so trailing spaces or tabs after the
                // last field are accepted. Any other character yields NotWhiteSpaceError at the
                // current Column.
                if (LineReader.ReadToEnd().Any(c => !char.IsWhiteSpace(c)))
                {
                    return Result<ParseError>.NewError(new NotWhiteSpaceError()
                    {
                        Line = Line,
                        Column = Column
                    });
                }
                // Clearing LineReader makes the next read pull a fresh line from Reader.
                Line += 1;
                Column = 0;
                LineReader = null;
                return Result<ParseError>.NewSuccess();
            }
            /// <summary>
            /// 讀取檔案結尾
            /// 若還不是EOF, 會自動一路skip到EOF, 遇到非空白字元則會回傳錯誤
            /// </summary>
            public Result<ParseError> ReadEnd()
            {
                // Consumes line after line, each of which must be whitespace only, and succeeds
                // once ReadLine returns null. Line counts every skipped line, so a
                // NotWhiteSpaceError points at the first line that holds other text.
                while (true)
                {
                    if (LineReader == null)
                    {
                        string line = Reader.ReadLine();
                        if (line == null)
                            return Result<ParseError>.NewSuccess();
                        LineReader = new StringReader(line);
                    }
                    if (LineReader.ReadToEnd().Any(c => !char.IsWhiteSpace(c)))
                    {
                        return Result<ParseError>.NewError(new NotWhiteSpaceError()
                        {
                            Line = Line,
                            Column = Column
                        });
                    }
                    Line += 1;
                    Column = 0;
                    LineReader = null;
                }
            }
            /// <summary>
            /// 測試是否已經已經到結尾
            /// </summary>
            public bool IsEOF()
            {
                // Not free of side effects: when no line is open, this pulls the next line into
                // LineReader without advancing Line, and the following ReadField continues on that
                // line.
                if (LineReader == null)
                {
                    string line = Reader.ReadLine();
                    if (line == null)
                        return true;
                    LineReader = new StringReader(line);
                }
                // True only when the open line has no characters left and the underlying reader
                // peeks -1. A remaining blank or whitespace-only line therefore gives false, even
                // though ReadEnd would accept it.
                return LineReader.Peek() == -1 && Reader.Peek() == -1;
            }

            /// <summary>
            /// 檢驗XXXXX.XX格式
            /// 其中 width = XXXXX.XX的長度
            /// 要求width >= precision + 2
            /// width - precision - 1為整數部分(含前綴空白)的長度
            /// </summary>
            /// <returns>回傳true表示檢驗通過</returns>
            private static bool ValidateFloat(int width, int precision, string str)
            {
                // width為浮點數整個長度, 包括前綴空白
                // precision為浮點數小數點後有幾位
                // str為要讀到的字串
                if (str.Substring(str.Length - precision - 1, 1) != ".")   // 檢驗小數點有無出現在正確位置
                    return false;
                // 2. 檢驗前綴空白與數字, 即XXXXX部分
                int si = str.TakeWhile(ch => ch == ' ').Count();    // Search Index
                // The dot check has to come first. It guarantees a '.' at the dot position, so si,
                // which counts leading spaces, cannot pass that position and this length is never
                // negative. For precision 2 and "   1234.56", the dot is at 7 and si is 3, so
                // "1234" is checked here and "56" below. An integer part of only blanks, as in "
                // .56", passes because an empty range satisfies All.
                if (!str.Substring(si, (str.Length - precision - 1) - si) // 注意是從小數點前"一個"字元開始到字首
                    .All(ch => '0' <= ch && ch <= '9'))
                    return false;
                // 3. 檢驗小數點後的部分是不是純數字
                if (!str.Substring(str.Length - precision)
                    .All(ch => '0' <= ch && ch <= '9'))
                    return false;
                return true;
            }
            /// <summary>
            /// 讀取格式XXXXX.XX的浮點數
            /// </summary>
            /// <param name="width">XXXXX.XX部分的寬度, 例如上例讀入前補空白, 總共要是10</param>
            /// <param name="precision">XXXXX.XX部分之中, XX的長度</param>
            public Result<double, ParseError> ReadFloat(int width, int precision)
            {
                // The start position is captured before ReadField advances Column, so a
                // FormatError points at the first character of the field rather than past it.
                int startLine = Line;
                int startColumn = Column;
                var strRes = ReadField(width);
                if (!strRes.IsSuccess)
                    return Result<double, ParseError>.NewError(strRes.Error);
                // 開始檢驗格式是不是XXXXX.XX
                if (!ValidateFloat(width, precision, strRes.Value))
                    return Result<double, ParseError>.NewError(new FormatError
                    {
                        Line = startLine,
                        Column = startColumn,
                        ExpactedFormat = $"F{width}.{precision}"
                    });
                // Trim drops the leading blanks, and InvariantCulture fixes '.' as the decimal
                // separator regardless of locale. So "   1234.56" becomes 1234.56, and "
                // .56" parses as 0.56.
                if (!double.TryParse(strRes.Value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                    return Result<double, ParseError>.NewError(new FormatError
                    {
                        Line = startLine,
                        Column = startColumn,
                        ExpactedFormat = $"F{width}.{precision}"
                    });

                return Result<double, ParseError>.NewSuccess(value);
            }
            /// <summary>
            /// 檢驗XXXXX格式
            /// 其中 width = XXXXX的長度
            /// </summary>
            /// <returns>回傳true表示檢驗通過</returns>
            private static bool ValidateInt(int width, string str)
            {
                // width為整數整個長度, 包括前綴空白
                // str為要讀到的字串
                // 檢驗前綴空白與數字, 即XXXXX部分
                int si = str.TakeWhile(ch => ch == ' ').Count();    // Search Index
                // Only blanks followed by digits pass, with no sign, so negative numbers are
                // rejected. An all-blank field also passes here, because the digit range is empty.
                if (!str.Substring(si, str.Length - si)
                    .All(ch => '0' <= ch && ch <= '9'))
                    return false;
                return true;
            }
            /// <summary>
            /// 讀取格式XXXXX的整數
            /// </summary>
            /// <param name="width">XXXXX部分的寬度, 例如上例讀入前補空白, 總共要是10</param>
            public Result<int, ParseError> ReadInt(int width)
            {
                int startLine = Line;
                int startColumn = Column;
                var strRes = ReadField(width);
                if (!strRes.IsSuccess)
                    return Result<int, ParseError>.NewError(strRes.Error);
                // 開始檢驗格式是不是XXXXX
                if (!ValidateInt(width, strRes.Value))
                    return Result<int, ParseError>.NewError(new FormatError
                    {
                        Line = startLine,
                        Column = startColumn,
                        ExpactedFormat = $"I{width}"
                    });
                // Trimming an all-blank field leaves an empty string, which int.TryParse rejects,
                // so a blank integer field becomes a FormatError such as I4. Digit strings too
                // large for int, such as eleven 9s in an I11 field, fail here the same way.
                if (!int.TryParse(strRes.Value.Trim(), out int value))
                    return Result<int, ParseError>.NewError(new FormatError
                    {
                        Line = startLine,
                        Column = startColumn,
                        ExpactedFormat = $"I{width}"
                    });

                return Result<int, ParseError>.NewSuccess(value);
            }
            /// <summary>
            /// 讀取字串
            /// </summary>
            public Result<string, ParseError> ReadStr(int width)
            {
                // Returns the raw characters, including any padding blanks, with no trimming or
                // validation.
                return ReadField(width);
            }
            /// <summary>
            /// 讀取單個字元
            /// </summary>
            public Result<char, ParseError> ReadChar()
            {
                var strRes = ReadField(1);
                if (!strRes.IsSuccess)
                    return Result<char, ParseError>.NewError(strRes.Error);

                // ReadField(1) either fails or yields exactly one character, so First always has a
                // character to return.
                return Result<char, ParseError>.NewSuccess(strRes.Value.First());
            }
            /// <summary>
            /// 讀取單個空白字元
            /// </summary>
            public Result<ParseError> ReadWhiteSpace()
            {
                int startLine = Line;
                int startColumn = Column;
                var strRes = ReadField(1);
                if (!strRes.IsSuccess)
                    return Result<ParseError>.NewError(strRes.Error);
                // Only the space character is accepted; a tab at this position is reported as
                // NotWhiteSpaceError at the field's start.
                if (strRes.Value != " ")
                    return Result<ParseError>.NewError(new NotWhiteSpaceError
                    {
                        Line = startLine,
                        Column = startColumn,
                    });

                return Result<ParseError>.NewSuccess();
            }
        }
        /// <summary>
        /// Writes fields right-aligned in fixed widths and tracks Column so that PaddingTo can pad
        /// to an absolute position. Each method that returns a Result checks its input before
        /// writing anything, so a rejected field leaves the output untouched.
        /// </summary>
        public class FieldWriter
        {
            /// <summary>
            /// 宗地圖檔案目標
            /// </summary>
            private readonly TextWriter Writer;
            /// <summary>
            /// 當前行號 (從0開始)
            /// 在第一次呼叫Write前或WriteNewline前會持續是起始值
            /// 電子宗地之中用不到, 但可能供debug使用
            /// </summary>
            public int Line { get; private set; }
            /// <summary>
            /// 當前寫入位置, 對應於當前行中已寫入的字元數
            /// </summary>
            public int Column { get; private set; }

            public FieldWriter(TextWriter writer)
            {
                Writer = writer;
                Line = 0;
                Column = 0;
            }

            /// <summary>
            /// Where starts out null. Callers append context such as " in OriginalArea", and C#
            /// string concatenation treats the null as empty.
            /// </summary>
            public class WriteError : Exception
            {
                public string Where;
            }
            /// <summary>
            /// Token holds the already padded text that did not fit, and MaxLength the width that
            /// was requested.
            /// </summary>
            public class TokenTooLongError : WriteError
            {
                public string Token;
                public int MaxLength;
                public override string Message => $"字串太長: {Token} (不應大於{MaxLength}), {Where}";
            }
            public class TokenNotASCIIError : WriteError
            {
                public string Token;
                public override string Message => $"字串非ASCII字元: {Token}, {Where}";
            }
            /// <summary>
            /// Raised only for values below zero; zero itself is written normally.
            /// </summary>
            public class FloatValueNotPositiveError : WriteError
            {
                public double Value;
                public override string Message => $"浮點數數值為負: {Value}, {Where}";
            }
            public class IntValueNotPositiveError : WriteError
            {
                public int Value;
                public override string Message => $"整數數值為負: {Value}, {Where}";
            }

            /// <summary>
            /// 寫入特定寬度的浮點數
            /// </summary>
            /// <param name="value">要寫入的浮點數</param>
            /// <param name="width">前補空白後的總長度</param>
            /// <param name="precision">欲保留幾位小數</param>
            public Result<WriteError> WriteFloat(double value, int width, int precision)
            {
                // Negative values are refused before formatting, so the written text never carries
                // a sign that the reader's digit checks would reject.
                if (value < 0)
                    return Result<WriteError>.NewError(new FloatValueNotPositiveError
                    {
                        Value = value,
                    });
                // The custom format "0." followed by precision zeros rounds to exactly that many
                // decimals with a '.' separator, and PadLeft right-aligns the result. For
                // 1234.567, width 10 and precision 2, this gives "   1234.57".
                string str = value.ToString("0." + new string('0', precision), System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, ' ');
                // PadLeft never truncates, so text wider than width shows up here. For example,
                // 12345678.9 with width 10 and precision 2 formats as "12345678.90", which is 11
                // characters and is rejected.
                if (str.Length > width)
                    return Result<WriteError>.NewError(new TokenTooLongError
                    {
                        Token = str,
                        MaxLength = width
                    });
                Writer.Write(str);
                // Column grows by the written length, which equals width whenever this point is
                // reached.
                Column += str.Length;
                return Result<WriteError>.NewSuccess();
            }
            /// <summary>
            /// 寫入特定寬度的整數
            /// </summary>
            /// <param name="value">要寫入的整數</param>
            /// <param name="width">前補空白後的總長度</param>
            public Result<WriteError> WriteInt(int value, int width)
            {
                if (value < 0)
                    return Result<WriteError>.NewError(new IntValueNotPositiveError
                    {
                        Value = value,
                    });
                // For example, 42 with width 4 becomes "  42", while 12345 with width 4 stays five
                // characters and is rejected just below.
                string str = value.ToString().PadLeft(width, ' ');
                if (str.Length > width)
                    return Result<WriteError>.NewError(new TokenTooLongError
                    {
                        Token = str,
                        MaxLength = width
                    });
                Writer.Write(str);
                Column += str.Length;
                return Result<WriteError>.NewSuccess();
            }
            /// <summary>
            /// 檢驗一個字元是否是ASCII範圍內的字元
            /// </summary>
            private static bool IsValidChar(char ch)
            {
                // Accepts code points 0 to 127 that are printable or whitespace. Space, tab, CR
                // and LF pass, while other control characters such as \x01 or DEL fail.
                return '\x00' <= ch && ch <= '\x7F' && (!char.IsControl(ch) || char.IsWhiteSpace(ch));
            }
            /// <summary>
            /// 寫入特定寬度的字串
            /// </summary>
            /// <param name="value">要寫入的字串</param>
            /// <param name="width">前補空白後的總長度</param>
            public Result<WriteError> WriteStr(string value, int width)
            {
                // Every character is checked before padding, so a non-ASCII string is reported as
                // such even when it is also too long.
                if (!value.All(IsValidChar))
                    return Result<WriteError>.NewError(new TokenNotASCIIError
                    {
                        Token = value,
                    });
                // Strings are right-aligned like numbers, so "A1" in width 4 becomes "  A1".
                string str = value.PadLeft(width, ' ');
                if (str.Length > width)
                    return Result<WriteError>.NewError(new TokenTooLongError
                    {
                        Token = str,
                        MaxLength = width
                    });
                Writer.Write(str);
                Column += str.Length;
                return Result<WriteError>.NewSuccess();
            }
            /// <summary>
            /// 寫入一個字元
            /// </summary>
            /// <param name="value">要寫入的字元</param>
            public Result<WriteError> WriteChar(char value)
            {
                if (!IsValidChar(value))
                    return Result<WriteError>.NewError(new TokenNotASCIIError
                    {
                        Token = new string(value, 1),
                    });
                Writer.Write(value);
                Column += 1;
                return Result<WriteError>.NewSuccess();
            }
            /// <summary>
            /// 寫入一個空白字元
            /// </summary>
            public void WriteWhiteSpace()
            {
                // There is no check, since a single space is always valid. Column still advances
                // so that later PaddingTo calls stay aligned.
                Writer.Write(' ');
                Column += 1;
            }
            /// <summary>
            /// 將下一個寫入位置移動到後方空白補齊至指定寬度的位置
            /// </summary>
            public void PaddingTo(int width)
            {
                // Width is an absolute column, not a count. At Column 7, PaddingTo(10) writes
                // three spaces; at Column 12 it writes nothing and leaves the line as it is.
                if (width <= Column)
                    return;
                string str = new string(' ', width - Column);
                Writer.Write(str);
                Column += str.Length;
            }
            /// <summary>
            /// 寫入一個換行字元, 準備寫入下一行
            /// </summary>
            public void WriteNewline()
            {
                // WriteLine emits the TextWriter's own NewLine sequence, and resetting Column
                // keeps PaddingTo relative to the new line.
                Writer.WriteLine();
                Column = 0;
                Line += 1;
            }
            /// <summary>
            /// 催收所有未輸出的字元
            /// </summary>
            public void Flush()
            {
                Writer.Flush();
            }
        }
    }
}

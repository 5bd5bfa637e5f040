/*
 * Implements a small JSON model and hand-written parser: an abstract base with one subclass per
 * JSON kind (null, boolean, number, string, array, object), each able to turn itself back into
 * text with Stringify. Parsing is cursor based: every Parse method takes the whole text plus a
 * position passed by ref, reads from that position and leaves the position just past what it
 * consumed. ParseValue skips whitespace and dispatches on the first character. The array and
 * object parsers call ParseValue for their elements, so nesting is handled by recursion. Parse
 * failures surface as a null return from the array, object and string parsers instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelvaLin.Json
{
    /// <summary>
    /// Base of the JSON value tree; each subclass constructor sets m_Type so GetJsonType can tell
    /// callers which subclass to cast to.
    /// </summary>
    abstract class JsonValue
    {
        protected JsonType m_Type;
        public abstract string Stringify();

        public JsonType GetJsonType()
        {
            return m_Type;
        }

        /// <summary>
        /// Returns the numeric value when the argument is a JsonNumber, and 0 for any other kind or
        /// for null, so a missing or mistyped field reads as 0.
        /// </summary>
        public static double ToDouble(JsonValue value)
        {
            double dVal = 0;
            JsonNumber jNum = value as JsonNumber;
            if (jNum != null)
            {
                dVal = jNum.ToDouble();
            }
            return dVal;
        }

        #region Static function to parse a Json string. the beginPos will be changed
        /// <summary>
        /// Advances beginPos past tabs, newlines, carriage returns and spaces. Returns true with
        /// beginPos on the first other character, or false with beginPos at the end of the text
        /// when only whitespace remains; callers check the result before indexing json[beginPos].
        /// </summary>
        public static bool Trim(string json, ref int beginPos)
        {
            while (beginPos < json.Length)
            {
                char c = json[beginPos];
                switch(c)
                {                    
                    case '\t':
                    case '\n':
                    case '\r':
                    case ' ':
                        break;
                    default:
                        return true;
                }
                beginPos++;
            }
            return false;
        }

        /// <summary>
        /// Reads one value of any kind at beginPos after skipping whitespace. Returns null when the
        /// text ends before a value starts, or when the array, object or string parser it delegates
        /// to fails.
        /// </summary>
        public static JsonValue ParseValue(string json, ref int beginPos)
        {
            if (!Trim(json, ref beginPos))
            {
                return null;
            }
            JsonValue jValue = null;
            char c = json[beginPos];
            switch (c)
            {
                case '[':
                    jValue = JsonArray.Parse(json, ref beginPos);
                    break;
                case '{':
                    jValue = JsonObject.Parse(json, ref beginPos);
                    break;
                case '"':
                    jValue = JsonString.Parse(json, ref beginPos);
                    break;
                default:
                    {
                        // Literals are compared case-insensitively, so TRUE or Null are accepted
                        // too. The length checks keep Substring from reading past the end of the
                        // text.
                        if (json.Length >= beginPos + 4 && json.Substring(beginPos, 4).ToLower() == "true")
                        {
                            jValue = new JsonBool(true);
                            beginPos += 4;
                        }
                        else if (json.Length >= beginPos + 5 && json.Substring(beginPos, 5).ToLower() == "false")
                        {
                            jValue = new JsonBool(false);
                            beginPos += 5;
                        }
                        else if (json.Length >= beginPos + 4 && json.Substring(beginPos, 4).ToLower() == "null")
                        {
                            jValue = new JsonNull();
                            beginPos += 4;
                        }
                        else
                        {
                            // Anything else goes to the number scanner, which does not check its
                            // input. A character that cannot be part of a number yields a
                            // JsonNumber with empty text and leaves beginPos where it was.
                            jValue = JsonNumber.Parse(json, ref beginPos);
                        }
                    }
                    break;
            }
            return jValue;
        }
        #endregion        
    }

    class JsonNull : JsonValue
    {
        public JsonNull()
        {
            m_Type = JsonType.Null;
        }
        public override string Stringify()
        {
            return "null";
        }
    }

    class JsonBool : JsonValue
    {
        protected bool m_Data;

        public JsonBool()
        {
            m_Type = JsonType.Boolean;
        }

        public JsonBool(bool data)
        {
            m_Type = JsonType.Boolean;
            m_Data = data;
        }

        public bool ToBool()
        {
            return m_Data;
        }

        public override string Stringify()
        {
            return m_Data ? "true" : "false";
        }
    }

    class JsonNumber : JsonValue
    {
        /// <summary>
        /// Number text is kept exactly as written rather than as a parsed value, so Stringify
        /// returns the digits that were read and conversions happen on demand.
        /// </summary>
        protected string m_Data;

        public JsonNumber()
        {
            m_Type = JsonType.Number;
            m_Data = "0";
        }

        public JsonNumber(long data)
        {
            m_Type = JsonType.Number;
            m_Data = data.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a '.' whatever the thread culture is, as
        /// JSON text requires.
        /// </summary>
        public JsonNumber(double data)
        {
            m_Type = JsonType.Number;
            m_Data = data.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        #region Static function to parse a Json string. the beginPos will be changed
        /// <summary>
        /// Consumes the longest run of digits, signs, '.', 'e' and 'E' starting at beginPos and
        /// stores it as-is, without checking its form. For the input -1.5e3, the run is -1.5e3 and
        /// beginPos ends on the comma.
        /// </summary>
        public static JsonNumber Parse(string jsonString, ref int beginPos)
        {
            int pos = beginPos;
            for (; pos < jsonString.Length; ++pos)
            {
                char c = jsonString[pos];
                if((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'E' || c == 'e')
                {
                    continue;
                }
                else
                {
                    break;
                }                    
            }
            JsonNumber jsonNumber = new JsonNumber();
            jsonNumber.m_Data = jsonString.Substring(beginPos, pos - beginPos);
            beginPos = pos;
            return jsonNumber;
        }
        #endregion

        /// <summary>
        /// Classifies by the stored text alone: 42 is Integer, while 42.0 and 4e2 are Double.
        /// </summary>
        public JsonNumberType GetNumType()
        {
            if (!m_Data.Contains(".") && !m_Data.Contains("e") && !m_Data.Contains("E"))
                return JsonNumberType.Integer;

            return JsonNumberType.Double;
        }

        /// <summary>
        /// Parses with the current culture and returns 0 when the text is not a valid Int32. For
        /// example 1.5, empty text, or a value beyond the int range all give 0.
        /// </summary>
        public int ToInt32()
        {
            int convertData = 0;
            int.TryParse(m_Data, out convertData);
            return convertData;
        }

        /// <summary>
        /// The Float style with invariant culture accepts a sign, a '.' and an exponent. Text that
        /// fails to parse gives 0.
        /// </summary>
        public double ToDouble()
        {
            double convertData = 0;
            double.TryParse(m_Data, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out convertData);
            return convertData;
        }

        public override string Stringify()
        {
            return m_Data;
        }
    }

    class JsonString : JsonValue
    {
        protected string m_Data;

        public JsonString()
        {
            m_Type = JsonType.String;
            m_Data = "";
        }

        public JsonString(string data)
        {
            m_Type = JsonType.String;
            m_Data = data;
        }

        /// <summary>
        /// Expects beginPos on the opening quote and reads up to the next unescaped quote, decoding
        /// escapes into the builder. On success beginPos ends just past the closing quote. When no
        /// closing quote is found it returns null, and beginPos stays one past the opening quote.
        /// </summary>
        public static JsonString Parse(string jsonString, ref int beginPos)
        {
            JsonString js = null;

            beginPos++; //The first char is '\"'

            int pos = beginPos;
            var sb = new StringBuilder();
            for (; pos < jsonString.Length; ++pos)
            {
                if (jsonString[pos] == '\\')
                {
                    // Moves onto the escape letter so the switch sees it. A backslash that is the
                    // last character of the text is dropped and the loop ends.
                    pos++;
                    if (pos >= jsonString.Length)
                    {
                        continue;
                    }

                    switch (jsonString[pos])
                    {
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        case 'b':
                            sb.Append('\b');
                            break;
                        case '\"':
                            sb.Append('\"');
                            break;
                        case '\\':
                            sb.Append('\\');
                            break;
                        case 'u' when pos + 4 < jsonString.Length && int.TryParse(jsonString.Substring(pos + 1, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out int code):
                            sb.Append((char)code);
                            pos += 4;
                            break;
                        // Any other escaped character, such as '/', is kept as itself without the
                        // backslash.
                        default:
                            sb.Append(jsonString[pos]);
                            break;
                    }
                }
                else if (jsonString[pos] == '\"')
                {
                    js = new JsonString();
                    js.m_Data = sb.ToString();
                    beginPos = pos + 1; //The end char is '\"'
                    break;
                }
                else
                {
                    sb.Append(jsonString[pos]);
                }
            }
            return js;
        }

        /// <summary>
        /// Returns the decoded text without quotes; Stringify produces the quoted, escaped form.
        /// </summary>
        public override string ToString()
        {
            return m_Data;
        }

        public override string Stringify()
        {
            string d = m_Data;
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not doubled again.
            d = d.Replace("\\", "\\\\");
            d = d.Replace("\n", "\\n");
            d = d.Replace("\t", "\\t");
            d = d.Replace("\r", "\\r");
            d = d.Replace("\f", "\\f");
            d = d.Replace("\b", "\\b");
            d = d.Replace("\"", "\\\"");
            return string.Format("\"{0}\"", d);
        }
    }

    class JsonArray : JsonValue
    {
        protected List<JsonValue> m_Data;

        public JsonArray()
        {
            m_Type = JsonType.Array;
            m_Data = new List<JsonValue>();
        }
        public JsonArray(int count)
        {
            m_Type = JsonType.Array;
            m_Data = new List<JsonValue>(count);
        }

        #region Static function to parse a Json string. the beginPos will be changed
        /// <summary>
        /// Expects beginPos on '['. Returns an empty array for [] and also when only whitespace
        /// follows the bracket. Returns null when an element fails to parse, when an element is
        /// followed by something other than ',' or ']', or when the text ends before ']'.
        /// </summary>
        public static JsonArray Parse(string jsonString, ref int beginPos)
        {
            beginPos++; //The first char is '['

            JsonArray array = new JsonArray();
            if (Trim(jsonString, ref beginPos))
            {
                char c = jsonString[beginPos];
                if (c == ']')              //The end is still a ']';
                {
                    beginPos++;
                }
                else
                {
                    bool ok = true;
                    bool isDone = true;
                    // isDone becomes false once ']' has been consumed, and ok becomes false on the
                    // first error; either one ends the loop.
                    while (isDone && ok)
                    {
                        JsonValue value = ParseValue(jsonString, ref beginPos);
                        if (value != null)
                        {
                            array.Add(value);

                            if (Trim(jsonString, ref beginPos))
                            {
                                char ch = jsonString[beginPos];
                                if (ch == ',')
                                {
                                    beginPos++;
                                }
                                else if (ch == ']')
                                {
                                    beginPos++;
                                    isDone = false;
                                }
                                else
                                {
                                    ok = false;
                                }
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        else
                        {
                            ok = false;
                        }
                    }
                    if (!ok)                  //Parse failed.
                    {
                        array = null;
                        isDone = false;
                        return array;
                    }
                }
            }
            return array;
        }
        #endregion

        public void Add(JsonValue value)
        {
            m_Data.Add(value);
        }

        public int GetCount()
        {
            return m_Data.Count;
        }

        /// <summary>
        /// Indexes the list directly, so an index outside 0 to GetCount()-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public JsonValue Get(int index)
        {
            return m_Data[index];
        }

        /// <summary>
        /// Elements are joined by a bare comma with no spaces, for example [1,"a",true].
        /// </summary>
        public override string Stringify()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("[");
            for (int i = 0; i < m_Data.Count; ++i)
            {
                sb.Append(m_Data[i].Stringify());

                if (i < m_Data.Count - 1)
                {
                    sb.Append(",");
                }
            }
            sb.Append("]");

            return sb.ToString();
        }
    }

    class JsonObject : JsonValue
    {
        protected IndexDictionary<string, JsonValue> m_Data;

        public JsonObject()
        {
            m_Type = JsonType.Object;
            m_Data = new IndexDictionary<string, JsonValue>();
        }

        #region Static function to parse a Json string. the beginPos will be changed
        /// <summary>
        /// Expects beginPos on '{' and reads "key": value pairs separated by commas until '}'. Each
        /// step sets ok to false on a problem instead of returning, and the later steps of that
        /// pass are then skipped. A single check after the loop turns any failure into a null
        /// result. Only whitespace after '{' yields an empty object.
        /// </summary>
        public static JsonObject Parse(string json, ref int beginPos)
        {
            beginPos++; //The first char is '{'

            JsonObject jsonObject = new JsonObject();
            if (Trim(json, ref beginPos))
            {
                if (json[beginPos] == '}')          //The end is still a '}';
                {
                    beginPos++;
                }
                else
                {
                    string strKey = "";
                    bool ok = true;
                    bool isDone = true;
                    while (isDone && ok)
                    {
                        if (Trim(json, ref beginPos))
                        {
                            // JsonString.Parse steps over the character at beginPos as the opening
                            // quote without checking that it is one.
                            JsonString key = JsonString.Parse(json, ref beginPos);
                            if (key != null)
                            {
                                strKey = key.ToString();
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        else
                        {
                            ok = false;
                        }
                        if (ok)
                        {
                            if (Trim(json, ref beginPos))
                            {
                                if (json[beginPos] == ':')
                                {
                                    beginPos++;
                                }
                                else
                                {
                                    ok = false;
                                }
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        if (ok)
                        {
                            JsonValue value = ParseValue(json, ref beginPos);
                            if (value != null)
                            {
                                jsonObject.Set(strKey, value);
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        if (ok)
                        {
                            if (Trim(json, ref beginPos))
                            {
                                char c = json[beginPos];
                                if (c == ',')
                                {
                                    beginPos++;
                                }
                                else if (c == '}')
                                {
                                    beginPos++;
                                    isDone = false;
                                }
                                else
                                {
                                    ok = false;
                                }
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                    }
                    if (!ok)                   //Parse failed.
                    {
                        jsonObject = null;
                        isDone = false;
                        return jsonObject;
                    }
                }
            }
            return jsonObject;
        }
        #endregion

        /// <summary>
        /// Copies the keys into a new list in the dictionary's enumeration order, so callers can
        /// change the object while using the list.
        /// </summary>
        public List<string> GetAllKeys()
        {
            List<string> keys = new List<string>();
            var iterator = m_Data.Keys.GetEnumerator();
            while (iterator.MoveNext())
            {
                string key = iterator.Current;
                keys.Add(key);
            }
            return keys;
        }

        public JsonValue Find(string key)
        {
            JsonValue jRes = null;
            m_Data.TryGetValue(key, out jRes);
            return jRes;
        }

        public void Set(string key, JsonValue value)
        {
            m_Data[key] = value;
        }

        /// <summary>
        /// Keys go through JsonString.Stringify so quotes and backslashes in them are escaped.
        /// Pairs are written as "key": value with a space after the colon and joined by bare
        /// commas.
        /// </summary>
        public override string Stringify()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            string[] keys = m_Data.Keys.ToArray();
            for (int i = 0; i < keys.Length; ++i)
            {
                JsonValue jValue = m_Data[keys[i]];

                sb.Append(new JsonString(keys[i]).Stringify());
                sb.Append(": ");
                sb.Append(jValue.Stringify());

                if (i < keys.Length - 1)
                {
                    sb.Append(",");
                }
            }
            sb.Append("}");

            return sb.ToString();
        }
    }
}

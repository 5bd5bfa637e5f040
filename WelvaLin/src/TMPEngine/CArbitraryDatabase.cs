/*
 * Wraps a native database object from TileMapEngine_64.dll behind a handle. The constructor
 * creates the handle for the chosen engine type, Open and Close act on it, and OpenTable returns a
 * CArbitraryTable that holds its own native table handle plus a reference back to this database.
 * Table queries pack their arguments into a VarStruct blob, hand it to native code, and decode the
 * returned byte buffer with ReadStringList or ReadFetchResult, which turn malformed buffers into
 * null results instead of exceptions. Both wrappers free their handles only in finalizers, and the
 * database counts live tables so that it frees its own handle last.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// An arbitrary database.
    /// </summary>
    public class CArbitraryDatabase
    {
        /// <summary>
        /// Represents database type.
        /// </summary>
        public enum EDatabaseType
        {
            /// <summary>
            /// SQLite
            /// </summary>
            SQLITE,
            /// <summary>
            /// PostgreSQL
            /// </summary>
            POSTGRESQL,
            /// <summary>
            /// MySQL
            /// </summary>
            MYSQL
        }

        /// <summary>
        /// Native handle returned by ArbitraryDatabase_Create; it is the first argument of every
        /// database call and is released in the finalizer.
        /// </summary>
        protected ulong m_hDatabase;
        protected EDatabaseType m_DatabaseType;
        /// <summary>
        /// Number of CArbitraryTable wrappers created from this database whose finalizers have not
        /// yet run; it is changed only through Interlocked calls in CArbitraryTable.
        /// </summary>
        private int m_liveTables;

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern ulong ArbitraryDatabase_Create(
            [In] long DatabaseType);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool ArbitraryDatabase_Free(
            [In] ulong hDatabase);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool ArbitraryDatabase_Open(
            [In] ulong hDatabase,
            [In][MarshalAs(UnmanagedType.LPStr)] string FilePath);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool ArbitraryDatabase_Close(
            [In] ulong hDatabase);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool ArbitraryDatabase_IsOpen(
            [In] ulong hDatabase);

        /// <summary>
        /// Native code hands back a pointer to a buffer and writes its byte size into DataLength;
        /// GetTableNames decodes that buffer with ReadStringList.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool ArbitraryDatabase_GetTableNames(
            [In] ulong hDatabase,
            [Out] out System.IntPtr pData,
            ref int DataLength);

        /// <summary>
        /// OpenTable treats a returned handle of 0 as failure.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern ulong ArbitraryDatabase_OpenTable(
            [In] ulong hDatabase,
            [In][MarshalAs(UnmanagedType.LPStr)] string TableName);

        public EDatabaseType DatabaseType => m_DatabaseType;
        /// <summary>
        /// Queried from native code on every read; no open state is kept on the managed side.
        /// </summary>
        public bool IsOpen => ArbitraryDatabase_IsOpen(m_hDatabase);

        public CArbitraryDatabase(EDatabaseType Type)
        {
            m_DatabaseType = Type;
            // The enum is cast to int and widened to long, so SQLITE is passed as 0, POSTGRESQL as
            // 1 and MYSQL as 2; the returned handle is not checked here.
            m_hDatabase = ArbitraryDatabase_Create((int)Type);
        }

        ~CArbitraryDatabase()
        {
            // CompareExchange with 0 and 0 is used only as an atomic read of the counter. A table
            // keeps this object reachable, so both can be finalized in the same pass in any order;
            // while any table is still counted, the finalizer re-registers itself and returns, so
            // ArbitraryDatabase_Free runs in a later pass, after every table has freed its own
            // handle.
            if (System.Threading.Interlocked.CompareExchange(ref m_liveTables, 0, 0) > 0)
            {
                GC.ReRegisterForFinalize(this);
                return;
            }
            ArbitraryDatabase_Free(m_hDatabase);
        }

        public bool Open(string FilePath)
        {
            return ArbitraryDatabase_Open(m_hDatabase, FilePath);
        }

        public bool Close()
        {
            return ArbitraryDatabase_Close(m_hDatabase);
        }

        /// <summary>
        /// Decodes a buffer made of a 32-bit little-endian count followed by that many entries,
        /// each a 32-bit byte length and that many UTF-8 bytes. For example 02000000 01000000 'a'
        /// 02000000 'b' 'c' yields ["a", "bc"].
        /// </summary>
        internal static List<string> ReadStringList(System.IntPtr data, int length)
        {
            var fieldnames = new List<string>();
            // A negative length returns null; a length of 0 copies nothing and the first ReadInt32
            // then throws EndOfStreamException, which also gives null.
            if (length < 0)
            {
                return null;
            }
            var bufferBytes = new byte[length];
            Marshal.Copy(data, bufferBytes, 0, length);
            var reader = new BinaryReader(new MemoryStream(bufferBytes));
            try
            {
                int n = reader.ReadInt32();
                // A negative count skips the loop and returns an empty list.
                for (int i = 0; i < n; i++)
                {
                    int n2 = reader.ReadInt32();
                    var b = reader.ReadBytes(n2);
                    // If the buffer ends early, ReadBytes returns fewer than n2 bytes and
                    // GetString throws ArgumentOutOfRangeException, which the ArgumentException
                    // handler turns into null; a negative n2 fails the same way inside ReadBytes.
                    string s = Encoding.UTF8.GetString(b, 0, n2);
                    fieldnames.Add(s);
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            finally
            {
                reader.Close();
            }

            return fieldnames;
        }

        /// <summary>
        /// Decodes a fetch buffer: a row count, a column count, rows times columns length-prefixed
        /// UTF-8 strings in row order, then a geometry count followed by that many geometry blobs.
        /// With 2 rows and 3 columns it reads six strings before the geometry count. Any decoding
        /// failure returns (null, null).
        /// </summary>
        internal static (List<List<string>>, List<Geo>) ReadFetchResult(System.IntPtr data, int length)
        {
            var fieldvalues = new List<List<string>>();
            var geometries = new List<Geo>();
            if (length < 0)
            {
                return (null, null);
            }
            var bufferBytes = new byte[length];
            Marshal.Copy(data, bufferBytes, 0, length);
            var stream = new MemoryStream(bufferBytes);
            var reader = new BinaryReader(stream);
            try
            {
                int n = reader.ReadInt32();
                int n2 = reader.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var row = new List<string>();
                    for (int j = 0; j < n2; j++)
                    {
                        int n3 = reader.ReadInt32();
                        var b = reader.ReadBytes(n3);
                        string s = Encoding.UTF8.GetString(b, 0, n3);
                        row.Add(s);
                    }
                    fieldvalues.Add(row);
                }

                int n4 = reader.ReadInt32();
                // The geometry blobs are parsed straight from the byte array, so the reader's
                // position hands over to an offset that every BlobToGeometry call advances by the
                // bytes it consumed.
                int offset = (int)stream.Position;
                for (int i = 0; i < n4; i++)
                {
                    // An unknown type code adds a null entry and advances the offset past only its
                    // 4-byte code.
                    geometries.Add(BlobToGeometry(bufferBytes, ref offset));
                }
            }
            catch (EndOfStreamException)
            {
                return (null, null);
            }
            catch (ArgumentNullException)
            {
                return (null, null);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (null, null);
            }
            catch (ArgumentException)
            {
                return (null, null);
            }
            finally
            {
                reader.Close();
            }

            return (fieldvalues, geometries);
        }

        /// <summary>
        /// Get a list of table names.
        /// </summary>
        public List<string> GetTableNames()
        {
            System.IntPtr data;
            int length = 0;
            bool bSuccess = ArbitraryDatabase_GetTableNames(m_hDatabase, out data, ref length);
            if (!bSuccess)
            {
                return null;
            }

            return ReadStringList(data, length);
        }

        /// <summary>
        /// Encodes the string as UTF-8 and parses it from offset 0; the advanced offset is
        /// discarded.
        /// </summary>
        public static Geo BlobToGeometry(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            int offset = 0;
            return BlobToGeometry(bytes, ref offset);
        }

        /// <summary>
        /// Reads a 32-bit type code at startIndex, builds the matching geometry and advances
        /// startIndex past both the code and the bytes that FromBlob reports consuming, so
        /// consecutive blobs can be read in sequence. Code 4 yields a GeoPoint, 5 a GeoPolyline and
        /// 6 a GeoPolygonSet.
        /// </summary>
        public static Geo BlobToGeometry(byte[] blob, ref int startIndex)
        {
            int type = BitConverter.ToInt32(blob, startIndex);
            startIndex += 4;

            Geo geo;
            switch (type)
            {
                case 4:
                    geo = new GeoPoint();
                    startIndex += ((GeoPoint)geo).FromBlob(blob, startIndex);
                    break;
                case 5:
                    geo = new GeoPolyline();
                    startIndex += ((GeoPolyline)geo).FromBlob(blob, startIndex);
                    break;
                case 6:
                    geo = new GeoPolygonSet();
                    startIndex += ((GeoPolygonSet)geo).FromBlob(blob, startIndex);
                    break;
                default:
                    // Any other code returns null with startIndex moved 4 bytes on.
                    geo = null;
                    break;
            }
            return geo;
        }

        /// <summary>
        /// Describes the geometry field for FetchFields, which serializes it under the key
        /// GeoField.
        /// </summary>
        public sealed class CGeometryFieldDefine
        {
            /// <summary>
            /// Represents format of geometry
            /// </summary>
            public enum CFormat
            {
                WKB,
                WKT,
                PGB
            }

            public int EPSGCode;
            public string FieldName = "";
            public CFormat FieldFormat;

            /// <summary>
            /// The format is stored by enum name, so FieldFormat WKT is written as the string
            /// "WKT".
            /// </summary>
            public VarStruct ToVarStruct()
            {
                var VS = new VarStruct();
                VS["EPSGCode"].Set(EPSGCode);
                VS["FieldName"].Set(FieldName);
                VS["FieldFormat"].Set(FieldFormat.ToString());
                return VS;
            }

            /// <summary>
            /// EPSGCode is optional and keeps its current value when the key is missing; FieldName
            /// and FieldFormat are required. A false result can still leave FieldName overwritten.
            /// </summary>
            public bool FromVarStruct(VarStruct VS)
            {
                VS.TryGet("EPSGCode", ref EPSGCode);

                if (!VS.TryGet("FieldName", ref FieldName))
                {
                    return false;
                }

                string formatStr = "";
                if (!VS.TryGet("FieldFormat", ref formatStr))
                {
                    return false;
                }

                // On a failed parse Enum.TryParse sets FieldFormat to its default, WKB; numeric
                // strings such as "1" also parse, giving WKT.
                if (!Enum.TryParse(formatStr, out FieldFormat))
                {
                    return false;
                }

                return true;
            }
        }


        /// <summary>
        /// Describes a spatial filter that FetchFields serializes under the key Filter.
        /// </summary>
        public sealed class CGeometryFilterParam
        {
            public enum CMode
            {
                BY_DISTANCE,
                BY_INCLUDE,
                BY_INTERSECT
            }

            public int EPSGCode;
            public Geo Geometry;
            public double Distance;
            public CMode Mode;

            /// <summary>
            /// Only a GeoPoint, GeoPolyline or GeoPolygonSet geometry can be written; any other
            /// type, or a null Geometry, returns null without a VarStruct.
            /// </summary>
            public VarStruct ToVarStruct()
            {
                var VS = new VarStruct();
                VS["EPSGCode"].Set(EPSGCode);
                if (Geometry is GeoPoint point)
                {
                    VS["Geometry"].Set(point);
                }
                else if (Geometry is GeoPolyline line)
                {
                    VS["Geometry"].Set(line);
                }
                else if (Geometry is GeoPolygonSet polygon)
                {
                    VS["Geometry"].Set(polygon);
                }
                else
                {
                    return null;
                }
                VS["Distance"].Set(Distance);
                VS["Mode"].Set(Mode.ToString());
                return VS;
            }

            /// <summary>
            /// The Geometry key is tried as a point, then a polyline, then a polygon set, and the
            /// first TryGet that succeeds decides the type. EPSGCode and Distance are optional and
            /// keep their current values; Geometry and Mode are required.
            /// </summary>
            public bool FromVarStruct(VarStruct VS)
            {
                VS.TryGet("EPSGCode", ref EPSGCode);

                GeoPoint point = null;
                GeoPolyline line = null;
                GeoPolygonSet polygon = null;
                if (VS.TryGet("Geometry", ref point))
                {
                    Geometry = point;
                }
                else if (VS.TryGet("Geometry", ref line))
                {
                    Geometry = line;
                }
                else if (VS.TryGet("Geometry", ref polygon))
                {
                    Geometry = polygon;
                }
                else
                {
                    return false;
                }

                VS.TryGet("Distance", ref Distance);

                string mode = "";
                if (!VS.TryGet("Mode", ref mode))
                {
                    return false;
                }
                if (!Enum.TryParse(mode, out Mode))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Wraps one native table handle taken from its database; it is created only through
        /// OpenTable.
        /// </summary>
        public class CArbitraryTable
        {
            protected CArbitraryDatabase m_database;
            protected ulong m_hTable;
            protected string m_tableName;

            [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
            private static extern bool ArbitraryTable_Free(
            [In] ulong hTable);

            [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
            private static extern bool ArbitraryTable_GetFieldNames(
                [In] ulong m_hTable,
                [Out] out System.IntPtr pData,
                ref int DataLength);

            [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
            private static extern bool ArbitraryTable_GetFieldTypes(
                [In] ulong m_hTable,
                [Out] out System.IntPtr pData,
                ref int DataLength);

            [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
            private static extern bool ArbitraryTable_FetchFields(
                [In] ulong m_hTable,
                [In] System.IntPtr pInputParam,
                [In] int InputParamLength,
                [Out] out System.IntPtr pData,
                ref int DataLength);

            public CArbitraryDatabase Database => m_database;
            public string TableName => m_tableName;


            internal CArbitraryTable(CArbitraryDatabase database, string tableName, ulong hTable)
            {
                m_database = database;
                m_tableName = tableName;
                m_hTable = hTable;
                // Counts this table against its database so that the database finalizer waits for
                // it.
                System.Threading.Interlocked.Increment(ref database.m_liveTables);
            }

            ~CArbitraryTable()
            {
                // The table handle is freed before the counter drops, so the database handle is
                // still unfreed while ArbitraryTable_Free runs.
                ArbitraryTable_Free(m_hTable);
                System.Threading.Interlocked.Decrement(ref m_database.m_liveTables);
            }

            public List<string> GetFieldNames()
            {
                System.IntPtr data;
                int length = 0;
                bool bSuccess = ArbitraryTable_GetFieldNames(m_hTable, out data, ref length);
                if (!bSuccess)
                {
                    return null;
                }

                return ReadStringList(data, length);
            }

            public List<string> GetFieldTypes()
            {
                int length = 0;
                System.IntPtr data;
                bool bSuccess = ArbitraryTable_GetFieldTypes(m_hTable, out data, ref length);
                if (!bSuccess)
                {
                    return null;
                }

                return ReadStringList(data, length);
            }

            /// <summary>
            /// Packs the optional filter and geometry field definition, together with the SQL
            /// fragment, the offset and the limit (-1 by default), into a VarStruct. The VarStruct
            /// goes to native code as a blob, and the result is decoded by ReadFetchResult. Returns
            /// (null, null) on native failure or on a malformed result.
            /// </summary>
            public (List<List<string>>, List<Geo>) FetchFields(CGeometryFieldDefine FieldDefine = null, CGeometryFilterParam FilterParam = null, string SQL = "", int Offset = 0, int Limit = -1)
            {
                var VS = new VarStruct();
                if (FilterParam != null)
                {
                    VS["Filter"].Set(FilterParam.ToVarStruct());
                }

                if (FieldDefine != null)
                {
                    VS["GeoField"].Set(FieldDefine.ToVarStruct());
                }

                VS["PartSQL"].Set(SQL);
                VS["Offset"].Set(Offset);
                VS["Limit"].Set(Limit);

                byte[] inputBytes = VS.ToBlob();
                int length = inputBytes.Length;

                // The blob is copied into unmanaged memory because the native function takes a raw
                // pointer and a length.
                IntPtr inputBytesPtr = Marshal.AllocHGlobal(length);
                Marshal.Copy(inputBytes, 0, inputBytesPtr, length);

                IntPtr data;
                int dataLength = 0;
                bool bSuccess = ArbitraryTable_FetchFields(m_hTable, inputBytesPtr, length, out data, ref dataLength);

                // The input buffer is released as soon as the call returns, before success is
                // checked, so native code cannot use it afterwards.
                Marshal.FreeHGlobal(inputBytesPtr);

                if (!bSuccess)
                {
                    return (null, null);
                }

                return ReadFetchResult(data, dataLength);
            }
        }

        /// <summary>
        /// Returns null when native code reports handle 0; otherwise the new table keeps this
        /// database alive and is counted in m_liveTables.
        /// </summary>
        public CArbitraryTable OpenTable(string tableName)
        {
            var ptr = ArbitraryDatabase_OpenTable(m_hDatabase, tableName);
            if (ptr == 0)
            {
                return null;
            }

            return new CArbitraryTable(this, tableName, ptr);
        }
    }
}

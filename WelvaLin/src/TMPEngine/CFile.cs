/*
 * Base for native-backed files: holds the owning database and a native file handle that subclasses
 * create and close.
 */
#nullable enable
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public abstract class CFile
    {
        internal CGeoDatabase m_DB;
        internal ulong m_hFile;

        internal CFile(CGeoDatabase db) => m_DB = db;

        public abstract void Close();
    }
}

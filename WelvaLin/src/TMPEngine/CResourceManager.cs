/*
 * Wraps a native resource registry in TileMapEngine_64.dll, held through a 64-bit handle that is
 * created in the constructor and freed in the finalizer. Each add or delete packs its arguments
 * into a VarStruct, serializes it to a byte blob and passes the blob with its length to the native
 * side. GetItem works the other way, copying a native buffer into a blob and reading a string
 * array out of its Item entry.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
    public class CResourceManager
    {
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 ResourceManager_New();

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool ResourceManager_Free(UInt64 hManager);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int ResourceManager_AddTexture(UInt64 hManager, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int ResourceManager_AddMesh(UInt64 hManager, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool ResourceManager_Delete(UInt64 hManager, byte[] data, int dataLength, StringBuilder err);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool ResourceManager_GetItem(UInt64 hManager, int index, out IntPtr pItem, ref int itemLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int ResourceManager_GetCount(UInt64 hManager);


        /// <summary>
        /// Opaque native handle, zero until the constructor stores the value from
        /// ResourceManager_New.
        /// </summary>
        internal UInt64 m_hManager = 0;

        public CResourceManager()
        {
            Utility.LoadProductLibraryDlls();
            
            m_hManager = ResourceManager_New();
        }

        ~CResourceManager()
        {
            ResourceManager_Free(m_hManager);
        }

        /// <summary>
        /// Packs the texture settings under the keys FilePath, Name, Type, RealSizeX and RealSizeY,
        /// and returns the native integer result unchanged.
        /// </summary>
        public int AddTexture(String filePath, String name, int type, Double realSizeX, Double realSizeY)
        {
            VarStruct vs = new VarStruct();
            vs["FilePath"].Set(filePath);
            vs["Name"].Set(name);
            vs["Type"].Set(type);
            vs["RealSizeX"].Set(realSizeX);
            vs["RealSizeY"].Set(realSizeY);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;
            return ResourceManager_AddTexture(m_hManager, data, dataLength);
        }

        /// <summary>
        /// File paths and distances go into two parallel arrays, ListFilePaths and ListDistances,
        /// with the same index used in both.
        /// </summary>
        public int AddMesh(String[] listFilePaths, String name, Double[] listDistances)
        {
            VarStruct vs = new VarStruct();
            VarArray vaFiles = vs["ListFilePaths"].CreateArray(listFilePaths.Length);
            vs["Name"].Set(name);
            VarArray vaDist = vs["ListDistances"].CreateArray(listDistances.Length);

            // One loop over listFilePaths fills both arrays, so listDistances needs at least as
            // many entries or the loop throws IndexOutOfRangeException.
            for (int i = 0; i < listFilePaths.Length; ++i)
            {
                vaFiles[i].Set(listFilePaths[i]);
                vaDist[i].Set(listDistances[i]);
            }

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;
            return ResourceManager_AddMesh(m_hManager, data, dataLength);
        }

        /// <summary>
        /// Both Delete overloads make the same native call and differ only in the key, Name here
        /// and Id in the other; any native message is copied from a 256-character buffer into err.
        /// </summary>
        public bool Delete(String name, out String err)
        {
            err = "";

            VarStruct vs = new VarStruct();
            vs["Name"].Set(name);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;
            StringBuilder sb = new StringBuilder(256);
            bool ret = ResourceManager_Delete(m_hManager, data, dataLength, sb);
            err = sb.ToString();
            return ret;
        }

        public bool Delete(int id, out String err)
        {
            err = "";

            VarStruct vs = new VarStruct();
            vs["Id"].Set(id);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;
            StringBuilder sb = new StringBuilder(256);
            bool ret = ResourceManager_Delete(m_hManager, data, dataLength, sb);
            err = sb.ToString();
            return ret;
        }

        /// <summary>
        /// On success, copies len bytes from the native pointer into a managed array, parses it as
        /// a VarStruct and fills arr from the string array under Item; on false, arr is left as the
        /// caller passed it.
        /// </summary>
        public bool GetItem(int index, ref String[] arr)
        {
            bool ret = false;

            IntPtr p;
            int len = 0;
            ret = ResourceManager_GetItem(m_hManager, index, out p, ref len);
            if (ret)
            {
                byte[] data = new byte[len];
                Marshal.Copy(p, data, 0, len);

                VarStruct v = new VarStruct();
                v.FromBlob(data);
                var item = v["Item"];
                {
                    VarArray items = item.GetArray();
                    // arr is replaced with a new array sized to the item list, so a zero-size list
                    // yields an empty array.
                    arr = new String[items.GetSize()];
                    for (int i = 0; i < items.GetSize(); ++i)
                    {
                        arr[i] = items[i].GetString();
                    }
                }
            }

            return ret;
        }

        public int GetCount()
        {
            return ResourceManager_GetCount(m_hManager);
        }
    }
}

/*
 * Wraps a native mesh object from Y_Model_64.dll, identified by the 64-bit handle hMesh, which
 * each instance method passes to a P/Invoke entry point. The constructor loads the product
 * libraries and creates the handle, Open frees and recreates it, and Release (also run by the
 * finalizer) frees it and sets it to 0. Data crosses the boundary by hand: managed arrays are
 * copied into AllocHGlobal blocks that are freed after the call, and buffers the library returns
 * are copied out and then released through its own free functions. CVertex packs one vertex into
 * the byte layout that SetVertext sends. Several wrappers catch exceptions and return 0, false,
 * null or -1 instead.
 */
using WelvaLin.Geometry3D;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WelvaLin.Model
{
    public class CMesh
    {
        /// <summary>
        /// Native handle for this mesh; internal so Append can hand another instance's handle to
        /// the library, and set to 0 after a successful Release.
        /// </summary>
        internal ulong hMesh;

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_New", CharSet = CharSet.Ansi)]
        private static extern UInt64 Mesh_New();

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Free")]
        private static extern bool Mesh_Free(UInt64 hMesh);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Open", CharSet = CharSet.Ansi)]
        private static extern bool Mesh_Open(UInt64 hMesh, string fileName);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_RemoveAll")]
        private static extern void Mesh_RemoveAll(UInt64 hMesh);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Normalize")]
        private static extern void Mesh_Normalize(UInt64 hMesh);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Offset")]
        private static extern void Mesh_Offset(UInt64 hMesh, double x, double y, double z);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Simplification", CharSet = CharSet.Ansi)]
        private static extern bool Mesh_Simplification(UInt64 hMesh, double errorRange, double ips, int maxTexturePixelCount, string prePathName);


        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_GetAABox")]
        private static extern void Mesh_GetAABox(UInt64 hMesh, ref double minX, ref double minY, ref double minZ, ref double maxX, ref double maxY, ref double maxZ);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_GetVertexCount")]
        private static extern int Mesh_GetVertexCount(UInt64 hMesh);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_GetResolution")]
        private static extern bool Mesh_GetResolution(UInt64 hMesh, ref double vertexResolution, ref double textureResolution);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_GetTexturePixelCount")]
        private static extern int Mesh_GetTexturePixelCount(UInt64 hMesh);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Save", CharSet = CharSet.Ansi)]
        private static extern bool Mesh_Save(UInt64 hMesh, string fileName);

        /// <summary>
        /// Returns the number of file names produced and sets meshFileNames to a native char**
        /// array that must be released with Mesh_FreeStringArray.
        /// </summary>
        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_SplitMesh", CharSet = CharSet.Ansi)]
        private static extern int Mesh_SplitMesh(UInt64 hMesh, string preFileName, int maxTriCount, int maxPixelCount, out IntPtr meshFileNames);

        /// <summary>
        /// Returns a byte count and sets pMeshEntity to a native buffer of that many bytes,
        /// released with Mesh_FreeByteArray.
        /// </summary>
        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Serialize", CharSet = CharSet.Ansi)]
        private static extern int Mesh_Serialize(UInt64 hMesh, out IntPtr pMeshEntity);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Deserialize", CharSet = CharSet.Ansi)]
        private static extern void Mesh_Deserialize(UInt64 hMesh, string filePath, int vertexCount, IntPtr vertext);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_FreeString", CharSet = CharSet.Ansi)]
        private static extern void Mesh_FreeString(IntPtr charArr);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_FreeStringArray", CharSet = CharSet.Ansi)]
        private static extern void Mesh_FreeStringArray(IntPtr meshFileNames, int stringCnt);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_FreeByteArray", CharSet = CharSet.Ansi)]
        private static extern void Mesh_FreeByteArray(IntPtr meshFileNames, int stringCnt);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_SetVertex", CharSet = CharSet.Ansi)]
        private static extern void Mesh_SetVertex(UInt64 hMesh, int vertexCount, IntPtr vertext);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_NewSubMesh", CharSet = CharSet.Ansi)]
        private static extern void Mesh_NewSubMesh(UInt64 hMesh, IntPtr index, int indexCount, string textureFileName);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_AppendMesh", CharSet = CharSet.Ansi)]
        private static extern void Mesh_AppendMesh(UInt64 hMesh, UInt64 hModel);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_Transform", CharSet = CharSet.Ansi)]
        private static extern void Mesh_Transform(UInt64 hMesh, int vertexCount, IntPtr vertext);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_SetTextureFilename", CharSet = CharSet.Ansi)]
        private static extern bool Mesh_SetTextureFilename(UInt64 hMesh, int index, string textureFileName);

        /// <summary>
        /// Returns the name's length and sets buffer to a native string that is released with
        /// Mesh_FreeString.
        /// </summary>
        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_GetTextureFilename", CharSet = CharSet.Ansi)]
        private static extern int Mesh_GetTextureFilename(UInt64 hMesh, int index, out IntPtr buffer, int length);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_CalcNormal", CharSet = CharSet.Ansi)]
        private static extern void Mesh_CalcNormal(UInt64 hMesh, bool smoothNormal, bool inverse);

        /// <summary>
        /// Returns the length of a ';'-separated list of child paths; the caller releases the
        /// result through TMPEngine.Utility.FreeMem.
        /// </summary>
        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_OsgbReadChildren", CharSet = CharSet.Ansi)]
        private static extern int Mesh_OsgbReadChildren(string osgbPath, out IntPtr childPaths);

        [DllImport("Y_Model_64.dll", EntryPoint = "Mesh_CorrectTriangleVertexOrderByNormal", CharSet = CharSet.Ansi)]
        private static extern void CorrectTriangleVertexOrderByNormal(ulong hMesh);

        [DllImport("Y_Model_64.dll", EntryPoint = "C3DUtility_TakeScreenshot", CharSet = CharSet.Ansi)]
        private static extern bool C3DUtility_TakeScreenshot(UInt64 hMesh, IntPtr buffer, string textureFileName);

        [DllImport("Y_Model_64.dll", EntryPoint = "C3DUtility_CreateTileTexture", CharSet = CharSet.Ansi)]
        private static extern bool C3DUtility_CreateTileTexture(UInt64 hMesh, IntPtr buffer, string textureFileName);

        /// <summary>
        /// Yields 0 when the native call throws, for example when the DLL or entry point cannot be
        /// loaded.
        /// </summary>
        public int VertexCount
        {
            get
            {
                try
                {
                    return Mesh_GetVertexCount(hMesh);
                }
                catch (Exception e)
                {
                    return 0;
                }
            }
        }

        public int TexturePixelCount
        {
            get
            {
                try
                {
                    return Mesh_GetTexturePixelCount(hMesh);
                }
                catch (Exception e)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The product libraries are loaded before the first native call; if Mesh_New throws, hMesh
        /// keeps its default of 0.
        /// </summary>
        public CMesh()
        {
            TMPEngine.Utility.LoadProductLibraryDlls();
            try
            {
                hMesh = Mesh_New();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Frees the native mesh when the object is collected, even if Release was already called,
        /// in which case Mesh_Free receives 0.
        /// </summary>
        ~CMesh()
        {
            Release();
        }

        /// <summary>
        /// hMesh is cleared only when Mesh_Free returns without throwing; its bool result is not
        /// checked.
        /// </summary>
        public void Release()
        {
            try
            {
                Mesh_Free(hMesh);
                hMesh = 0;
            }
            catch (Exception e)
            {
            }
        }

        public bool Open(string fileName)
        {
            try
            {
                // Open always allocates a fresh native mesh after freeing the mesh it held before.
                Mesh_Free(hMesh);
                hMesh = Mesh_New();
                // The handle created above stays in hMesh even when Mesh_Open returns false.
                return Mesh_Open(hMesh, fileName);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public void RemoveAll()
        {
            try
            {
                Mesh_RemoveAll(hMesh);
            }
            catch (Exception e)
            {
            }
        }

        public void Normalize()
        {
            try
            {
                Mesh_Normalize(hMesh);
            }
            catch (Exception e)
            {
            }
        }

        public void Offset(Geo3DPoint off)
        {
            try
            {
                Mesh_Offset(hMesh, off.x, off.y, off.z);
            }
            catch (Exception e)
            {
            }
        }

        public bool Simplification(double errorRange, double ips, int maxTexturePixelCount, string prePathName)
        {
            try
            {
                return Mesh_Simplification(hMesh, errorRange, ips, maxTexturePixelCount, prePathName);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// The six bounds start at 0 and are written by the native call through ref; null is
        /// returned only when the call throws.
        /// </summary>
        public Geo3DAABox GetAABox()
        {
            try
            {
                double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
                Mesh_GetAABox(hMesh, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                return new Geo3DAABox(new Geo3DPoint(minX, minY, minZ), new Geo3DPoint(maxX, maxY, maxZ));
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// The caller's two variables are written directly by native code, and they keep their old
        /// values if the call throws.
        /// </summary>
        public bool GetResolution(ref double vertexResolution, ref double textureResolution)
        {
            try
            {
                return Mesh_GetResolution(hMesh, ref vertexResolution, ref textureResolution);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public bool Save(string fileName)
        {
            try
            {
                return Mesh_Save(hMesh, fileName);
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies cntStr pointer-sized entries from the native char** into ptrArray (three names
        /// read 24 bytes in a 64-bit process), then decodes each entry as an ANSI string. The
        /// native array is freed afterwards, so pUnmanagedStrArray must not be used after this
        /// returns.
        /// </summary>
        protected void ConvertUnmanagedStrArray2ManagedStrArray(IntPtr pUnmanagedStrArray, int cntStr, out string[] managedStrArray)
        {
            // If native function returns nothing, directly return null
            if (cntStr == 0)
            {
                managedStrArray = null;
                return;
            }

            // For char** in native code, Marshal.PtrToStringAnsi() function isn't able to convert it to managed string[] array,
            // we have to use Marshal.ReadIntPtr() to read each pointer one by one separately. 
            // The pointer is the needed char* for Marshal.PtrToStringAnsi().
            IntPtr[] ptrArray = new IntPtr[cntStr];
            managedStrArray = new string[cntStr];
            Marshal.Copy(pUnmanagedStrArray, ptrArray, 0, cntStr);

            for (int i = 0; i < cntStr; i++)
            {
                managedStrArray[i] = Marshal.PtrToStringAnsi(ptrArray[i]);
            }

            // After convertion is done, release memory on native side.
            Mesh_FreeStringArray(pUnmanagedStrArray, cntStr);
        }

        /// <summary>
        /// Copies exactly cntStr bytes into a new managed array before the native buffer is
        /// released, so the result holds no reference to native memory.
        /// </summary>
        protected void ConvertUnmanagedStrArray2ManagedByteArray(IntPtr pUnmanagedStrArray, int cntStr, out byte[] managedStrArray)
        {
            // If native function returns nothing, directly return null
            if (cntStr == 0)
            {
                managedStrArray = null;
                return;
            }

            managedStrArray = new byte[cntStr];
            Marshal.Copy(pUnmanagedStrArray, managedStrArray, 0, cntStr);

            // After convertion is done, release memory on native side.
            Mesh_FreeByteArray(pUnmanagedStrArray, cntStr);
        }

        /// <summary>
        /// Not wrapped in try, so a failing native call throws to the caller; when the byte count
        /// is 0, meshBytes stays null and the pointer is never read.
        /// </summary>
        public int Serialize(out byte[] meshBytes)
        {
            meshBytes = null;
            IntPtr pUnmanagedStrArray = IntPtr.Zero;
            int byteCount = Mesh_Serialize(hMesh, out pUnmanagedStrArray);
            if (byteCount != 0)
            {
                // Convert native byte buffer to managed byte array
                ConvertUnmanagedStrArray2ManagedByteArray(pUnmanagedStrArray, byteCount, out meshBytes);
            }
            return byteCount;
        }

        /// <summary>
        /// The count passed as vertexCount is the byte length of meshBytes, so 1024 bytes gives
        /// 1024; a null array throws before anything is allocated.
        /// </summary>
        public void Deserialize(string filePath, byte[] meshBytes)
        {
            int vertexCount = meshBytes.Length;

            // The unmanaged copy is handed to native code and freed once the call returns.
            IntPtr p = Marshal.AllocHGlobal(meshBytes.Length);
            Marshal.Copy(meshBytes, 0, p, meshBytes.Length);
            Mesh_Deserialize(hMesh, filePath, vertexCount, p);
            Marshal.FreeHGlobal(p);
        }

        /// <summary>
        /// Returns -1 only when an exception is caught, which keeps it apart from 0, where no names
        /// came back and meshFileNames is null.
        /// </summary>
        public int SplitMesh(string preFileName, int maxTriCount, int maxPixelCount, out string[] meshFileNames)
        {
            try
            {
                meshFileNames = null;
                IntPtr pUnmanagedStrArray = IntPtr.Zero;
                int cntStr = Mesh_SplitMesh(hMesh, preFileName, maxTriCount, maxPixelCount, out pUnmanagedStrArray);
                if (cntStr != 0)
                {
                    // Convert native char** to managed string array
                    ConvertUnmanagedStrArray2ManagedStrArray(pUnmanagedStrArray, cntStr, out meshFileNames);
                }
                return cntStr;
            }
            catch (Exception e)
            {
                meshFileNames = null;
                return -1;
            }
        }

        /// <summary>
        /// Every index is checked against the range 0 to VertexCount before any memory is
        /// allocated; one value outside it makes the method return silently without creating a
        /// sub-mesh.
        /// </summary>
        public void NewSubMesh(int[] index, string textureFileName = "")
        {
            int numVertex = VertexCount;
            int count = index.Length;
            for (int i = 0; i < count; i ++)
            {
                if(index[i] < 0)
                    return;

                if (index[i] > numVertex)
                    return;
            }

            // Four bytes per int, so six indices need a 24-byte block, and the count passed is the
            // number of indices, not bytes.
            IntPtr p = Marshal.AllocHGlobal(index.Length * 4);
            Marshal.Copy(index, 0, p, index.Length);
            Mesh_NewSubMesh(hMesh, p, count, textureFileName);
            Marshal.FreeHGlobal(p);
        }

        /// <summary>
        /// The blob starts with the vertex count as a 4-byte int, followed by each vertex's 80-byte
        /// ToBlob output; two vertices give 4 + 160 = 164 bytes, and that total byte length is what
        /// is passed as vertexCount.
        /// </summary>
        public void SetVertext(CVertex[] vertex)
        {
            List<byte> blob = new List<byte>();
            blob.AddRange(BitConverter.GetBytes(vertex.Length));
            for (int i = 0; i < vertex.Length; i++)
            {
                blob.AddRange(vertex[i].ToBlob());
            }

            byte[] buff = blob.ToArray();
            int length = buff.Length;

            IntPtr p = Marshal.AllocHGlobal(buff.Length);
            Marshal.Copy(buff, 0, p, buff.Length);
            Mesh_SetVertex(hMesh, length, p);
            Marshal.FreeHGlobal(p);
        }

        /// <summary>
        /// Only the other mesh's handle is passed; it stays in that object and is still freed by
        /// that object's Release.
        /// </summary>
        public void Append(CMesh mesh)
        {
            Mesh_AppendMesh(hMesh, mesh.hMesh);
        }

        public void Append(CMesh[] mesh)
        {
            for (int i = 0; i < mesh.Length; i++)
            {
                Mesh_AppendMesh(hMesh, mesh[i].hMesh);
            }
        }

        /// <summary>
        /// Accepts only a 3×4 array (upper bounds 2 and 3). Rows are packed in order as 12
        /// four-byte floats, so the native call receives a 48-byte block and a length of 48. The
        /// result is true whenever the shape check passes, because Mesh_Transform returns nothing.
        /// </summary>
        public bool Transform(float[,] trans)
        {
            if (trans.GetUpperBound(0) != 2)
                return false;

            List<byte> blob = new List<byte>();
            for (int i = 0; i <= trans.GetUpperBound(0); i++)
            {
                // Checked on the first row, so a wrong column count returns false before any
                // memory is allocated.
                if (trans.GetUpperBound(1) != 3)
                    return false;
                blob.AddRange(BitConverter.GetBytes(trans[i, 0]));
                blob.AddRange(BitConverter.GetBytes(trans[i, 1]));
                blob.AddRange(BitConverter.GetBytes(trans[i, 2]));
                blob.AddRange(BitConverter.GetBytes(trans[i, 3]));
            }

            byte[] buff = blob.ToArray();
            int length = buff.Length;

            IntPtr p = Marshal.AllocHGlobal(buff.Length);
            Marshal.Copy(buff, 0, p, buff.Length);
            Mesh_Transform(hMesh, length, p);
            Marshal.FreeHGlobal(p);

            return true;
        }

        public bool SetTextureFilename(int index, string filename)
        {
            return Mesh_SetTextureFilename(hMesh, index, filename);
        }
        /// <summary>
        /// Asks for at most 255 characters and decodes exactly resultLength of them.
        /// Mesh_FreeString is called in both branches, including when p is still zero, and the
        /// method returns false with an empty name when the length is 0 or negative.
        /// </summary>
        public bool GetTextureFilename(int index, out string filename)
        {
            IntPtr p = IntPtr.Zero;
            int resultLength = Mesh_GetTextureFilename(hMesh, index, out p, 255);
            if (resultLength > 0)
            {
                filename = Marshal.PtrToStringAnsi(p, resultLength);
            }
            else
            {
                filename = "";
            }
            Mesh_FreeString(p);

            return resultLength > 0;
        }

        /// <summary>
        /// By default normals are smoothed and not inverted.
        /// </summary>
        public void CalcNormal(bool smoothNormal = true, bool inverse = false)
        {
            Mesh_CalcNormal(hMesh, smoothNormal, inverse);
        }

        public void CorrectTriangleVertexOrderByNormal()
        {
            CorrectTriangleVertexOrderByNormal(hMesh);
        }

        /// <summary>
        /// The struct is marshalled into a fresh block sized by Marshal.SizeOf, with fDeleteOld
        /// false because that block holds no earlier data; the block is freed as soon as the native
        /// call returns.
        /// </summary>
        public bool TakeScreenshot(ScreenshotDescribes describes, string textureFileName)
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(describes));
            Marshal.StructureToPtr(describes, p, false);
            bool result = C3DUtility_TakeScreenshot(hMesh, p, textureFileName);
            Marshal.FreeHGlobal(p);

            return result;

        }

        /// <summary>
        /// Marshals the texture description the same way as TakeScreenshot and returns the native
        /// result unchanged.
        /// </summary>
        public bool CreateTileTexture(TileTextureDescribes describes, string textureFileName)
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(describes));
            Marshal.StructureToPtr(describes, p, false);
            bool result = C3DUtility_CreateTileTexture(hMesh, p, textureFileName);
            Marshal.FreeHGlobal(p);

            return result;
        }

        /// <summary>
        /// Static, so it loads the product libraries itself because no constructor has run. The
        /// native text is split on ';' and the last element is dropped: "a.osgb;b.osgb;" gives
        /// ["a.osgb", "b.osgb"]. When the length is 0, "" splits to one empty element, and dropping
        /// it leaves an empty array. FreeMem runs in both branches.
        /// </summary>
        public static string[] GetOsgbdChildrenPath(string path)
        {
            TMPEngine.Utility.LoadProductLibraryDlls();
            string resultStr = "";
            int length = Mesh_OsgbReadChildren(path, out IntPtr result);
            if (length > 0)
            {

                resultStr = Marshal.PtrToStringAnsi(result, length);
            }
            else
            {
                resultStr = "";
            }
            TMPEngine.Utility.FreeMem(result);


            string[] resultPathArray = resultStr.Split(';');

            resultPathArray = resultPathArray.Take(resultPathArray.Length - 1).ToArray(); //刪除最後一個多的空字串

            return resultPathArray;
        }
    }

    /// <summary>
    /// One vertex as sent to the native mesh: position, normal, color, two texture coordinates and
    /// an id, with white as the default color.
    /// </summary>
    public class CVertex
    {
        public double[] p = new double[3];
        public double[] normal = new double[3];
        public Color color = Color.White;
        public float[] tp = new float[2];
        public UInt64 Id = 0;

        /// <summary>
        /// Produces 80 bytes in machine byte order: position doubles at 0–23, normal doubles at
        /// 24–47, R, G, B and A each widened to a 4-byte int at 48–63, the two floats at 64–71 and
        /// Id at 72–79. p and normal need at least three elements and tp at least two, or indexing
        /// throws.
        /// </summary>
        public byte[] ToBlob()
        {
            List<byte> result = new List<byte>();

            result.AddRange(BitConverter.GetBytes(p[0]));
            result.AddRange(BitConverter.GetBytes(p[1]));
            result.AddRange(BitConverter.GetBytes(p[2]));

            result.AddRange(BitConverter.GetBytes(normal[0]));
            result.AddRange(BitConverter.GetBytes(normal[1]));
            result.AddRange(BitConverter.GetBytes(normal[2]));

            result.AddRange(BitConverter.GetBytes((Int32)color.R));
            result.AddRange(BitConverter.GetBytes((Int32)color.G));
            result.AddRange(BitConverter.GetBytes((Int32)color.B));
            result.AddRange(BitConverter.GetBytes((Int32)color.A));

            result.AddRange(BitConverter.GetBytes(tp[0]));
            result.AddRange(BitConverter.GetBytes(tp[1]));

            result.AddRange(BitConverter.GetBytes(Id));

            return result.ToArray();
        }
    }
}

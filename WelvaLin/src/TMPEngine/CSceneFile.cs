/*
 * Drives a native scene file through a 64-bit handle created from the database handle and two
 * paths. Column subclasses and DefaultSetting turn their public fields into a VarStruct. Before
 * the layer is created, NewLayerFromFile serializes them into blobs, copies each into unmanaged
 * memory and hands it to the native setter. The layer request itself is a VarStruct of name, EPSG
 * codes and path sent the same way. The finalizer closes and then frees the handle.
 */
using System;
using System.Runtime.InteropServices;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CSceneFile : CFile
	{
		#region Native Methods
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern ulong SceneFile_New(ulong hDB, string assetPath, string dbPath, bool ditchPreprocessing);
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool SceneFile_Free(ulong hFile);
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool SceneFile_Open(ulong hFile, string filePath);
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern void SceneFile_Close(ulong hFile);
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern int SceneFile_NewLayerFromFile(ulong hFile, IntPtr data, int dataLength);
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern int SceneFile_SetColumn(ulong hFile, IntPtr data, int dataLength);
		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern int SceneFile_SetDefaultSetting(ulong hFile, IntPtr data, int dataLength);
		#endregion
		
		internal CSceneFile(CGeoDatabase db, string assetPath, string dbPath, bool ditchPreprocessing) : base(db)
		{
			// The handle is created from m_DB.m_hDB, so it depends on the database object passed
			// to the base constructor.
			m_hFile = SceneFile_New(m_DB.m_hDB, assetPath, dbPath, ditchPreprocessing);
		}

		~CSceneFile()
		{
			// Close runs before SceneFile_Free, and the handle is then zeroed.
			Close();
			SceneFile_Free(m_hFile);
			m_hFile = 0;
		}

		public bool Open(string filePath)
		{
			return SceneFile_Open(m_hFile, filePath);
		}
		public override void Close()
		{
			SceneFile_Close(m_hFile);
		}

		#region Column & Default Setting

		/// <summary>
		/// Base of the column description sent to the native scene; every value is a string and all
		/// start empty.
		/// </summary>
		public abstract class Column
		{
			public string overlayName = "";
			public string overlayData = "";
			public string meshName = "";
			public string meshType = "";
			public string meshScale = "";
			public string meshRandomScaleMin = "";
			public string meshRandomScaleMax = "";
			public string meshRandomOffsetMax = "";

			protected Column() { }

			/// <summary>
			/// A null value is stored as "" so every key exists in the struct; false is returned
			/// only for a null struct or key.
			/// </summary>
			protected bool Set(VarStruct vs, string key, string value)
			{
				if (vs != null && key != null)
				{
					vs[key].Set(value ?? "");
					return true;
				}
				return false;
			} 
			
			public bool IsValid()
			{
				// Only meshName is required; all other fields may stay empty.
				return meshName != null && meshName.Length > 0;
			}
			public virtual VarStruct ToVarStruct()
			{
				VarStruct vs = new VarStruct();
				Set(vs, "overlayName", this.overlayName);
				Set(vs, "overlayData", this.overlayData);
				Set(vs, "meshName", this.meshName);
				Set(vs, "meshType", this.meshType);
				Set(vs, "meshScale", this.meshScale);
				Set(vs, "meshRandomScaleMin", this.meshRandomScaleMin);
				Set(vs, "meshRandomScaleMax", this.meshRandomScaleMax);
				Set(vs, "meshRandomOffsetMax", this.meshRandomOffsetMax);
				return vs;
			}
		}

		public class SourcePointColumn : Column
		{
			public string geometryRotateAngleX = "";
			public string geometryRotateAngleY = "";
			public string geometryRotateAngleZ = "";
			public string geometryAbsoulteZ = "";

			public override VarStruct ToVarStruct()
			{
				// Keys of the subclass are added after the eight base keys in the same struct.
				VarStruct vs = base.ToVarStruct();
				Set(vs, "geometryRotateAngleX", this.geometryRotateAngleX);
				Set(vs, "geometryRotateAngleY", this.geometryRotateAngleY);
				Set(vs, "geometryRotateAngleZ", this.geometryRotateAngleZ);
				Set(vs, "geometryAbsoulteZ", this.geometryAbsoulteZ);
				return vs;
			}
		}

		public class SourceAreaColumn : Column
		{
			public string meshDx = "";
			public string meshDy = "";
			public string geometryRotateAngleZ = "";
			public string geometryAutoDir = "";

			[Obsolete("棄用該參數，請分別指定meshDx和meshDy。")]
			public string meshDensity
			{
				get { return meshDx; }
				set { meshDx = value; meshDy = value; }
			}

			public override VarStruct ToVarStruct()
			{
				VarStruct vs = base.ToVarStruct();
				Set(vs, "meshDx", this.meshDx);
				Set(vs, "meshDy", this.meshDy);
				Set(vs, "geometryRotateAngleZ", this.geometryRotateAngleZ);
				Set(vs, "geometryAutoDir", this.geometryAutoDir);
				return vs;
			}
		}

		public class DefaultSetting
		{
			/// <summary>
			/// Spacing and scale default to 1.0; offset, rotations, absolute Z and auto-direction
			/// default to 0 or false.
			/// </summary>
			public double meshDx = 1.0;
			public double meshDy = 1.0;
			public double meshScale = 1.0;
			public double meshRandomScaleMin = 1.0;
			public double meshRandomScaleMax = 1.0;
			public double meshRandomOffset;
			public double geometryRotateAngleX;
			public double geometryRotateAngleY;
			public double geometryRotateAngleZ;
			public double geometryAbsoluteZ;
			public bool geometryAutoDir;

			[Obsolete("棄用該參數，請分別指定meshDx和meshDy。")]
			public double meshDensity
			{
				get { return meshDx; }
				set { meshDx = value; meshDy = value; }
			}

			public VarStruct ToVarStruct()
			{
				VarStruct vs = new VarStruct();
				// Unlike Column, values are stored as numbers and a bool rather than strings.
				vs["meshDx"].Set(this.meshDx);
				vs["meshDy"].Set(this.meshDy);
				vs["meshScale"].Set(this.meshScale);
				vs["meshRandomScaleMin"].Set(this.meshRandomScaleMin);
				vs["meshRandomScaleMax"].Set(this.meshRandomScaleMax);
				vs["meshRandomOffset"].Set(this.meshRandomOffset);
				vs["geometryRotateAngleX"].Set(this.geometryRotateAngleX);
				vs["geometryRotateAngleY"].Set(this.geometryRotateAngleY);
				vs["geometryRotateAngleZ"].Set(this.geometryRotateAngleZ);
				vs["geometryAbsoluteZ"].Set(this.geometryAbsoluteZ);
				vs["geometryAutoDir"].Set(this.geometryAutoDir);
				return vs;
			}
		}
		#endregion
		
		private bool SetColumn(VarStruct vs)
		{
			// The native function takes a pointer and length, so the blob is copied into unmanaged
			// memory and freed right after the call; a result above 0 means success.
			var data = vs.ToBlob();
			var ipData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, ipData, data.Length);
			var ret = SceneFile_SetColumn(m_hFile, ipData, data.Length);
			Marshal.FreeHGlobal(ipData);
			return ret > 0;
		}
		private bool SetDefaultSetting(VarStruct vs)
		{
			var data = vs.ToBlob();
			var ipData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, ipData, data.Length);
			var ret = SceneFile_SetDefaultSetting(m_hFile, ipData, data.Length);
			Marshal.FreeHGlobal(ipData);
			return ret > 0;
		}
		public int NewLayerFromFile(string name, int epsgCode, string filePath, int fileEPSGCode = 0)
		{
			var vs = new VarStruct();
			vs["Name"].Set(name);
			// Both EPSG codes are sent as text; fileEPSGCode defaults to 0 when not given.
			vs["EPSGCode"].Set(epsgCode.ToString());
			vs["FilePath"].Set(filePath);
			vs["FileEPSGCode"].Set(fileEPSGCode.ToString());

			var data = vs.ToBlob();
			var ipData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, ipData, data.Length);
			int ret = SceneFile_NewLayerFromFile(m_hFile, ipData, data.Length);
			Marshal.FreeHGlobal(ipData);
			// The native result is returned unchanged.
			return ret;
		}
		public int NewLayerFromFile(Column column, DefaultSetting setting, string name, int epsgCode, string filePath, int fileEPSGCode = 0)
		{
			// Each failed precondition or native setter returns -1, and the layer is requested
			// only after the column and the default setting were both accepted, in that order.
			if (column == null)
				return -1;
			if (setting == null)
				return -1;
			if (!column.IsValid())
				return -1;

			if (!SetColumn(column.ToVarStruct()))
				return -1;
			if (!SetDefaultSetting(setting.ToVarStruct()))
				return -1;

			return NewLayerFromFile(name, epsgCode, filePath, fileEPSGCode);
		}
	}
}

using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelvaLin.TMPEngine
{
  /// <summary>
  /// Create the 3D model set by EXPORT_TYPE and MODELSET_SRC.
  /// </summary>
  public class CModelSetMaker : IDisposable
  {
    /// <summary>
    /// Export options when culling the geometry faces with wrong normal direction.
    /// This setting applies to LET_DB, LET_SBL and LET_GE only.
    /// </summary>
    public enum CULL_TYPE
    {
      DEFAULT = 0,
      CCW = 1,
      CW = 2,
      NONE = 3
    };

    /// <summary>
    /// Simplification strategies available for exporting 3D objects.
    /// </summary>
    public enum SimplificationStrategy
    {
      VERTEX_CLUSTERING = 0,
      EDGE_COLLAPSING = 1,
      VERTEX_CLUSTERING_QEM = 2,
      EDGE_COLLAPSING_QEM = 3,
      POISSON_EDGE_COLLAPSING_QEM = 4
    };

    /// <summary>
    /// The paremeters of creating model set.
    /// </summary>
    public class MODELSET_CREATE_PARAM
    {
      /// <summary>
      /// The layer name of output 3D model set.
      /// Normally set the same name as the model set db file.
      /// </summary>
      public string LayerName;

      /// <summary>
      /// The 3D model set data file name.
      /// </summary>
      public string LayerDBFile;

      /// <summary>
      /// The terrain name of output 3D model set.
      /// Normally set the same name as the terrain db file.
      /// </summary>
      public string TerrainName;

      /// <summary>
      /// The terrain data file name.
      /// </summary>
      public string TerrainDBFile;

      /// <summary>
      /// Specify to export model set with which type.
      /// </summary>
      public EXPORT_TYPE ExportType;

      /// <summary>
      /// The field names of model set. 
      /// </summary>
      public string[] FieldNames;

      /// <summary>
      /// The field types of model set's field name.
      /// </summary>
      public FIELD_TYPE[] FieldTypes;

      /// <summary>
      /// The new indices of model set field name.
      /// The index refers to the field name index.
      /// </summary>
      public int[] SelectAttributeByIndexToNode;

      /// <summary>
      /// The target log file path.
      /// </summary>
      public string LogFilePath;

      /// <summary>
      /// Specify the object should raise or not.
      /// </summary>
      public bool IsRaise;

      /// <summary>
      /// The grid of the raising.
      /// </summary>
      public int RaiseGrid;

      /// <summary>
      /// The amount the object will be raised.
      /// </summary>
      public int RaiseAmount;
      #region PROPERTY
      /// <summary>
      /// Specify the level of detail used when creating model set.
      /// </summary>
      public int Lod;

      /// <summary>
      /// If it's true, the create model set will be an editable model set.
      /// Therefore it needs layer IO support.
      /// </summary>
      public bool IsEditable;

      /// <summary>
      /// If it's true, the create OGC 3DTiles (DB format) use Draco compression.
      /// </summary>
      public bool IsDraco;

      /// <summary>
      /// If it's true, the create OGC 3DTiles (DB format) output a zipped file with a suffix of .PGSLPK.
      /// </summary>
      public bool IsOutputPGSLPK;

      /// <summary>
      /// If it's true, the create OGC 3DTiles (DB format) will reduce vertices and normals by sharing vertices in each node.
      /// </summary>
      public bool UseSharedVertex3DTiles;

      /// <summary>
      /// This parameter determines the maximum allowed scaling level (LOD) for repeating textures during model export.
      /// </summary>
      public int RepeatTextureMaxScale3DTiles;

      /// <summary>
      /// Set the model unit height.
      /// </summary>
      public double UnitHeight;

      /// <summary>
      /// Set whether highest accuracy of OGC 3DTiles when Draco compression.
      /// </summary>
      public bool IsHighAccuracy;

      /// <summary>
      /// Set the simplification strategy of exporting Geo Sim (BESTHREE).
      /// </summary>
      public SimplificationStrategy SimplificationStrategy;

      /// <summary>
      /// Set the culling face type of exporting Geo Sim (BESTHREE).
      /// </summary>
      public CULL_TYPE CullType;
      #endregion
      #region SHAPE_FILE
      /// <summary>
      /// SHAPE2D specific.  The directory to the source shp file.
      /// </summary>
      public string ShpDir;

      /// <summary>
      /// SHAPE2D specific.  Set the attribute field of Floor (db attribute filed) in shapfile.
      /// </summary>
      public string FloorField;

      /// <summary>
      /// SHAPE2D specific.  Set the attribute field of Height (db attribute filed) in shapfile.
      /// </summary>
      public string HeightField;

      /// <summary>
      /// SHAPE2D specific.  Set the attribute field of Surface (db attribute filed) in shapfile.
      /// </summary>
      public string SurfaceField;
      #endregion
      #region ROAD_NAME
      /// <summary>
      /// ROAD specific. The connection road shp file.
      /// </summary>
      public string ConnectionShpFile;

      /// <summary>
      /// ROAD specific. Set the EPSG for the connection road shp file.
      /// Zero means using the same as input shapfile.
      /// </summary>
      public int ConnectionShpFileEPSG;

      /// <summary>
      /// ROAD specific. Set the ID field for the connection road shp file.
      /// </summary>
      public string ConnectionID;

      /// <summary>
      /// ROAD specific. Set the Road ID field for the referenced road shp files.
      /// </summary>
      public string RoadID;

      /// <summary>
      /// ROAD specific. The road shp file.
      /// </summary>
      public string[] ReferenceRoads;
      #endregion

      /// <summary>
      /// By default the parameter object targets LET_DB.
      /// </summary>
      public MODELSET_CREATE_PARAM() : this(EXPORT_TYPE.LET_DB) { }

      public MODELSET_CREATE_PARAM(EXPORT_TYPE type)
      {
        LayerName = "";
        LayerDBFile = "";
        TerrainName = "";
        TerrainDBFile = "";
        ExportType = type;
        FieldNames = null;
        FieldTypes = null;
        SelectAttributeByIndexToNode = null;
        LogFilePath = "";
        IsRaise = false;
        // These defaults are sent as-is when not overridden: a raise grid of 256, LOD 128, and a
        // unit height of 3.
        RaiseGrid = 256;
        RaiseAmount = 0;
        Lod = 128;
        IsEditable = false;
        IsDraco = false;
        UseSharedVertex3DTiles = true;
        RepeatTextureMaxScale3DTiles = 1;
        UnitHeight = 3;
        IsHighAccuracy = false;
        SimplificationStrategy = SimplificationStrategy.VERTEX_CLUSTERING;
        CullType = CULL_TYPE.DEFAULT;
        ShpDir = "";
        FloorField = "";
        HeightField = "";
        SurfaceField = "";
        ConnectionShpFile = "";
        ConnectionShpFileEPSG = 0;
        ConnectionID = "";
        RoadID = "";
        ReferenceRoads = null;
      }

      internal void SetDefault()
      {
        // Null arrays are replaced with empty ones so ToVarStruct can take .Length and write
        // zero-length arrays instead of throwing. This mutates the caller's param object.
        if (FieldNames == null)
          FieldNames = new string[] { };
        if (FieldTypes == null)
          FieldTypes = new FIELD_TYPE[] { };
        if (SelectAttributeByIndexToNode == null)
          SelectAttributeByIndexToNode = new int[] { };
        if (ReferenceRoads == null)
          ReferenceRoads = new string[] { };
      }

      internal VarStruct ToVarStruct()
      {
        VarStruct vs = new VarStruct();
        vs["LayerName"].Set(LayerName);
        vs["LayerDBFile"].Set(LayerDBFile);
        vs["TerrainName"].Set(TerrainName);
        vs["TerrainDBFile"].Set(TerrainDBFile);
        vs["ExportType"].Set((int)ExportType);
        vs["LogFilePath"].Set(LogFilePath);

        vs["IsRaise"].Set(IsRaise);
        vs["RaiseGrid"].Set(RaiseGrid);
        vs["RaiseAmount"].Set(RaiseAmount);
        vs["Lod"].Set(Lod);
        vs["IsEditable"].Set(IsEditable);
        // IsDraco is always written, as false, and overwritten only for LET_OGCI3S. IsOutputPGSLPK
        // is sent only for that type, so other types never carry the key at all.
        vs["IsDraco"].Set(false);
        if(ExportType == EXPORT_TYPE.LET_OGCI3S)
        {
          vs["IsDraco"].Set(IsDraco);
          vs["IsOutputPGSLPK"].Set(IsOutputPGSLPK);
        }
        vs["UseSharedVertex3DTiles"].Set(UseSharedVertex3DTiles);
        vs["RepeatTextureMaxScale3DTiles"].Set(RepeatTextureMaxScale3DTiles);
        vs["UnitHeight"].Set(UnitHeight);
        vs["IsHighAccuracy"].Set(IsHighAccuracy);
        vs["SimplificationStrategy"].Set((int)SimplificationStrategy);
        vs["CullType"].Set((int)CullType);

        vs["ShpDir"].Set(ShpDir);
        vs["HeightField"].Set(HeightField);
        vs["SurfaceField"].Set(SurfaceField);
        vs["FloorField"].Set(FloorField);

        vs["ConnectionShpFile"].Set(ConnectionShpFile);
        vs["ConnectionShpFileEPSG"].Set(ConnectionShpFileEPSG);
        vs["ConnectionID"].Set(ConnectionID);
        vs["RoadID"].Set(RoadID);

        // The local arrays shadow the fields, so "this." is required on the right-hand side.
        // SetDefault must run first, because a null field would throw at .Length here.
        var FieldNames = vs["FieldNames"].CreateArray(this.FieldNames.Length);
        for (int i = 0; i < this.FieldNames.Length; i++)
          FieldNames[i].Set(this.FieldNames[i]);

        var FieldTypes = vs["FieldTypes"].CreateArray(this.FieldTypes.Length);
        for (int i = 0; i < this.FieldTypes.Length; i++)
          FieldTypes[i].Set((double)(int)this.FieldTypes[i]);

        var SelectAttributeByIndexToNode = vs["SelectAttributeByIndexToNode"].CreateArray(this.SelectAttributeByIndexToNode.Length);
        for (int i = 0; i < this.SelectAttributeByIndexToNode.Length; i++)
          SelectAttributeByIndexToNode[i].Set((double)this.SelectAttributeByIndexToNode[i]);

        var ReferenceRoads = vs["ReferenceRoads"].CreateArray(this.ReferenceRoads.Length);
        for (int i = 0; i < this.ReferenceRoads.Length; i++)
          ReferenceRoads[i].Set(this.ReferenceRoads[i]);

        return vs;
      }
    }

    public class CExportKMZParam
    {
      public enum CFixFaceType
      {
        Default = 0,
        Culling = 1,
        SingleSided = 2,
        DoubleSided = 3,
        GoogleEarthDoubleSided = 4,
      }
      public class CFolder
      {
        public string name;
        public string description;
        public List<int> entityIDs;
      }
      public CFixFaceType fixFaceType;
      public bool fixPureColor = true;
      /// <summary>
      /// Replace 3DML color with custom color.  Where a custom key of 0 will replace any 3DML key.
      /// </summary>
      public Dictionary<int, Color> replaceWithColors = new Dictionary<int, Color>();
      public List<int> excludeAttrs = new List<int>();
      public List<CFolder> folders = new List<CFolder>();

      /// <summary>
      /// Convert the parameters to a struct.
      /// </summary>
      /// <param name="vs">The VarStruct of export parameters.</param>
      /// <returns></returns>
      public bool ToVarStruct(VarStruct vs)
      {
        vs["fixFaceType"].Set((int)fixFaceType);
        vs["fixPureColor"].Set(fixPureColor);
        // ids and colors are parallel arrays filled in dictionary enumeration order. Index j pairs
        // a key with its ARGB int; for example, opaque red is 0xFFFF0000, which is -65536.
        var replace_ids = vs["replace_ids"].CreateArray(replaceWithColors.Count());
        var replace_colors = vs["replace_colors"].CreateArray(replaceWithColors.Count());
        int j = 0;
        foreach (var tt in replaceWithColors)
        {
          replace_ids[j].Set(tt.Key);
          replace_colors[j].Set(tt.Value.ToArgb());
          j++;
        }
        // The two inner blocks each scope their own j0, so the counters for attributes and folders
        // stay separate.
        var ep = vs["excludeAttrs"].CreateArray(excludeAttrs.Count());
        { int j0 = 0; foreach (var q in excludeAttrs) { ep[j0].Set(q); j0++; } }

        var fo = vs["folders"].CreateArray(folders.Count());
        { int j0 = 0; foreach (var q in folders) 
          {
            var f = new VarStruct();
            f["name"].Set(q.name);
            f["description"].Set(q.description);
            // A folder with null entityIDs throws here. An empty list yields a zero-length array.
            var ids = f["entityIDs"].CreateArray(q.entityIDs.Count());
            { int t0 = 0; foreach (var w in q.entityIDs) { ids[t0].Set(w); t0++; } }
            fo[j0].Set(f);
            j0++; 
          } 
        }

        return true;
      }
    }

    #region LIB_DLL_FUNCTIONS
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern UInt64 DefaultModelSetMaker_New();
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_Free(UInt64 hFile);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_Create(UInt64 hFile, IntPtr paramData, int paramLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_NewEntity(UInt64 hFile, IntPtr paramData, int paramLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_EndCreate(UInt64 hFile, IntPtr paramData, int paramLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_GetProgressContinue(UInt64 hFile, ref bool keepDoing);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_GetProgressPercent(UInt64 hFile, ref double percent);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_GetProgressMessage(UInt64 hFile, out IntPtr retData, ref int retLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool DefaultModelSetMaker_GetCreateLayerInfo(UInt64 hFile, out IntPtr retData, ref int retLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern void DefaultModelSetMaker_Abort(UInt64 hFile);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool ModelSetLayerMaker_CreateModelSetFromPGDB(IntPtr paramData, int paramLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool ModelSetLayerMaker_ExportKMZ(IntPtr paramData, int paramLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool ModelSetLayerMaker_ExportMultipleKMZ(IntPtr paramData, int paramLength);
    [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
    private static extern bool ModelSetLayerMaker_ExportPartialModelSet(IntPtr paramData, int paramLength);
    #endregion

    #region CONSTRUCTOR
    public CModelSetMaker()
    {
      // The product DLLs are loaded before the first P/Invoke, so DefaultModelSetMaker_New can
      // resolve TileMapEngine_64.dll.
      Utility.LoadProductLibraryDlls();
      // The handle is owned by this instance and is released exactly once by Dispose, guarded by
      // disposedValue.
      m_hMaker = DefaultModelSetMaker_New();
    }

    ~CModelSetMaker()
    {
      // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
      Dispose(false);
    }
    #endregion

    #region METHOD
    /// <summary>
    /// A method to update the current progress percentage.
    /// </summary>
    /// <param name="percent"></param>
    /// <returns></returns>
    internal bool GetProgressPercent(ref double percent)
    {
      bool bRet = false;
      if (DefaultModelSetMaker_GetProgressPercent(m_hMaker, ref percent))
      {
        bRet = true;
      }
      return bRet;
    }

    /// <summary>
    /// A method to check if should skip the progress tracking.
    /// </summary>
    /// <param name="isContinue"></param>
    /// <returns></returns>
    internal bool GetProgressContinue(ref bool isContinue)
    {
      bool bRet = false;
      if (DefaultModelSetMaker_GetProgressContinue(m_hMaker, ref isContinue))
      {
        bRet = true;
      }
      return bRet;
    }

    /// <summary>
    /// A method to update the progress message.
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    internal bool GetProgressMessage(ref string message)
    {
      bool bRet = false;
      IntPtr retData;
      int retLength = 0;
      // The native buffer is freed whenever the call succeeds, even when it is empty. message is
      // left unchanged when the length is 0.
      if (DefaultModelSetMaker_GetProgressMessage(m_hMaker, out retData, ref retLength))
      {
        bRet = true;
        if (retLength > 0)
        {
          byte[] data = new byte[retLength];
          Marshal.Copy(retData, data, 0, retLength);
          // The bytes are decoded with the system ANSI code page, matching CharSet.Ansi on the
          // imports.
          message = Encoding.Default.GetString(data, 0, retLength);
        }
        Utility.FreeMem(retData);
      }
      return bRet;
    }

    internal bool GetCreateLayerInfo(ref string layerName, ref bool success)
    {
      bool bRet = false;
      IntPtr retData;
      int retLength = 0;
      if (DefaultModelSetMaker_GetCreateLayerInfo(m_hMaker, out retData, ref retLength))
      {
        bRet = true;
        // The returned blob is parsed as a VarStruct with LayerName and Success. The out values
        // are set only when the call returns true.
        byte[] data = new byte[retLength];
        Marshal.Copy(retData, data, 0, retLength);
        VarStruct vs = new VarStruct();
        vs.FromBlob(data);
        Utility.FreeMem(retData);

        layerName = vs["LayerName"].GetString();
        success = vs["Success"].GetBool();
      }
      return bRet;
    }

    private bool CreateRaw(MODELSET_CREATE_PARAM param)
    {
      if (param == null)
        return false;

      // fixed the variable length
      param.SetDefault();
      // handle memory
      byte[] data = param.ToVarStruct().ToBlob();
      // The blob is copied to unmanaged memory for the duration of the call only. It is freed
      // right after, so the native side must not keep the pointer. If the call throws, the buffer
      // leaks, because there is no try/finally.
      IntPtr paramData = Marshal.AllocHGlobal(data.Length);
      Marshal.Copy(data, 0, paramData, data.Length);

      bool bRet = DefaultModelSetMaker_Create(m_hMaker, paramData, data.Length);

      // release unmanaged memory
      Marshal.FreeHGlobal(paramData);

      return bRet;
    }

    /// <summary>
    /// This creates a empty model set. User needs to use NewEntity function to provide
    /// model objects (MODELSET_SRC), then call EndCreate function to complete 3D model set.
    /// It could be a time consuming function.
    /// </summary>
    /// <param name="param">the data needed for creating model set.</param>
    /// <returns></returns>
    public bool Create(MODELSET_CREATE_PARAM param, CancellationToken ct = default(CancellationToken))
    {
      // The native create is started synchronously, and only the completion polling runs
      // asynchronously. A true return means the job was started, not that the layer was built.
      if (!CreateRaw(param))
        return false;

      var listen = new CListen(m_hMaker);
      Func<bool> func = () =>
      {
        bool completed = false;
        string layerName = param.LayerName;
        bool result = false;

        // The loop polls every 300 ms until the native maker reports layer info. Its result
        // becomes the outcome passed to CreateLayerCompleted. The loop has no timeout and no token
        // check.
        while (!completed)
        {
          completed = GetCreateLayerInfo(ref layerName, ref result);
          Thread.Sleep(300); // prevent deadlock
        }
        return result;
      };

      var cts = listen.AsynCreate(param.LayerName, func, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
      // The registration is not disposed, so a long-lived token keeps this listener's token source
      // reachable after the job ends.
      ct.Register(() => cts.Cancel());
      return true;
    }

    /// <summary>
    /// selectAttributeByIndexToNode, unitHeight and isEditable are copied into param.
    /// </summary>
    public bool Create(string layerName, string layerDBFile, string terrainName, string terrainDBFile,
    string shpFileName, EXPORT_TYPE exportType = EXPORT_TYPE.LET_DB, string floorField = "", string heightField = "", string surfaceField = "", string logFilePath = "",
    bool isRaise = false, int raiseGrid = 256, int raiseAmount = 0, int lod = 128, int[] selectAttributeByIndexToNode = null, double unitHeight = 3, bool isEditable = false,
    bool isDraco = false, bool isOutputPGSLPK = false, CancellationToken ct = default(CancellationToken))
    {
      MODELSET_CREATE_PARAM param = new MODELSET_CREATE_PARAM();
      param.LayerName = layerName;
      param.LayerDBFile = layerDBFile;
      param.TerrainName = terrainName;
      param.TerrainDBFile = terrainDBFile;
      param.ShpDir = shpFileName;
      param.HeightField = heightField;
      param.SurfaceField = surfaceField;
      param.FloorField = floorField;
      param.ExportType = exportType;
      param.LogFilePath = logFilePath;
      param.IsRaise = isRaise;
      param.RaiseGrid = raiseGrid;
      param.RaiseAmount = raiseAmount;
      param.Lod = lod;
      param.SelectAttributeByIndexToNode = selectAttributeByIndexToNode;
      param.UnitHeight = unitHeight;
      param.IsEditable = isEditable;
      // Draco and PGSLPK apply only to LET_OGCI3S. Both are reset to false so other export types
      // never receive them.
      param.IsOutputPGSLPK = param.IsDraco = false;
      if (exportType == EXPORT_TYPE.LET_OGCI3S)
      {
        param.IsDraco = isDraco;
        param.IsOutputPGSLPK = isOutputPGSLPK;
      }
      return Create(param, ct);
    }

    /// <summary>
    /// unitHeight and isEditable are copied into param.
    /// </summary>
    public bool Create(string layerName, string layerDBFile, string terrainName, string terrainDBFile,
    EXPORT_TYPE exportType = EXPORT_TYPE.LET_DB, string[] fieldNames = null, FIELD_TYPE[] fieldTypes = null,
    string logFilePath = "", bool isRaise = false, int raiseGrid = 256, int raiseAmount = 0,
    int lod = 128, int[] selectAttributeByIndexToNode = null, double unitHeight = 3, bool isEditable = false,
    string connectionShpFile = "", int connectionShpFileEPSG = 0, string connectionID = "", string roadID = "", string[] referenceRoads = null,
    bool isDraco = false, bool isOutputPGSLPK = false, CancellationToken ct = default(CancellationToken))
    {
      MODELSET_CREATE_PARAM param = new MODELSET_CREATE_PARAM();
      param.LayerName = layerName;
      param.LayerDBFile = layerDBFile;
      param.TerrainName = terrainName;
      param.TerrainDBFile = terrainDBFile;
      param.ExportType = exportType;
      param.FieldNames = fieldNames;
      param.FieldTypes = fieldTypes;
      param.SelectAttributeByIndexToNode = selectAttributeByIndexToNode;
      param.LogFilePath = logFilePath;
      param.IsRaise = isRaise;
      param.RaiseGrid = raiseGrid;
      param.RaiseAmount = raiseAmount;
      param.Lod = lod;
      param.UnitHeight = unitHeight;
      param.IsEditable = isEditable;
      param.ConnectionShpFile = connectionShpFile;
      param.ConnectionShpFileEPSG = connectionShpFileEPSG;
      param.ConnectionID = connectionID;
      param.RoadID = roadID;
      param.ReferenceRoads = referenceRoads;
      // Draco and PGSLPK are honoured only for LET_OGCI3S, as in ToVarStruct.
      param.IsOutputPGSLPK = param.IsDraco = false;
      if (exportType == EXPORT_TYPE.LET_OGCI3S)
      {
        param.IsDraco = isDraco;
        param.IsOutputPGSLPK = isOutputPGSLPK;
      }
      return Create(param, ct);
    }

    /// <summary>
    /// This adds a 3D entity to model set file.
    /// It may be a time consuming function. (determined by the model object's complexity)
    /// After adding all model object, user calls EndCreate() function to actual create model set.
    /// </summary>
    /// <param name="source">A model object for creating 3D model set. It depends on EXPORT_TYPE.</param>
    /// <returns></returns>
    public bool NewEntity(MODELSET_SRC source)
    {
      if (source == null)
        return false;

      // handle memory
      byte[] data = source.ToVarStruct().ToBlob();
      IntPtr paramData = Marshal.AllocHGlobal(data.Length);
      Marshal.Copy(data, 0, paramData, data.Length);

      bool bRet = DefaultModelSetMaker_NewEntity(m_hMaker, paramData, data.Length);

      // release unmanaged memory
      Marshal.FreeHGlobal(paramData);

      return bRet;
    }

    /// <summary>
    /// This makes the 3D model set be created actually. (finish all resource allocation and etc.)
    /// LET_3DMODELSET is the default export type.
    /// It's a time consuming function.
    /// </summary>
    /// <param name="multithread">option to use mutithread when exporting OGC 3DTiles. Set true to improve performance.</param>
    /// <param name="maxThreadCount">number of threads used. zero equals to using system default.</param>
    /// <returns></returns>
    public bool EndCreate(bool multithread= true, int maxThreadCount=0)
    {
      VarStruct vs = new VarStruct();
      vs["bMultithread"].Set(multithread);
      vs["MaxThreadCount"].Set(maxThreadCount);
      // handle memory
      byte[] data = vs.ToBlob();
      IntPtr paramData = Marshal.AllocHGlobal(data.Length);
      Marshal.Copy(data, 0, paramData, data.Length);

      bool bRet = DefaultModelSetMaker_EndCreate(m_hMaker, paramData, data.Length);

      // release unmanaged memory
      Marshal.FreeHGlobal(paramData);

      return bRet;
    }

    /// <summary>
    /// Abort the process of generating model set.
    /// This will only work when user using asynchronous method to generate model set.
    /// </summary>
    public void Abort()
    {
      // Abort goes straight to the native maker. It does not cancel the listener's token source.
      DefaultModelSetMaker_Abort(m_hMaker);
    }
    #endregion

    #region STATIC_METHOD
    /// <summary>
    /// This creates a 3D model set by multiple 3D model objects and export type given.
    /// It's a time consuming function.
    /// </summary>
    /// <param name="param">the data needed for creating model set.</param>
    /// <param name="sources">all 3D entity for creating model set.</param>
    /// <param name="multithread">option to use mutithread when exporting OGC 3DTiles. Set true to improve performance.</param>
    /// <param name="maxThreadCount">number of threads used. zero equals to using system default.</param>
    /// <param name="progressEventHandler">For actions on tracking progress</param>
    /// <returns></returns>
    public static Task<Result<string>> CreateModelSet(MODELSET_CREATE_PARAM param, List<MODELSET_SRC> sources, bool multithread = true, int maxThreadCount = 0,
      ProgressEventHandler progressEventHandler = null)
    {
      Utility.LoadProductLibraryDlls();
      var Completion = new TaskCompletionSource<Result<string>>();
      // With no handler, the job cannot be cancelled from outside, and progress is discarded.
      CancellationToken cancellationToken = progressEventHandler != null ? progressEventHandler.CancellationToken : CancellationToken.None;

      // handle memory
      {
        // The maker is created outside the worker. It is owned by the completion callback, which
        // disposes it.
        var maker = new CModelSetMaker();
        var listen = new CListen(maker.m_hMaker);

        Func<bool> func = () =>
        {
          // A null param is reported as a failed result through the completion callback, not as an
          // exception.
          if (param == null)
            return false;

          if (!maker.CreateRaw(param))
            return false;

          int count = 0;
          foreach (var item in sources)
          {
            // The token is checked only on every 1000th source (count 0, 1000, 2000, ...), so up
            // to 999 NewEntity calls can run after cancellation. The post-increment means the very
            // first item is also checked.
            if (count++ % 1000 == 0 && cancellationToken.IsCancellationRequested)
              return false;
            // A null entry stops the whole build with a failed result, instead of being skipped.
            // Entities added before it stay queued in the maker.
            if (item == null)
              return false;
            if (!maker.NewEntity(item))
              return false;
          }
          // This is a last cancellation check before EndCreate, the long native step. Once
          // EndCreate starts, cancellation depends only on the listener's token source.
          if (cancellationToken.IsCancellationRequested)
            return false;
          if (!maker.EndCreate(multithread, maxThreadCount))
            return false;

          // EndCreate returning true does not mean the layer is finished. Poll until the native
          // side reports layer info, and take the outcome from the reported Success flag.
          bool completed = false;
          bool success = false;
          string layerName = param.LayerName;
          // The loop has no timeout and does not look at the token. If the native side never
          // reports layer info, this worker polls forever at 300 ms intervals.
          while (!completed)
          {
            completed = maker.GetCreateLayerInfo(ref layerName, ref success);
            Thread.Sleep(300); // prevent deadlock
          }

          if (!success)
            return false;

          return true;
        };

        var cts = listen.AsynDo(func, (double percent) =>
        {
          progressEventHandler?.onPercentChanged?.Invoke(percent);
        }, (string message) =>
        {
          progressEventHandler?.onMessageChanged?.Invoke(message);
        }, (bool isSuccess, string errorMessage) =>
        {
          // Runs on the completion callback, so the native maker stays alive while the worker uses
          // it and is freed exactly once. The call is Dispose(false), so GC.SuppressFinalize is
          // never called, and the finalizer later reaches Dispose(false) again. That second pass
          // is a no-op because disposedValue is already set.
          maker.Dispose(false);
          Completion.SetResult(Result<string>.New(isSuccess, errorMessage));
        });
        cancellationToken.Register(() => cts.Cancel());
      }
      return Completion.Task;
    }

    /// <summary>
    /// This creates a 3D model set by a point geodatabase file.
    /// MODEL_COLOR, MODEL_SCALE, MODEL_TYPE, MODEL_URL, MODEL_DIRECTION, MODEL_HEADING are required attribute.
    /// It's a time consuming function.
    /// </summary>
    /// <param name="inputFilePath">contains point geometry with mandatory attributes(MODEL_COLOR, MODEL_SCALE, MODEL_TYPE, MODEL_URL, MODEL_DIRECTION, MODEL_HEADING) as model definitions.</param>
    /// <param name="inputLayerName">the target point layer name in inputFilePath file.</param>
    /// <param name="exportType">the export model format.</param>
    /// <param name="outputFilePath">the target 3D model set db file name.</param>
    /// <param name="outputLayerName">the output model set layer name.</param>
    /// <param name="isOutputPGSLPK">a PGSLPK file will be created after exporting the 3D model set. The extension of the file is PGSLPK. only for LET_OGCI3S.</param>
    /// <param name="tempFolderPath">specify a folder path for creating temp files.</param>
    /// <param name="maxThreadCount">number of threads used. zero equals to using system default.</param>
    /// <param name="ct">for cancellation on asycn action</param>
    /// <returns></returns>
    public bool CreateFromPGDB(string inputFilePath, string inputLayerName, EXPORT_TYPE exportType,
    string outputFilePath, string outputLayerName, bool isOutputPGSLPK = false, string tempFolderPath = "", int maxThreadCount = 0,
    CancellationToken ct = default(CancellationToken))
    {
      var inputParameter = new VarStruct();
      inputParameter["inputFilePath"].Set(inputFilePath);
      inputParameter["inputLayerName"].Set(inputLayerName);
      inputParameter["exportType"].Set((int)exportType);
      inputParameter["outputFilePath"].Set(outputFilePath);
      inputParameter["outputLayerName"].Set(outputLayerName);
      inputParameter["isOutputPGSLPK"].Set(isOutputPGSLPK);
      inputParameter["tempFolderPath"].Set(tempFolderPath);
      inputParameter["maxThreadCount"].Set(maxThreadCount);
      {
        // assign value to the parameter.
        var listen = new CListen(m_hMaker);
        // The listener handle is passed as a decimal string inside the parameters, so the native
        // export can report progress through it.
        inputParameter["listen"].Set(listen.m_Handle.ToString());
        Func<bool> func = () =>
        {
          // convert input data to blob.
          byte[] data = inputParameter.ToBlob();
          IntPtr paramData = Marshal.AllocHGlobal(data.Length);
          Marshal.Copy(data, 0, paramData, data.Length);
          // the main heavy-duty function.
          bool ret = ModelSetLayerMaker_CreateModelSetFromPGDB(paramData, data.Length);
          Marshal.FreeHGlobal(paramData);
          return ret;
        };

        var cts = listen.AsynCreate(outputLayerName, func, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
        ct.Register(() => cts.Cancel());
      }
      return true;
    }

    public static Task<Result<string>> CreateFromPGDB(string inputFilePath, string inputLayerName, EXPORT_TYPE exportType,
    string outputFilePath, string outputLayerName, bool isOutputPGSLPK = false, string tempFolderPath = "", int maxThreadCount = 0,
    ProgressEventHandler progressEventHandler = null)
    {
      Utility.LoadProductLibraryDlls();
      // assign value to the parameter.
      var inputParameter = new VarStruct();
      inputParameter["inputFilePath"].Set(inputFilePath);
      inputParameter["inputLayerName"].Set(inputLayerName);
      inputParameter["exportType"].Set((int)exportType);
      inputParameter["outputFilePath"].Set(outputFilePath);
      inputParameter["outputLayerName"].Set(outputLayerName);
      inputParameter["isOutputPGSLPK"].Set(isOutputPGSLPK);
      inputParameter["tempFolderPath"].Set(tempFolderPath);
      inputParameter["maxThreadCount"].Set(maxThreadCount);
      var listen = new CListen();
      return listen.AsynCreate(() =>
      {
        // The handle is read inside the worker delegate, where the listener has already been set
        // up by AsynCreate. It is not read when the parameters are built.
        inputParameter["listen"].Set(listen.m_Handle.ToString());
        // convert input data to blob.
        byte[] data = inputParameter.ToBlob();
        IntPtr paramData = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, paramData, data.Length);
        // the main heavy-duty function.
        bool ret = ModelSetLayerMaker_CreateModelSetFromPGDB(paramData, data.Length);
        Marshal.FreeHGlobal(paramData);
        return ret;
      }, progressEventHandler);
    }

    /// <summary>
    /// Create a single KMZ file by translating 3DML file to KML refer to an online model(*.glb) file (3D model). 
    /// It's a time consuming function.
    /// </summary>
    /// <param name="inputFilePath">the source 3DML file.</param>
    /// <param name="inputLayerName">the target model set layer name in inputFilePath file.</param>
    /// <param name="outputFilePath">the target kmz file.</param>
    /// <param name="param">the export options.</param>
    /// <param name="maxThreadCount">number of threads used. zero equals to using system default.</param>
    /// <param name="progressEventHandler">For actions on tracking progress.</param>
    /// <returns></returns>
    public static Task<Result<string>> ExportKMZ(string inputFilePath, string inputLayerName, string outputFilePath, CExportKMZParam param = null, int maxThreadCount = 0,
      ProgressEventHandler progressEventHandler = null)
    {
      Utility.LoadProductLibraryDlls();
      var inputParameter = new VarStruct();
      // set value to the parameter.
      inputParameter["inputFilePath"].Set(inputFilePath);
      inputParameter["inputLayerName"].Set(inputLayerName);
      inputParameter["outputFilePath"].Set(outputFilePath);
      inputParameter["maxThreadCount"].Set(maxThreadCount);

      // When param is null, none of the face, color, attribute or folder keys are written.
      if (param != null)
        param.ToVarStruct(inputParameter);

      var listen = new CListen();
      return listen.AsynCreate(() =>
      {
        inputParameter["listen"].Set(listen.m_Handle.ToString());
        byte[] data = inputParameter.ToBlob();
        IntPtr paramData = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, paramData, data.Length);
        bool ret = ModelSetLayerMaker_ExportKMZ(paramData, data.Length);
        Marshal.FreeHGlobal(paramData);
        return ret;
      }, progressEventHandler);
    }

    /// <summary>
    /// Create multiple KMZ file by translating 3DML file to KML refer to an online model(*.glb) file (3D model). 
    /// It's a time consuming function.
    /// </summary>
    /// <param name="inputFilePath">the source 3DML file.</param>
    /// <param name="inputLayerName">the target model set layer name in inputFilePath file.</param>
    /// <param name="param">the target kmz files.</param>
    /// <param name="maxThreadCount">number of threads used. zero equals to using system default.</param>
    /// <param name="progressEventHandler">For actions on tracking progress.</param>
    /// <returns></returns>
    public static Task<Result<string>> ExportMultipleKMZ(string inputFilePath, string inputLayerName, List<Tuple<string, CExportKMZParam>> param, int maxThreadCount = 0,
    ProgressEventHandler progressEventHandler = null)
    {
      Utility.LoadProductLibraryDlls();
      var inputData = new VarStruct();
      inputData["inputFilePath"].Set(inputFilePath);
      inputData["inputLayerName"].Set(inputLayerName);
      inputData["maxThreadCount"].Set(maxThreadCount);
      // Each Tuple becomes one struct holding outputFilePath. If Item2 is null, only the path is
      // sent and the native defaults apply. A null list throws at param.Count.
      var vParam = inputData["params"].CreateArray(param.Count);
      for (int i = 0; i < param.Count; i++)
      {
        var vp = vParam[i].CreateStruct();
        vp["outputFilePath"].Set(param[i].Item1);
        if (param[i].Item2 != null)
          param[i].Item2.ToVarStruct(vp);
      }
      var listen = new CListen();
      return listen.AsynCreate(() =>
      {
        inputData["listen"].Set(listen.m_Handle.ToString());
        byte[] data = inputData.ToBlob();
        IntPtr paramData = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, paramData, data.Length);
        var retValue = ModelSetLayerMaker_ExportMultipleKMZ(paramData, data.Length);
        Marshal.FreeHGlobal(paramData);
        return retValue;
      }, progressEventHandler);
    }

    /// <summary>
    /// Extract the partial 3DML by the entityID.
    /// </summary>
    /// <param name="inputFilePath">the source 3DML file.</param>
    /// <param name="inputLayerName">the target model set layer name in inputFilePath file.</param>
    /// <param name="entityIDs">the inoput list of entityID.</param>
    /// <param name="outputFilePath">the target 3DML file.</param>
    /// <param name="outputLayerName">the target output model set layer name.</param>
    /// <param name="maxThreadCount">number of threads used. zero equals to using system default.</param>
    /// <param name="progressEventHandler">For actions on tracking progress.</param>
    /// <returns></returns>
    public static Task<Result<string>> ExportPartialModelSet(string inputFilePath, string inputLayerName, List<int> entityIDs, string outputFilePath, string outputLayerName, int maxThreadCount = 0,
    ProgressEventHandler progressEventHandler = null)
    {
      Utility.LoadProductLibraryDlls();
      var inputParameter = new VarStruct();
      // The IDs are copied in list order. A null list throws before any native work, and an empty
      // list sends a zero-length array.
      VarArray varIDs = new VarArray(entityIDs.Count);
      for(int i=0; i<entityIDs.Count; i++)
        varIDs[i].Set(entityIDs[i]);
      inputParameter["entityIDs"].Set(varIDs);

      // set value to the parameter.
      inputParameter["inputFilePath"].Set(inputFilePath);
      inputParameter["inputLayerName"].Set(inputLayerName);
      inputParameter["outputFilePath"].Set(outputFilePath);
      inputParameter["outputLayerName"].Set(outputLayerName);
      inputParameter["maxThreadCount"].Set(maxThreadCount);

      var listen = new CListen();
      return listen.AsynCreate(() =>
      {
        inputParameter["listen"].Set(listen.m_Handle.ToString());
        byte[] data = inputParameter.ToBlob();
        IntPtr paramData = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, paramData, data.Length);
        // the main heavy-duty function.
        bool ret = ModelSetLayerMaker_ExportPartialModelSet(paramData, data.Length);
        Marshal.FreeHGlobal(paramData);
        return ret;
      }, progressEventHandler);
    }
    #endregion

    #region EVENT
    /// <summary>
    /// This event will trigger when the model set maker's progress percentage changed.
    /// </summary>
    public event PercentEventHandler ProgressPercentChanged;
    /// <summary>
    /// This event will trigger when the model set maker's message changed.
    /// </summary>
    public event MessageEventHandler ProgressMessageChanged;
    /// <summary>
    /// This event will trigger when the model set maker completed.
    /// This will only work when user using asynchronous method to generate model set.
    /// </summary>
    public event CompleteEventHandler CreateLayerCompleted;
    #endregion

    #region IDISPOSABLE
    private bool disposedValue;
    
    /// <summary>
    /// The handle value of the created IMaker
    /// </summary>
    internal UInt64 m_hMaker;

    /// <summary>
    /// A method to manage dipose things.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
      // The guard makes repeated Dispose or finalizer calls free the native maker only once. A
      // managed disposing path has no other work.
      if (!disposedValue)
      {
        // Free the unmanaged memory.
        DefaultModelSetMaker_Free(m_hMaker);
        disposedValue = true;
      }
    }

    void IDisposable.Dispose()
    {
      // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      // The finalizer is suppressed only on the explicit IDisposable path.
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}

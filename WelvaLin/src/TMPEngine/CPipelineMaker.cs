/*
 * Wraps one native maker object from TileMapEngine_64.dll that builds pipeline, manhole and
 * equipment layers, and also exposes static queries for shapefile field names, GML tag names and
 * resource names. Each Create method packs its parameter struct into a VarStruct blob, pins the
 * bytes and passes them to the matching native create call with the handle held in m_hMaker. After
 * that call, the events the caller has subscribed decide what happens next. With a
 * CreateLayerCompleted subscriber, a BackgroundWorker polls the handle and raises the event. With
 * only ProgressMessage2Changed, the calling thread polls. With neither, the method returns at
 * once. Every native buffer that is read is copied into managed memory before it is released
 * through Utility.FreeMem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using WelvaLin.Serialize;
using Utility = WelvaLin.TMPEngine.Utility;
using System.ComponentModel;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Each instance owns one native handle, created in the constructor and released in the
    /// finalizer. The progress and layer-info queries below all read through that same handle, so
    /// polling only makes sense on the instance that issued the Create call.
    /// </summary>
    public class CPipelineMaker
    {
        #region 匯入 DLL

        /// <summary>
        /// Returns the native maker handle as a 64-bit value, which the constructor stores in
        /// m_hMaker; every instance-level entry point below takes it as its first argument.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern UInt64 DefaultPipelineMaker_New();

        /// <summary>
        /// Releases the native object behind the handle; in this class it is called only from the
        /// finalizer, and its Boolean result is ignored there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_Free(
            UInt64 hFile);

        /// <summary>
        /// Writes the current progress into percent through the ref argument; the Boolean tells
        /// whether a value was produced, and GetProgressPercent passes it straight back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetProgressPercent(
            UInt64 hFile, //in
            ref double percent //out
        );

        /// <summary>
        /// Hands back a pointer to a native byte buffer and its length in bytes; the managed
        /// wrapper copies the bytes and then releases the buffer with Utility.FreeMem.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetProgressMessage(
            UInt64 hFile, //in
            out IntPtr retData, //out
            ref int retLength //out
        );

        /// <summary>
        /// Same buffer contract as the first message channel; this second channel is the one polled
        /// for layer messages that feed ProgressMessage2Changed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetProgressMessage2(
            UInt64 hFile, //in
            out IntPtr retData, //out
            ref int retLength //out
        );

        /// <summary>
        /// Returns a native buffer holding a serialized VarStruct with LayerName and Success keys;
        /// a true result is what ends the layer-info polls.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetCreateLayerInfo(
            UInt64 hFile, //in
            out IntPtr retData, //out
            ref int retLength //out
        );

        /// <summary>
        /// The path is marshalled as an ANSI LPStr, so characters outside the system ANSI code page
        /// are converted lossily before the native side sees them; the returned blob carries a
        /// FieldNames array.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetShpFieldNames(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string shpPath,
            out IntPtr retData, //out
            ref int retLength //out
        );

        /// <summary>
        /// Takes a path in the same ANSI form; the parameter keeps the name shpPath, but
        /// GetGMLTagNames passes its own filePath here, and the blob carries a TagNames array.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetGMLTagNames(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string shpPath,
            out IntPtr retData, //out
            ref int retLength //out
        );

        /// <summary>
        /// Takes no handle, so it can be called from the static GetResourceModelNames without
        /// creating an instance; the blob carries a ResourceNames array.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetResourceModelNames(out IntPtr retData, ref int retLength);

        /// <summary>
        /// Also handle-free; its blob uses the same ResourceNames key as the model query, so the
        /// two are told apart only by which entry point is called.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_GetResourceTextureNames(out IntPtr retData, ref int retLength);

        /// <summary>
        /// sourceType is the SOURCE_TYPE derived from the parameter struct's type argument,
        /// targeType is passed as 0 by every caller here, and paramData/paramLength describe the
        /// pinned VarStruct blob.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_CreatePipeline(
            UInt64 hMaker,                      //in
            int sourceType,                     //in 
            int targeType,                      //in 
            IntPtr paramData,                   //in 此參數裡面有包含的字串
            int paramLength                     //in 傳入參數長度
        );

        /// <summary>
        /// Same calling convention as the pipeline entry; the blob it receives carries ManholeSrcs
        /// and optional UnitGroups instead of the pipeline-only keys.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_CreateManhole(
            UInt64 hMaker,                      //in
            int sourceType,                     //in 
            int targeType,                      //in 
            IntPtr paramData,                   //in 此參數裡面有包含的字串
            int paramLength                     //in 傳入參數長度
        );

        /// <summary>
        /// Same calling convention again; its blob has only the shared keys plus EquipmentSrcs.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern Boolean DefaultPipelineMaker_CreateEquipment(
            UInt64 hMaker,                      //in
            int sourceType,                     //in 
            int targeType,                      //in 
            IntPtr paramData,                   //in 此參數裡面有包含的字串
            int paramLength                     //in 傳入參數長度
        );
        #endregion

        #region Event

        /// <summary>
        /// 快取 回傳百分比
        /// </summary>
        public event PercentEventHandler ProgressPercentChanged;
        /// <summary>
        /// 快取 回傳訊息
        /// </summary>
        public event MessageEventHandler ProgressMessageChanged;
        /// <summary>
        /// 回傳圖層訊息
        /// </summary>
        public event MessageEventHandler ProgressMessage2Changed;
        /// <summary>
        /// 快取建立完成
        /// </summary>
        public event CompleteEventHandler CreateLayerCompleted;

        /// <summary>
        /// Relays worker progress reports to ProgressMessage2Changed, with the message text carried
        /// in UserState. It is attached only where ProgressMessage2Changed was non-null when the
        /// worker was set up, which is why it invokes the event without a null check.
        /// </summary>
        private void Bw_CreateLayerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Both polls report layer messages with percentage 1, so 1 works as a tag rather than
            // a real percentage, and any other value is dropped.
            if (e.ProgressPercentage == 1)
            {
                // 回傳圖層訊息
                ProgressMessage2Changed((string)e.UserState);
            }
        }

        /// <summary>
        /// Poll for the case with no completion subscriber, run on the caller's thread. It forwards
        /// layer messages through bw until the engine reports layer info or bw is cancelled, then
        /// exits. Its argument must be the CPipelineMaker whose handle is polled.
        /// </summary>
        private void Bw_CreateLayer(object sender, DoWorkEventArgs e)
        {
            // The worker is used only for CancellationPending and ReportProgress; its DoWork event
            // is never run here, because this method is called directly.
            BackgroundWorker bw = (BackgroundWorker)sender;

            // A DoWorkEventArgs whose Argument is not a CPipelineMaker throws InvalidCastException
            // here, before any polling starts.
            CPipelineMaker maker = (CPipelineMaker)e.Argument;
            // Cleared as soon as a layer-info record arrives; the other exit is CancelAsync,
            // issued by the cancellation-token registration in the Create methods.
            bool doWork = true;
            while (doWork && !bw.CancellationPending)
            {
                // Reset on each turn, because GetProgressMessage2 leaves the string untouched when
                // the native buffer is empty, so an empty reply is reported as "" and not as the
                // previous message.
                string message = "";
                // The && short-circuits, so when nobody listens to the second channel the native
                // message query is not made at all.
                if (maker.ProgressMessage2Changed != null && maker.GetProgressMessage2(ref message)) // 要求資訊(Layer Info 狀態)
                {
                    // 回傳圖層訊息
                    bw.ReportProgress(1, message);
                }

                // 當第二訊息//CreateLayerInfo 拿到訊息表示轉檔資訊完成
                string layerName = "";
                // Filled in by GetCreateLayerInfo but not used afterwards; on this path the
                // caller's return value comes from the native create call, not from this flag.
                bool success = false;
                // Any record ends the loop, whether Success is true or false, so a failed layer
                // stops polling just as a finished one does.
                if (maker.GetCreateLayerInfo(ref layerName, ref success)) // 要求資訊(Layer Info 狀態)
                {
                    // The loop still runs the sleep below once more before it exits, so the caller
                    // returns about 100 ms after the record arrives.
                    doWork = false;
                }

                // With a 100 ms pause, a three-second conversion costs roughly 30 native query
                // pairs, and the calling thread is blocked for the whole time.
                System.Threading.Thread.Sleep(100);
            }
        }

        #endregion

        /// <summary>
        /// Holds the native handle for this instance's lifetime; no code here compares it against
        /// zero before use.
        /// </summary>
        internal ulong m_hMaker;

        /// <summary>
        /// Creating an instance immediately allocates a native object, so even instances used only
        /// for polling carry one.
        /// </summary>
        public CPipelineMaker()
        {
            // Runs before the first native entry point of this instance is invoked; the static
            // queries call it the same way before their own native calls.
            Utility.LoadProductLibraryDlls();
            // The value is stored as returned; a failed allocation is not detected here and would
            // reach every later native call unchanged.
            m_hMaker = DefaultPipelineMaker_New();
        }

        /// <summary>
        /// Runs on the finalizer thread at a time the garbage collector chooses, so the native
        /// object stays alive until this instance is collected.
        /// </summary>
        ~CPipelineMaker()
        {
            // The release result is discarded; nothing else in the class clears m_hMaker or guards
            // against using it after this point.
            DefaultPipelineMaker_Free(m_hMaker);
        }

        #region 核心方法
        /// <summary>
        /// Builds the PipelineSrcs array with one struct per shapefile source. SHPFileName is
        /// written first, then the source's own fields through SetVarStruct, and GMLTagName last.
        /// For two sources, the result is a two-element array, with element i taken from
        /// sources[i].
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<PIPELINE_SHP_SRC> sources)
        {
            // The array is sized up front from Count, and each slot is then filled in place by
            // CreateStruct; an empty list yields an empty PipelineSrcs array rather than a missing
            // key.
            VarArray srcs = vs["PipelineSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["SHPFileName"].Set(sources[i].SHPFileName);
                sources[i].SetVarStruct(rec);
                rec["GMLTagName"].Set(sources[i].GMLTagName);
            }
        }
        /// <summary>
        /// SQL Server sources write ODBC, UserName, Password and SHPName before the source's own
        /// fields, and no GMLTagName key.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<PIPELINE_SQLSERVER_SRC> sources)
        {
            VarArray srcs = vs["PipelineSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["ODBC"].Set(sources[i].ODBC);
                rec["UserName"].Set(sources[i].UserName);
                rec["Password"].Set(sources[i].Password);
                rec["SHPName"].Set(sources[i].SHPName);
                sources[i].SetVarStruct(rec);
            }
        }
        /// <summary>
        /// Oracle sources differ from SQL Server only in writing TNS where the SQL Server variant
        /// writes ODBC.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<PIPELINE_ORACLE_SRC> sources)
        {
            VarArray srcs = vs["PipelineSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["TNS"].Set(sources[i].TNS);
                rec["UserName"].Set(sources[i].UserName);
                rec["Password"].Set(sources[i].Password);
                rec["SHPName"].Set(sources[i].SHPName);
                sources[i].SetVarStruct(rec);
            }
        }
        /// <summary>
        /// Mirrors the shapefile pipeline overload but fills ManholeSrcs, so a manhole blob never
        /// contains PipelineSrcs.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<MANHOLE_SHP_SRC> sources)
        {
            VarArray srcs = vs["ManholeSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["SHPFileName"].Set(sources[i].SHPFileName);
                sources[i].SetVarStruct(rec);
                rec["GMLTagName"].Set(sources[i].GMLTagName);
            }
        }
        /// <summary>
        /// Same record layout as the SQL Server pipeline overload, stored under ManholeSrcs.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<MANHOLE_SQLSERVER_SRC> sources)
        {
            VarArray srcs = vs["ManholeSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["ODBC"].Set(sources[i].ODBC);
                rec["UserName"].Set(sources[i].UserName);
                rec["Password"].Set(sources[i].Password);
                rec["SHPName"].Set(sources[i].SHPName);
                sources[i].SetVarStruct(rec);
            }
        }
        /// <summary>
        /// Same record layout as the Oracle pipeline overload, stored under ManholeSrcs.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<MANHOLE_ORACLE_SRC> sources)
        {
            VarArray srcs = vs["ManholeSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["TNS"].Set(sources[i].TNS);
                rec["UserName"].Set(sources[i].UserName);
                rec["Password"].Set(sources[i].Password);
                rec["SHPName"].Set(sources[i].SHPName);
                sources[i].SetVarStruct(rec);
            }
        }
        /// <summary>
        /// Shapefile equipment records go under EquipmentSrcs, in the same field order as the other
        /// shapefile overloads.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<EQUIPMENT_SHP_SRC> sources)
        {
            VarArray srcs = vs["EquipmentSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["SHPFileName"].Set(sources[i].SHPFileName);
                sources[i].SetVarStruct(rec);
                rec["GMLTagName"].Set(sources[i].GMLTagName);
            }
        }
        /// <summary>
        /// SQL Server equipment records, with the same fields and order as the other SQL Server
        /// overloads.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<EQUIPMENT_SQLSERVER_SRC> sources)
        {
            VarArray srcs = vs["EquipmentSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["ODBC"].Set(sources[i].ODBC);
                rec["UserName"].Set(sources[i].UserName);
                rec["Password"].Set(sources[i].Password);
                rec["SHPName"].Set(sources[i].SHPName);
                sources[i].SetVarStruct(rec);
            }
        }
        /// <summary>
        /// Oracle equipment records, with the same fields and order as the other Oracle overloads.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<EQUIPMENT_ORACLE_SRC> sources)
        {
            VarArray srcs = vs["EquipmentSrcs"].CreateArray(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                VarStruct rec = srcs[i].CreateStruct();
                rec["TNS"].Set(sources[i].TNS);
                rec["UserName"].Set(sources[i].UserName);
                rec["Password"].Set(sources[i].Password);
                rec["SHPName"].Set(sources[i].SHPName);
                sources[i].SetVarStruct(rec);
            }
        }

        /// <summary>
        /// Writes TypeGroups with one struct per group: Name, Regex, and the colour as three
        /// separate int keys R, G and B. A null list still creates the key, as an empty array.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<TYPE_GROUP> typeGroups)
        {
            // Null counts as zero groups, so null and an empty list produce the same zero-length
            // array.
            int gpsSize = (typeGroups == null) ? 0 : typeGroups.Count;
            VarArray gpsArray = vs["TypeGroups"].CreateArray(gpsSize);
            if (typeGroups != null)
            {
                for (int i = 0; i < gpsSize; ++i)
                {
                    var r = gpsArray[i].CreateStruct();
                    r["Name"].Set(typeGroups[i].Name);
                    r["Regex"].Set(typeGroups[i].Regex);
                    // Each colour channel is widened to int before storing; a group coloured (255,
                    // 128, 0) becomes R=255, G=128, B=0.
                    r["R"].Set((int)typeGroups[i].Color.R);
                    r["G"].Set((int)typeGroups[i].Color.G);
                    r["B"].Set((int)typeGroups[i].Color.B);
                }
            }
        }

        /// <summary>
        /// Writes UnitGroups, each holding UnitName and Scale. As with TypeGroups, null becomes an
        /// empty array; the Create methods skip this call for null, so the key is then absent.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<SIZE_UNIT_GROUP> unitGroups)
        {
            int gpsSize = (unitGroups == null) ? 0 : unitGroups.Count;
            VarArray gpsArray = vs["UnitGroups"].CreateArray(gpsSize);
            if (unitGroups != null)
            {
                for (int i = 0; i < gpsSize; ++i)
                {
                    var r = gpsArray[i].CreateStruct();
                    r["UnitName"].Set(unitGroups[i].UnitName);
                    r["Scale"].Set(unitGroups[i].Scale);
                }
            }
        }

        /// <summary>
        /// Writes MaterialGroups with name, regular expression, two texture sources and the
        /// metallic and roughness factors for each group, again as an empty array when the list is
        /// null.
        /// </summary>
        private void SetVarStructSrcs(VarStruct vs, List<MATERIAL_GROUP> materialGroups)
        {
            int gpsSize = (materialGroups == null) ? 0 : materialGroups.Count;
            VarArray gpsArray = vs["MaterialGroups"].CreateArray(gpsSize);
            if (materialGroups != null)
            {
                for (int i = 0; i < gpsSize; ++i)
                {
                    var r = gpsArray[i].CreateStruct();
                    r["MaterialName"].Set(materialGroups[i].MaterialName);
                    r["RegExp"].Set(materialGroups[i].RegExp);
                    r["BaseColorTextureSrc"].Set(materialGroups[i].BaseColorTextureSrc);
                    r["NormalTextureSrc"].Set(materialGroups[i].NormalTextureSrc);
                    r["MetallicFactor"].Set(materialGroups[i].MetallicFactor);
                    r["RoughnessFactor"].Set(materialGroups[i].RoughnessFactor);
                }
            }
        }

        /// <summary>
        /// Hands a generic source list of the Create methods on to the typed overload for its
        /// element type.
        /// </summary>
        private void SetVarStructSrcs<SourceType>(VarStruct vs, List<SourceType> sources)
        {
            // The Create methods hold sources as List<SourceType>, so only this generic overload
            // binds; the runtime type then selects a typed overload. A null list, or a list of any
            // element type not listed, matches no case and writes no sources array at all.
            switch (sources)
            {
                case List<PIPELINE_SHP_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<PIPELINE_SQLSERVER_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<PIPELINE_ORACLE_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<MANHOLE_SHP_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<MANHOLE_SQLSERVER_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<MANHOLE_ORACLE_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<EQUIPMENT_SHP_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<EQUIPMENT_SQLSERVER_SRC> l: SetVarStructSrcs(vs, l); break;
                case List<EQUIPMENT_ORACLE_SRC> l: SetVarStructSrcs(vs, l); break;
            }
        }
        #endregion


        #region CreatePipeline介面
        /// <summary>
        /// The constraint limits SourceType to pipeline source types, and the generic type itself
        /// selects both the SOURCE_TYPE sent to the engine and the typed SetVarStructSrcs overload.
        /// </summary>
        public struct CreatePipelineParam<SourceType> where SourceType : PIPELINE_SRC_COMMON
        {
            /// <summary>
            /// Computed on every read from the type argument alone, so it cannot disagree with the
            /// element type of sources.
            /// </summary>
            internal SOURCE_TYPE sourceType => PIPELINE_SRC_COMMON.getSourceType<SourceType>();

            public EXPORT_TYPE exportType;
            public string layerName;
            public string layerDBFile;
            public string terrainName;
            public string terrainDBFile;
            public List<SourceType> sources;
            public string mergeDefaultValue;
            /// <summary>
            /// Internal, so callers outside this assembly can set it only through the obsolete
            /// overloads; with the constructor it stays "".
            /// </summary>
            internal /*by friends*/ string logFilePath;
            public string patternID;
            public string conditionJson;
            /// <summary>
            /// Written to the blob only when non-null, so null and an empty list reach the engine
            /// differently: null means no TypeGroups key, and an empty list means an empty array.
            /// </summary>
            public List<TYPE_GROUP> typeGroups;
            public List<SIZE_UNIT_GROUP> unitGroups;
            public List<MATERIAL_GROUP> materialGroups;
            public bool isHighAccuracy;
            public bool isUseDraco;

            /// <summary>
            /// Sets every optional string to "" and every optional list to null. An object
            /// initializer without this constructor leaves unnamed strings null instead, and
            /// VarStruct would then receive null values.
            /// </summary>
            public CreatePipelineParam(
                    EXPORT_TYPE exportType,
                    string layerName,
                    string layerDBFile,
                    string terrainName,
                    string terrainDBFile,
                    List<SourceType> sources
                )
            {
                this.exportType = exportType;
                this.layerName = layerName;
                this.layerDBFile = layerDBFile;
                this.terrainName = terrainName;
                this.terrainDBFile = terrainDBFile;
                this.sources = sources;
                this.mergeDefaultValue = "";
                this.logFilePath = "";
                this.patternID = "";
                this.conditionJson = "";
                this.typeGroups = null;
                this.unitGroups = null;
                this.materialGroups = null;
                this.isHighAccuracy = false;
                this.isUseDraco = false;
            }
        }

        /// <summary>
        /// Forwards through an object initializer on the struct's default constructor, so fields it
        /// does not name, unitGroups and materialGroups, stay null.
        /// </summary>
        [Obsolete("已過時, 請使用 CreatePipelineParam 建構參數")]
        public bool CreatePipeline(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<PIPELINE_SHP_SRC> sources,
                                string mergeDefaultValue = "",
                                string logFilePath = "",
                                string patternID = "",
                                string conditionJson = "",
                                List<TYPE_GROUP> typeGroups = null,
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            // The resulting struct's sourceType follows from PIPELINE_SHP_SRC, so the engine gets
            // the shapefile source type without it being passed explicitly.
            return CreatePipeline(new CreatePipelineParam<PIPELINE_SHP_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                logFilePath = logFilePath,
                patternID = patternID,
                conditionJson = conditionJson,
                typeGroups = typeGroups,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }

        /// <summary>
        /// Same forwarding as the shapefile overload, but typed to SQL Server sources, which
        /// selects a different SOURCE_TYPE and record layout.
        /// </summary>
        [Obsolete("已過時, 請使用 CreatePipelineParam 建構參數")]
        public bool CreatePipeline(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<PIPELINE_SQLSERVER_SRC> sources,
                                string mergeDefaultValue = "",
                                string logFilePath = "",
                                string patternID = "",
                                string conditionJson = "",
                                List<TYPE_GROUP> typeGroups = null,
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreatePipeline(new CreatePipelineParam<PIPELINE_SQLSERVER_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                logFilePath = logFilePath,
                patternID = patternID,
                conditionJson = conditionJson,
                typeGroups = typeGroups,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }

        /// <summary>
        /// Same forwarding again, typed to Oracle sources.
        /// </summary>
        [Obsolete("已過時, 請使用 CreatePipelineParam 建構參數")]
        public bool CreatePipeline(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<PIPELINE_ORACLE_SRC> sources,
                                string mergeDefaultValue = "",
                                string logFilePath = "",
                                string patternID = "",
                                string conditionJson = "",
                                List<TYPE_GROUP> typeGroups = null,
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreatePipeline(new CreatePipelineParam<PIPELINE_ORACLE_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                logFilePath = logFilePath,
                patternID = patternID,
                conditionJson = conditionJson,
                typeGroups = typeGroups,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }

        #region CreateManhole
        /// <summary>
        /// Manhole parameters drop the pattern, condition, log and type-group fields of the
        /// pipeline struct and keep only unit groups as extra data.
        /// </summary>
        public struct CreateManholeParam<SourceType> where SourceType : MANHOLE_SRC_COMMON
        {
            /// <summary>
            /// Resolved through MANHOLE_SRC_COMMON, so a manhole source type is looked up in the
            /// manhole family and not in the pipeline family.
            /// </summary>
            internal SOURCE_TYPE sourceType => MANHOLE_SRC_COMMON.getSourceType<SourceType>();

            public EXPORT_TYPE exportType;
            public string layerName;
            public string layerDBFile;
            public string terrainName;
            public string terrainDBFile;
            public List<SourceType> sources;
            public string mergeDefaultValue;
            /// <summary>
            /// Sent only when non-null; this decides whether the blob has an UnitGroups key at all.
            /// </summary>
            public List<SIZE_UNIT_GROUP> unitGroups;
            public bool isHighAccuracy;
            public bool isUseDraco;

            /// <summary>
            /// Unlike the pipeline struct, this constructor starts unitGroups as an empty list, so
            /// constructed parameters always send an empty UnitGroups array unless groups are
            /// added.
            /// </summary>
            public CreateManholeParam(
                    EXPORT_TYPE exportType,
                    string layerName,
                    string layerDBFile,
                    string terrainName,
                    string terrainDBFile,
                    List<SourceType> sources
                )
            {
                this.exportType = exportType;
                this.layerName = layerName;
                this.layerDBFile = layerDBFile;
                this.terrainName = terrainName;
                this.terrainDBFile = terrainDBFile;
                this.sources = sources;
                this.mergeDefaultValue = "";
                this.unitGroups = new List<SIZE_UNIT_GROUP>();
                this.isHighAccuracy = false;
                this.isUseDraco = false;
            }
        }

        /// <summary>
        /// The initializer does not set unitGroups, so it stays null and the blob carries no
        /// UnitGroups key, unlike a struct built with the constructor.
        /// </summary>
        [Obsolete("已過時, 請使用 CreateManholeParam 建構參數")]
        public bool CreateManhole(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<MANHOLE_SHP_SRC> sources,
                                string mergeDefaultValue = "",
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            // sourceType follows from MANHOLE_SHP_SRC through the struct's type argument.
            return CreateManhole(new CreateManholeParam<MANHOLE_SHP_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }

        /// <summary>
        /// Same forwarding as the shapefile manhole overload, typed to SQL Server sources.
        /// </summary>
        [Obsolete("已過時, 請使用 CreateManholeParam 建構參數")]
        public bool CreateManhole(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<MANHOLE_SQLSERVER_SRC> sources,
                                string mergeDefaultValue = "",
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreateManhole(new CreateManholeParam<MANHOLE_SQLSERVER_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }

        /// <summary>
        /// Same forwarding, typed to Oracle sources.
        /// </summary>
        [Obsolete("已過時, 請使用 CreateManholeParam 建構參數")]
        public bool CreateManhole(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<MANHOLE_ORACLE_SRC> sources,
                                string mergeDefaultValue = "",
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreateManhole(new CreateManholeParam<MANHOLE_ORACLE_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }
        #endregion

        #region Equipment
        /// <summary>
        /// Equipment parameters carry only the shared layer, terrain, source, merge and flag
        /// fields; no group lists are sent for equipment.
        /// </summary>
        public struct CreateEquipmentParam<SourceType> where SourceType : EQUIPMENT_SRC_COMMON
        {
            /// <summary>
            /// Resolved through EQUIPMENT_SRC_COMMON, the equipment family's own lookup.
            /// </summary>
            internal SOURCE_TYPE sourceType => EQUIPMENT_SRC_COMMON.getSourceType<SourceType>();

            public EXPORT_TYPE exportType;
            public string layerName;
            public string layerDBFile;
            public string terrainName;
            public string terrainDBFile;
            public List<SourceType> sources;
            public string mergeDefaultValue;
            public bool isHighAccuracy;
            public bool isUseDraco;

            /// <summary>
            /// Sets mergeDefaultValue to "" and both flags to false; no other optional field exists
            /// here.
            /// </summary>
            public CreateEquipmentParam(
                    EXPORT_TYPE exportType,
                    string layerName,
                    string layerDBFile,
                    string terrainName,
                    string terrainDBFile,
                    List<SourceType> sources
                )
            {
                this.exportType = exportType;
                this.layerName = layerName;
                this.layerDBFile = layerDBFile;
                this.terrainName = terrainName;
                this.terrainDBFile = terrainDBFile;
                this.sources = sources;
                this.mergeDefaultValue = "";
                this.isHighAccuracy = false;
                this.isUseDraco = false;
            }
        }

        /// <summary>
        /// Forwards every field the struct has, so for equipment the initializer form and the
        /// constructor form produce the same blob.
        /// </summary>
        [Obsolete("已過時, 請使用 CreateEquipmentParam 建構參數")]
        public bool CreateEquipment(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<EQUIPMENT_SHP_SRC> sources,
                                string mergeDefaultValue = "",
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreateEquipment(new CreateEquipmentParam<EQUIPMENT_SHP_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco

            }, ct);
        }

        /// <summary>
        /// Same forwarding, typed to SQL Server equipment sources.
        /// </summary>
        [Obsolete("已過時, 請使用 CreateEquipmentParam 建構參數")]
        public bool CreateEquipment(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<EQUIPMENT_SQLSERVER_SRC> sources,
                                string mergeDefaultValue = "",
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreateEquipment(new CreateEquipmentParam<EQUIPMENT_SQLSERVER_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }

        /// <summary>
        /// Same forwarding, typed to Oracle equipment sources.
        /// </summary>
        [Obsolete("已過時, 請使用 CreateEquipmentParam 建構參數")]
        public bool CreateEquipment(
                                EXPORT_TYPE exportType,
                                string layerName,
                                string layerDBFile,
                                string terrainName,
                                string terrainDBFile,
                                List<EQUIPMENT_ORACLE_SRC> sources,
                                string mergeDefaultValue = "",
                                bool isHighAccuracy = false,
                                bool isUseDraco = false,
                                CancellationToken ct = default(CancellationToken))
        {
            return CreateEquipment(new CreateEquipmentParam<EQUIPMENT_ORACLE_SRC>
            {
                exportType = exportType,
                layerName = layerName,
                layerDBFile = layerDBFile,
                terrainName = terrainName,
                terrainDBFile = terrainDBFile,
                sources = sources,
                mergeDefaultValue = mergeDefaultValue,
                isHighAccuracy = isHighAccuracy,
                isUseDraco = isUseDraco
            }, ct);
        }
        #endregion

        #endregion

        #region 吐資料的方法
        /// <summary>
        /// Returns the native Boolean unchanged; percent holds whatever the native call wrote
        /// through the ref argument.
        /// </summary>
        internal bool GetProgressPercent(ref double percent)
        {
            bool getVal = false;

            if (DefaultPipelineMaker_GetProgressPercent(m_hMaker, ref percent))
            {
                getVal = true;
            }
            return getVal;
        }

        /// <summary>
        /// Returns true whenever the native call succeeds, even if the buffer is empty; in that
        /// case message keeps the value the caller passed in.
        /// </summary>
        internal bool GetProgressMessage(ref string message)
        {
            bool getVal = false;

            IntPtr m_data;
            int m_length = 0;

            if (DefaultPipelineMaker_GetProgressMessage(m_hMaker, out m_data, ref m_length))
            {

                getVal = true;

                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                if (m_length > 0)
                {

                    // The bytes are copied into a managed array first, because the native buffer
                    // is released a few lines below.
                    byte[] data = new byte[m_length];
                    System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                    // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                    // .NET Core and later, so the decoded text depends on the runtime this runs
                    // under.
                    message = System.Text.Encoding.Default.GetString(data, 0, m_length);
                }

                // Released only on the success branch, after the copy and the decode have both
                // finished with the bytes.
                Utility.FreeMem(m_data);
            }
            return getVal;
        }

        /// <summary>
        /// Works the same way as GetProgressMessage but reads the second channel; both layer polls
        /// call it on every turn when ProgressMessage2Changed has a subscriber.
        /// </summary>
        internal bool GetProgressMessage2(ref string message)
        {
            bool getVal = false;

            IntPtr m_data;
            int m_length = 0;

            // A false result leaves message untouched and frees nothing, so the poll loops report
            // nothing for that turn.
            if (DefaultPipelineMaker_GetProgressMessage2(m_hMaker, out m_data, ref m_length))
            {

                getVal = true;

                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                if (m_length > 0)
                {

                    byte[] data = new byte[m_length];
                    System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                    message = System.Text.Encoding.Default.GetString(data, 0, m_length);
                }

                Utility.FreeMem(m_data);
            }
            return getVal;
        }

        /// <summary>
        /// A true return means a layer-info record was available; layerName and success are then
        /// overwritten from it. The polls treat true as the end of the conversion, whatever Success
        /// says.
        /// </summary>
        internal bool GetCreateLayerInfo(ref string layerName, ref bool success)
        {
            bool getVal = false;

            IntPtr m_data;
            int m_length = 0;

            if (DefaultPipelineMaker_GetCreateLayerInfo(m_hMaker, out m_data, ref m_length))
            {
                getVal = true;

                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                byte[] data = new byte[m_length];
                // There is no length check here, unlike the message readers; the whole buffer is
                // copied and parsed as a VarStruct.
                System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                VarStruct vs = new VarStruct();
                // The parsed struct is built from the managed copy, so the native buffer can be
                // released before the keys are read.
                vs.FromBlob(data);

                //成功一定會帶 Layer Name , 如果失敗則會有錯誤 Layer Name
                Utility.FreeMem(m_data);
                // The name comes from the engine's record, which may differ from the requested
                // name when the layer failed.
                layerName = vs["LayerName"].GetString();
                success = vs["Success"].GetBool();
            }
            return getVal;
        }

        /// <summary>
        /// Static, so it needs no maker instance; it returns an empty array, never null, when the
        /// native call fails.
        /// </summary>
        public static string[] GetShpFieldNames(string filePath)
        {
            // Runs before the native call, because no constructor has necessarily run in this
            // process yet.
            Utility.LoadProductLibraryDlls();
            List<string> arryFieldNames = new List<string>();

            IntPtr m_data;
            int m_length = 0;

            if (DefaultPipelineMaker_GetShpFieldNames(filePath, out m_data, ref m_length))
            {
                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                byte[] data = new byte[m_length];
                System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                Utility.FreeMem(m_data);
                // Reads the FieldNames array; each element is taken as a string in array order.
                VarArray fieldNames = vs["FieldNames"].GetArray();
                for (int i = 0; i < fieldNames.GetSize(); i++)
                {
                    arryFieldNames.Add(fieldNames[i].GetString());
                }
            }
            return arryFieldNames.ToArray();
        }

        /// <summary>
        /// Same decode pattern as GetShpFieldNames, but the names come from the TagNames key.
        /// </summary>
        public static string[] GetGMLTagNames(string filePath)
        {
            Utility.LoadProductLibraryDlls();
            List<string> arryFieldNames = new List<string>();

            IntPtr m_data;
            int m_length = 0;

            // A false native result skips the decode entirely, so an unreadable file yields an
            // empty array rather than an exception.
            if (DefaultPipelineMaker_GetGMLTagNames(filePath, out m_data, ref m_length))
            {
                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                byte[] data = new byte[m_length];
                System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                Utility.FreeMem(m_data);
                VarArray fieldNames = vs["TagNames"].GetArray();
                for (int i = 0; i < fieldNames.GetSize(); i++)
                {
                    arryFieldNames.Add(fieldNames[i].GetString());
                }
            }
            return arryFieldNames.ToArray();
        }

        /// <summary>
        /// Lists texture resource names from the ResourceNames key, again returning an empty array
        /// on failure.
        /// </summary>
        public static string[] GetResourceTextureNames()
        {
            Utility.LoadProductLibraryDlls();
            List<string> arryFieldNames = new List<string>();

            IntPtr m_data;
            int m_length = 0;

            if (DefaultPipelineMaker_GetResourceTextureNames(out m_data, ref m_length))
            {
                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                byte[] data = new byte[m_length];
                System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                Utility.FreeMem(m_data);
                VarArray fieldNames = vs["ResourceNames"].GetArray();
                for (int i = 0; i < fieldNames.GetSize(); i++)
                {
                    arryFieldNames.Add(fieldNames[i].GetString());
                }
            }
            return arryFieldNames.ToArray();
        }

        /// <summary>
        /// Lists model resource names; its decode is identical to the texture query, including the
        /// key name.
        /// </summary>
        public static string[] GetResourceModelNames()
        {
            Utility.LoadProductLibraryDlls();
            List<string> arryFieldNames = new List<string>();

            IntPtr m_data;
            int m_length = 0;

            if (DefaultPipelineMaker_GetResourceModelNames(out m_data, ref m_length))
            {
                // Allocate a buffer that can contain the maximum number of bytes for a string 
                // using the specified encoding. 
                byte[] data = new byte[m_length];
                System.Runtime.InteropServices.Marshal.Copy(m_data, data, 0, m_length);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                Utility.FreeMem(m_data);
                VarArray fieldNames = vs["ResourceNames"].GetArray();
                for (int i = 0; i < fieldNames.GetSize(); i++)
                {
                    arryFieldNames.Add(fieldNames[i].GetString());
                }
            }
            return arryFieldNames.ToArray();
        }
        #endregion

        /// <summary>
        /// The method always makes the native call synchronously and stores its result in getValue.
        /// Which events are subscribed then decides between returning at once, polling on the
        /// calling thread, or polling on a worker and returning before the layer finishes. Any
        /// exception thrown anywhere in the try block turns into a false return.
        /// </summary>
        public bool CreatePipeline<SourceType>(CreatePipelineParam<SourceType> param, CancellationToken ct = default(CancellationToken))
            where SourceType : PIPELINE_SRC_COMMON
        {
            try
            {
                // This flag is the method's result; it comes from the native create call, and the
                // cancellation registrations can reset it.
                bool getValue = false;
                // Both branches build the same blob and make the same call; the only difference is
                // the cancellation registration made here.
                if (CreateLayerCompleted != null)
                {
                    // The registration clears the local result flag, and the poll below stops at
                    // its next turn; the native call has no cancel. The registration is never
                    // disposed. A token that is already cancelled runs the callback at once, before
                    // getValue is assigned by the native call, so that value then wins.
                    ct.Register(() =>
                    {
                        getValue = false;
                    });

                    #region 製作回傳值
                    // The key order below is the order of Set calls; the engine locates values by
                    // key name, and Version is always 1 from this wrapper.
                    VarStruct vs = new VarStruct();
                    vs["Version"].Set(1);
                    vs["ExportType"].Set((int)param.exportType);
                    vs["LayerName"].Set(param.layerName);
                    vs["LayerDBFile"].Set(param.layerDBFile);
                    vs["TerrainName"].Set(param.terrainName);
                    vs["TerrainDBFile"].Set(param.terrainDBFile); //可以為空
                    // The temp folder is chosen by Utility, not by the caller, so every create
                    // call uses the same location.
                    vs["TempFolder"].Set(Utility.GetTempFolderPath());
                    // The relative path is appended with no separator added, so
                    // GetProductLibraryFolder must return a path ending in a separator; for
                    // example "C:\Lib\" produces "C:\Lib\TileDB/Map/TW/FACILITY/FACILITY.LIST".
                    vs["FacilityFile"].Set(Utility.GetProductLibraryFolder() + "TileDB/Map/TW/FACILITY/FACILITY.LIST"); //先寫死在轉檔裡面
                    // Dispatches through the generic overload, so null sources leave PipelineSrcs
                    // out of the blob instead of throwing.
                    SetVarStructSrcs(vs, param.sources);
                    vs["MergeDefaultValue"].Set(param.mergeDefaultValue);
                    // Only this pipeline blob carries LogFilePath; the manhole and equipment blobs
                    // have no such key.
                    vs["LogFilePath"].Set(param.logFilePath);
                    vs["IsHighAccuracy"].Set(param.isHighAccuracy);
                    vs["IsUseDraco"].Set(param.isUseDraco);
                    vs["PatternID"].Set(param.patternID);
                    vs["ConditionJson"].Set(param.conditionJson);
                    if (param.typeGroups != null)
                    {
                        SetVarStructSrcs(vs, param.typeGroups);
                    }
                    #endregion

                    // Serializes the whole struct into one byte array, whose length is passed
                    // alongside the pointer.
                    byte[] data = vs.ToBlob();

                    GCHandle pinnedPacket;
                    // Pinning keeps the garbage collector from moving the array while native code
                    // reads it through a raw address.
                    pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();

                    // The 0 is the target type for every call here. The native result is the only
                    // thing that sets getValue true, so a failed call can never become a success
                    // later in this method.
                    getValue = DefaultPipelineMaker_CreatePipeline(m_hMaker, (int)param.sourceType, 0, packet, data.Length);
                    // After Free the array may move, so the pointer is valid only for the duration
                    // of the native call.
                    pinnedPacket.Free();
                }
                else
                {
                    #region 製作回傳值
                    // Identical blob to the branch above; only the missing registration
                    // distinguishes this path.
                    VarStruct vs = new VarStruct();
                    vs["Version"].Set(1);
                    vs["ExportType"].Set((int)param.exportType);
                    vs["LayerName"].Set(param.layerName);
                    vs["LayerDBFile"].Set(param.layerDBFile);
                    vs["TerrainName"].Set(param.terrainName);
                    vs["TerrainDBFile"].Set(param.terrainDBFile); //可以為空
                    vs["TempFolder"].Set(Utility.GetTempFolderPath());
                    vs["FacilityFile"].Set(Utility.GetProductLibraryFolder() + "TileDB/Map/TW/FACILITY/FACILITY.LIST"); //先寫死在轉檔裡面
                    SetVarStructSrcs(vs, param.sources);
                    vs["MergeDefaultValue"].Set(param.mergeDefaultValue);
                    vs["LogFilePath"].Set(param.logFilePath);
                    vs["IsHighAccuracy"].Set(param.isHighAccuracy);
                    vs["IsUseDraco"].Set(param.isUseDraco);
                    vs["PatternID"].Set(param.patternID);
                    vs["ConditionJson"].Set(param.conditionJson);
                    if (param.typeGroups != null)
                    {
                        SetVarStructSrcs(vs, param.typeGroups);
                    }
                    byte[] data = vs.ToBlob();

                    GCHandle pinnedPacket;
                    pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();

                    // Same native call with the same arguments as the other branch.
                    getValue = DefaultPipelineMaker_CreatePipeline(m_hMaker, (int)param.sourceType, 0, packet, data.Length);
                    pinnedPacket.Free();
                    #endregion
                }

                // With no subscriber to either event, the method returns the native result right
                // away and does no polling.
                if (ProgressMessage2Changed != null || CreateLayerCompleted != null)
                {
                    // The completion subscriber takes priority: with both events subscribed,
                    // messages come through the worker and the method does not wait.
                    if (CreateLayerCompleted != null)
                    {
                        // Set inside the completion handler, after this method has already
                        // returned, so nothing in this method reads it.
                        bool layerSetSuccess = false;
                        // The using block ends right after RunWorkerAsync, so the method leaves
                        // while the DoWork poll is still running.
                        using (BackgroundWorker bw = new BackgroundWorker())
                        {
                            // Progress reporting is enabled only when someone listens, matching
                            // the condition on the ReportProgress call inside DoWork.
                            bw.WorkerReportsProgress = ProgressMessage2Changed != null;
                            // Cancellation on this path goes through the token checked in the
                            // loop, not through CancelAsync.
                            bw.WorkerSupportsCancellation = true;

                            // Hook up the progress event.
                            if (ProgressMessage2Changed != null)
                                bw.ProgressChanged += Bw_CreateLayerProgressChanged;

                            // Hook up the completed event.
                            bw.RunWorkerCompleted += (o, e) =>
                            {
                                // The completed handler only runs once DoWork has set a result;
                                // the poll loop always sets a bool, so the cast holds as long as
                                // GetCreateLayerInfo does not throw. An exception in DoWork leaves
                                // e.Result unset and reading it here rethrows the worker's error.
                                // Because the worker was started without a message loop, this is
                                // raised on a thread-pool thread rather than the caller's thread.
                                layerSetSuccess = (bool)e.Result;
                                // The event gets the requested layer name, not the name read from
                                // the record, and always an empty third argument.
                                CreateLayerCompleted(param.layerName, layerSetSuccess, "");
                            };

                            // Runs on a thread-pool thread and calls back into this instance's
                            // handle, so it depends on this object staying alive until it
                            // finishes.
                            bw.DoWork += (o, e) =>
                            {
                                BackgroundWorker w = (BackgroundWorker)o;
                                // Seeded with the requested name and overwritten when a record
                                // arrives, but only success is carried out of the loop.
                                string layerName = param.layerName;
                                bool success = false;
                                bool update = false;
                                // If the token is cancelled before any record arrives, success
                                // stays false, and the completion event reports failure.
                                while (!update && !ct.IsCancellationRequested)
                                {
                                    // Polls, passing on layer messages, until the engine hands
                                    // back a layer-info record or the token is cancelled.
                                    string message = "";
                                    // The layer message is read before the layer-info query, so a
                                    // message and the final record that arrive in the same turn
                                    // are both delivered.
                                    if (ProgressMessage2Changed != null && GetProgressMessage2(ref message))
                                        w.ReportProgress(1, message);
                                    // update becomes true on the first record and ends the loop at
                                    // the next check.
                                    update = GetCreateLayerInfo(ref layerName, ref success);
                                    // The sleep also runs after the record arrives, so completion
                                    // fires at least 300 ms after the engine finishes; a 2 s
                                    // conversion is polled about seven times.
                                    System.Threading.Thread.Sleep(300);
                                }
                                // The success flag from the record, or false when cancelled,
                                // becomes e.Result, which the completion handler casts back to
                                // bool.
                                e.Result = success;
                            };

                            // Returns immediately, so CreatePipeline returns getValue without
                            // waiting for the layer.
                            bw.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        // The worker only carries the progress reports of the poll below.
                        using (BackgroundWorker bw = new BackgroundWorker())
                        {
                            // ProgressMessage2Changed is necessarily non-null here, because this
                            // branch runs only when CreateLayerCompleted is null and the outer
                            // condition held.
                            bw.WorkerReportsProgress = ProgressMessage2Changed != null;
                            bw.WorkerSupportsCancellation = true;

                            // Cancelling sets getValue to false and raises CancellationPending,
                            // which Bw_CreateLayer checks on each turn. A token that is already
                            // cancelled runs this at once, so the poll exits before its first
                            // query and the method returns false.
                            ct.Register(() =>
                            {
                                getValue = false;
                                bw.CancelAsync();
                            });

                            // Hook up the progress event.
                            if (bw != null)
                                bw.ProgressChanged += Bw_CreateLayerProgressChanged;

                            //Run
                            // The poll runs on the calling thread, so CreatePipeline returns when
                            // Bw_CreateLayer sees a layer-info record or the token is cancelled,
                            // and ProgressMessage2Changed is raised on that thread meanwhile.
                            // Bw_CreateLayer receives this instance as its argument, so it polls
                            // this object's handle.
                            Bw_CreateLayer(bw, new DoWorkEventArgs(this));
                        }
                    }
                }
                // On the worker path this is the native call's result, returned before the layer
                // finishes; the layer outcome arrives later through CreateLayerCompleted.
                return getValue;
            }
            catch (Exception e)
            {
                // The exception is dropped, so a caller cannot tell a thrown exception from a
                // native false result.
                return false;
            }
        }

        /// <summary>
        /// Follows the same flow as CreatePipeline, with the same three event-driven paths. The
        /// blob differs: sources go under ManholeSrcs, unit groups are added when non-null, and
        /// there are no log, pattern, condition or type-group keys.
        /// </summary>
        public bool CreateManhole<SourceType>(CreateManholeParam<SourceType> param, CancellationToken ct = default(CancellationToken))
            where SourceType : MANHOLE_SRC_COMMON
        {
            try
            {
                bool getValue = false;
                // The registration made in this branch only clears the local result; the poll
                // started below stops on the same token.
                if (CreateLayerCompleted != null)
                {
                    ct.Register(() =>
                    {
                        getValue = false;
                    });

                    #region 製作回傳值
                    // Manhole blobs share the header keys with pipelines, from Version through
                    // FacilityFile.
                    VarStruct vs = new VarStruct();
                    vs["Version"].Set(1);
                    vs["ExportType"].Set((int)param.exportType);
                    vs["LayerName"].Set(param.layerName);
                    vs["LayerDBFile"].Set(param.layerDBFile);
                    vs["TerrainName"].Set(param.terrainName);
                    vs["TerrainDBFile"].Set(param.terrainDBFile); //可以為空
                    vs["TempFolder"].Set(Utility.GetTempFolderPath());
                    vs["FacilityFile"].Set(Utility.GetProductLibraryFolder() + "TileDB/Map/TW/FACILITY/FACILITY.LIST"); //先寫死在轉檔裡面
                    // Null sources match no case in the dispatcher, so ManholeSrcs is then left
                    // out of the blob.
                    SetVarStructSrcs(vs, param.sources);
                    vs["MergeDefaultValue"].Set(param.mergeDefaultValue);
                    vs["IsHighAccuracy"].Set(param.isHighAccuracy);
                    vs["IsUseDraco"].Set(param.isUseDraco);
                    // A struct built with its constructor sends an empty UnitGroups array here,
                    // while the obsolete overloads leave the key out.
                    if (param.unitGroups != null)
                        SetVarStructSrcs(vs, param.unitGroups);
                    #endregion

                    byte[] data = vs.ToBlob();

                    GCHandle pinnedPacket;
                    pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();

                    // Uses the manhole entry point with target type 0; pinning and release follow
                    // the same rule as in CreatePipeline.
                    getValue = DefaultPipelineMaker_CreateManhole(m_hMaker, (int)param.sourceType, 0, packet, data.Length);
                    pinnedPacket.Free();
                }
                else
                {
                    #region 製作回傳值
                    // Same blob as the registered branch, built without a cancellation hook.
                    VarStruct vs = new VarStruct();
                    vs["Version"].Set(1);
                    vs["ExportType"].Set((int)param.exportType);
                    vs["LayerName"].Set(param.layerName);
                    vs["LayerDBFile"].Set(param.layerDBFile);
                    vs["TerrainName"].Set(param.terrainName);
                    vs["TerrainDBFile"].Set(param.terrainDBFile); //可以為空
                    vs["TempFolder"].Set(Utility.GetTempFolderPath());
                    vs["FacilityFile"].Set(Utility.GetProductLibraryFolder() + "TileDB/Map/TW/FACILITY/FACILITY.LIST"); //先寫死在轉檔裡面
                    SetVarStructSrcs(vs, param.sources);
                    vs["MergeDefaultValue"].Set(param.mergeDefaultValue);
                    vs["IsHighAccuracy"].Set(param.isHighAccuracy);
                    vs["IsUseDraco"].Set(param.isUseDraco);
                    if (param.unitGroups != null)
                        SetVarStructSrcs(vs, param.unitGroups);
                    // The blob is serialized only after all keys, including the optional unit
                    // groups, are set.
                    byte[] data = vs.ToBlob();

                    GCHandle pinnedPacket;
                    pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();

                    // Same native call as the other branch.
                    getValue = DefaultPipelineMaker_CreateManhole(m_hMaker, (int)param.sourceType, 0, packet, data.Length);
                    pinnedPacket.Free();
                    #endregion
                }

                // As in CreatePipeline, with no subscriber to either event, the native result is
                // returned at once.
                if (ProgressMessage2Changed != null || CreateLayerCompleted != null)
                {
                    // A completion subscriber means the method returns before the manhole layer is
                    // done.
                    if (CreateLayerCompleted != null)
                    {
                        bool layerSetSuccess = false;
                        // Disposed right after RunWorkerAsync, while DoWork is still polling.
                        using (BackgroundWorker bw = new BackgroundWorker())
                        {
                            bw.WorkerReportsProgress = ProgressMessage2Changed != null;
                            bw.WorkerSupportsCancellation = true;

                            // Hook up the progress event.
                            if (ProgressMessage2Changed != null)
                                bw.ProgressChanged += Bw_CreateLayerProgressChanged;

                            // Hook up the completed event.
                            bw.RunWorkerCompleted += (o, e) =>
                            {
                                // Read only after DoWork has set a bool; the event then receives
                                // the requested name and an empty third argument.
                                layerSetSuccess = (bool)e.Result;
                                CreateLayerCompleted(param.layerName, layerSetSuccess, "");
                            };

                            // The poll body matches CreatePipeline's, including the 300 ms pause.
                            bw.DoWork += (o, e) =>
                            {
                                BackgroundWorker w = (BackgroundWorker)o;
                                string layerName = param.layerName;
                                bool success = false;
                                bool update = false;
                                // The loop ends on the first layer-info record or on token
                                // cancellation, whichever is seen first.
                                while (!update && !ct.IsCancellationRequested)
                                {
                                    string message = "";
                                    if (ProgressMessage2Changed != null && GetProgressMessage2(ref message))
                                        w.ReportProgress(1, message);
                                    update = GetCreateLayerInfo(ref layerName, ref success);
                                    // The pause also follows the final query, which adds up to 300
                                    // ms before the completion event fires.
                                    System.Threading.Thread.Sleep(300);
                                }
                                // Remains false if cancellation ends the loop before any record
                                // arrives.
                                e.Result = success;
                            };

                            // Starts the poll and lets CreateManhole return getValue immediately.
                            bw.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        // The worker only carries the progress reports of the poll below.
                        using (BackgroundWorker bw = new BackgroundWorker())
                        {
                            // This branch runs only with a ProgressMessage2Changed subscriber, so
                            // reporting is always enabled here.
                            bw.WorkerReportsProgress = ProgressMessage2Changed != null;
                            bw.WorkerSupportsCancellation = true;

                            // Clears the result and flags the worker so that the synchronous poll
                            // stops at its next turn.
                            ct.Register(() =>
                            {
                                getValue = false;
                                bw.CancelAsync();
                            });

                            // Hook up the progress event.
                            if (bw != null)
                                bw.ProgressChanged += Bw_CreateLayerProgressChanged;

                            //Run
                            Bw_CreateLayer(bw, new DoWorkEventArgs(this));
                        }
                    }
                }
                // The native call's result, or false if the token was cancelled during a
                // synchronous poll.
                return getValue;
            }
            catch (Exception e)
            {
                // Any exception, including one thrown while building the blob, turns into false.
                return false;
            }
        }

        /// <summary>
        /// Shares the flow of the other two Create methods but sends the smallest blob: the shared
        /// header keys, EquipmentSrcs, the merge value and the two flags, with no group lists.
        /// </summary>
        public bool CreateEquipment<SourceType>(CreateEquipmentParam<SourceType> param, CancellationToken ct = default(CancellationToken))
           where SourceType : EQUIPMENT_SRC_COMMON
        {
            try
            {
                bool getValue = false;
                // A completion subscriber means the method registers on the token here and returns
                // before the equipment layer finishes.
                if (CreateLayerCompleted != null)
                {
                    ct.Register(() =>
                    {
                        getValue = false;
                    });

                    #region 製作回傳值
                    // Named rec here, but it plays the same role as vs in the other Create
                    // methods: it is the whole top-level blob.
                    VarStruct rec = new VarStruct();
                    rec["Version"].Set(1);
                    rec["ExportType"].Set((int)param.exportType);
                    rec["LayerName"].Set(param.layerName);
                    rec["LayerDBFile"].Set(param.layerDBFile);
                    rec["TerrainName"].Set(param.terrainName);
                    rec["TerrainDBFile"].Set(param.terrainDBFile); //可以為空
                    rec["TempFolder"].Set(Utility.GetTempFolderPath());
                    rec["FacilityFile"].Set(Utility.GetProductLibraryFolder() + "TileDB/Map/TW/FACILITY/FACILITY.LIST"); //先寫死在轉檔裡面
                    // Null sources leave EquipmentSrcs out of the blob, through the dispatcher's
                    // fall-through.
                    SetVarStructSrcs(rec, param.sources);
                    rec["MergeDefaultValue"].Set(param.mergeDefaultValue);
                    rec["IsHighAccuracy"].Set(param.isHighAccuracy);
                    rec["IsUseDraco"].Set(param.isUseDraco);
                    #endregion

                    // Serialized after the flags, with no optional group keys to add.
                    byte[] data = rec.ToBlob();

                    GCHandle pinnedPacket;
                    pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();

                    // Uses the equipment entry point with the SOURCE_TYPE from the equipment
                    // family and target type 0.
                    getValue = DefaultPipelineMaker_CreateEquipment(m_hMaker, (int)param.sourceType, 0, packet, data.Length);
                    pinnedPacket.Free();
                }
                else
                {
                    #region 製作回傳值
                    // Same blob without a cancellation registration.
                    VarStruct rec = new VarStruct();
                    rec["Version"].Set(1);
                    rec["ExportType"].Set((int)param.exportType);
                    rec["LayerName"].Set(param.layerName);
                    rec["LayerDBFile"].Set(param.layerDBFile);
                    rec["TerrainName"].Set(param.terrainName);
                    rec["TerrainDBFile"].Set(param.terrainDBFile); //可以為空
                    rec["TempFolder"].Set(Utility.GetTempFolderPath());
                    rec["FacilityFile"].Set(Utility.GetProductLibraryFolder() + "TileDB/Map/TW/FACILITY/FACILITY.LIST"); //先寫死在轉檔裡面
                    SetVarStructSrcs(rec, param.sources);
                    rec["MergeDefaultValue"].Set(param.mergeDefaultValue);
                    rec["IsHighAccuracy"].Set(param.isHighAccuracy);
                    rec["IsUseDraco"].Set(param.isUseDraco);
                    // The serialized bytes are identical to those of the registered branch for the
                    // same parameters.
                    byte[] data = rec.ToBlob();

                    GCHandle pinnedPacket;
                    pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();

                    // Same native call as the other branch.
                    getValue = DefaultPipelineMaker_CreateEquipment(m_hMaker, (int)param.sourceType, 0, packet, data.Length);
                    pinnedPacket.Free();
                    #endregion
                }

                // With no subscriber to either event, the method returns the native result without
                // polling.
                if (ProgressMessage2Changed != null || CreateLayerCompleted != null)
                {
                    if (CreateLayerCompleted != null)
                    {
                        bool layerSetSuccess = false;
                        // The worker outlives this block; only the using scope ends here.
                        using (BackgroundWorker bw = new BackgroundWorker())
                        {
                            bw.WorkerReportsProgress = ProgressMessage2Changed != null;
                            bw.WorkerSupportsCancellation = true;

                            // Hook up the progress event.
                            if (ProgressMessage2Changed != null)
                                bw.ProgressChanged += Bw_CreateLayerProgressChanged;

                            // Hook up the completed event.
                            bw.RunWorkerCompleted += (o, e) =>
                            {
                                // Fires from the worker's completion once DoWork has stored its
                                // bool.
                                layerSetSuccess = (bool)e.Result;
                                CreateLayerCompleted(param.layerName, layerSetSuccess, "");
                            };

                            // Same poll as the other Create methods, reading this instance's
                            // handle from a thread-pool thread.
                            bw.DoWork += (o, e) =>
                            {
                                BackgroundWorker w = (BackgroundWorker)o;
                                string layerName = param.layerName;
                                bool success = false;
                                bool update = false;
                                // Stops on the first layer-info record or on cancellation of the
                                // token.
                                while (!update && !ct.IsCancellationRequested)
                                {
                                    string message = "";
                                    if (ProgressMessage2Changed != null && GetProgressMessage2(ref message))
                                        w.ReportProgress(1, message);
                                    update = GetCreateLayerInfo(ref layerName, ref success);
                                    // At 300 ms per turn, a layer that takes 1.5 s is seen on
                                    // about the fifth or sixth poll.
                                    System.Threading.Thread.Sleep(300);
                                }
                                // Carries the record's Success flag out of the loop, or false when
                                // cancelled first.
                                e.Result = success;
                            };

                            // Returns at once; CreateEquipment then returns the native result.
                            bw.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        // The worker only carries the progress reports of the poll below.
                        using (BackgroundWorker bw = new BackgroundWorker())
                        {
                            // Reporting is on, because this branch requires a
                            // ProgressMessage2Changed subscriber.
                            bw.WorkerReportsProgress = ProgressMessage2Changed != null;
                            bw.WorkerSupportsCancellation = true;

                            // Cancellation resets the result to false and makes Bw_CreateLayer
                            // leave at its next check.
                            ct.Register(() =>
                            {
                                getValue = false;
                                bw.CancelAsync();
                            });

                            // Hook up the progress event.
                            if (bw != null)
                                bw.ProgressChanged += Bw_CreateLayerProgressChanged;

                            //Run
                            Bw_CreateLayer(bw, new DoWorkEventArgs(this));
                        }
                    }
                }
                // The result reflects the native call and any cancellation seen during a
                // synchronous poll.
                return getValue;
            }
            catch (Exception e)
            {
                // A thrown exception and a native failure both come back as false.
                return false;
            }
        }

    }
}

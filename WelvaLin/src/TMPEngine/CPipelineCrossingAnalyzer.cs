/*
 * Wraps a native pipeline-crossing analyzer in TileMapEngine_64.dll, reached through an opaque
 * 64-bit handle, and adds a static helper that tests two pipelines against each other. The
 * constructor creates the handle and the finalizer frees it, and every instance member passes that
 * handle to the native side. Analyze gives a JSON job to the native code, then starts a
 * BackgroundWorker that polls the progress, end and abort flags every 100 ms and turns them into
 * the ProgressPercent, ProgressEnd and ProgressAbort events. Result and LayerName query the same
 * handle for the outcome.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class CPipelineCrossingAnalyzer
    {
        /// <summary>
        /// Zero until the constructor stores the value from PipelineCrossingAnalyzer_New; every
        /// native call made by this instance uses it.
        /// </summary>
        internal UInt64 m_hAnalyzer = 0;

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 PipelineCrossingAnalyzer_New();

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool PipelineCrossingAnalyzer_Free(UInt64 hAnalyze);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 PipelineCrossingAnalyzer_GetResult(UInt64 hAnalyzer);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 PipelineCrossingAnalyzer_GetPipelineLayerName(UInt64 hAnalyzer, StringBuilder layerName/*256*/);


        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void PipelineCrossingAnalyzer_Analyze(UInt64 hAnalyzer, String strJson);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void PipelineCrossingAnalyzer_Abort(UInt64 hAnalyzer);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool PipelineCrossingAnalyzer_GetProgressPercentInfo(UInt64 hAnalyzer, ref double pPercent, ref int pHour, ref int pMin, ref int pSec);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool PipelineCrossingAnalyzer_CheckProgressEnd(UInt64 hAnalyzer);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool PipelineCrossingAnalyzer_CheckProgressAbort(UInt64 hAnalyzer);


        /// <summary>
        /// Native pair test. Each polyline arrives as a serialized blob with its byte length. On
        /// success the native side returns a serialized point buffer through point and pointLen,
        /// along with the crossing type code and the distance. The public static method of the same
        /// name wraps it with managed types, and overload resolution picks between the two by
        /// parameter types.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool AnalysisPipelineAndPipelineCrossing(
            int epsgCode,
            byte[] polyline1,int polylineLen1,
            double halfwidth1,
            double halfheight1,
            byte[] polyline2,int polylineLen2,
            double halfwidth2,
            double halfheight2,
            double minDistance,
            out IntPtr point, ref int pointLen,
            ref int crossingType, ref double distance);


        public CPipelineCrossingAnalyzer()
        {
            Utility.LoadProductLibraryDlls();
            m_hAnalyzer = PipelineCrossingAnalyzer_New();
        }

        ~CPipelineCrossingAnalyzer()
        {
            PipelineCrossingAnalyzer_Free(m_hAnalyzer);
        }

        public void Analyze(String strJson)
        {
            // The JSON job is submitted here, and the worker started below only watches it by
            // polling.
            PipelineCrossingAnalyzer_Analyze(m_hAnalyzer, strJson);
            
            // Bw_Analyze runs on a thread-pool thread, while ProgressChanged and
            // RunWorkerCompleted are raised through the synchronization context captured by
            // RunWorkerAsync, so when started from a UI thread the events come back on that
            // thread.
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(Bw_Analyze);
            bw.ProgressChanged += new ProgressChangedEventHandler(Bw_AnalyzeProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw_AnalyzeCompleted);
            bw.RunWorkerAsync(this);
        }

        public void Abort()
        {
            // Only signals the native side; the polling loop sees the flag through
            // CheckProgressAbort and ends the worker as cancelled, which raises ProgressAbort.
            PipelineCrossingAnalyzer_Abort(m_hAnalyzer);
        }

        public PIPELINE_CROSSING_RESULT Result
        {
            get
            {
                // The native integer is cast straight to the enum, so the enum numbers must match
                // the native codes, and an unlisted code comes through as an unnamed enum value
                // rather than an error.
                return (PIPELINE_CROSSING_RESULT)(PipelineCrossingAnalyzer_GetResult(m_hAnalyzer));
            }
        }

        public String LayerName
        {
            get
            {
                StringBuilder layerName = new StringBuilder(256);
                PipelineCrossingAnalyzer_GetPipelineLayerName(m_hAnalyzer, layerName);

                return layerName.ToString();
            }
        }

        /// <summary>
        /// Maps the worker outcome to events. An exception from Bw_Analyze is rethrown here on the
        /// completion context, a cancelled run raises ProgressAbort and a normal finish raises
        /// ProgressEnd; with no subscriber, nothing is raised.
        /// </summary>
        private void Bw_AnalyzeCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                throw e.Error;
            }
            else if (e.Cancelled)
            {
                if (ProgressAbort != null)
                    ProgressAbort();
            }
            else
            {
                if (ProgressEnd != null)
                    ProgressEnd();
            }
        }

        private void Bw_AnalyzeProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // UserState carries the tuple built in Bw_Analyze (percent, hours, minutes, seconds);
            // the percentProgress argument of ReportProgress is always 0 and goes unused.
            Tuple<double, UInt16, UInt16, UInt16> info = (Tuple<double, UInt16, UInt16, UInt16>)(e.UserState);
            ProgressPercent(info.Item1, info.Item2, info.Item3, info.Item4);
        }

        private void Bw_Analyze(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;
            CPipelineCrossingAnalyzer analyzer = (CPipelineCrossingAnalyzer)(e.Argument);

            while (true)
            {
                double percent = 0;
                UInt16 hour = 0;
                UInt16 min = 0;
                UInt16 sec = 0;
                // Progress is fetched only when ProgressPercent has a subscriber and the native
                // call reports data; otherwise the pass just checks the end and abort flags.
                if (analyzer.ProgressPercent != null && analyzer.GetProgressPercentInfo(ref percent, ref hour, ref min, ref sec))
                {
                    Tuple<double, UInt16, UInt16, UInt16> info = new Tuple<double, UInt16, UInt16, UInt16>(percent, hour, min, sec);
                    bw.ReportProgress(0, info);
                }
                // End is tested before abort, so if both flags are set in the same pass, the run
                // completes normally and ProgressEnd is raised instead of ProgressAbort.
                if (analyzer.CheckProgressEnd())
                {
                    break;
                }
                if (analyzer.CheckProgressAbort())
                {
                    e.Cancel = true;
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Converts the native int outputs to UInt16 and overwrites hour, min and sec only when the
        /// native call returns true; percent is passed straight through by ref.
        /// </summary>
        internal bool GetProgressPercentInfo(ref double percent, ref UInt16 hour, ref UInt16 min, ref UInt16 sec)
        {
            int h = 0, m = 0, s = 0;
            if (PipelineCrossingAnalyzer_GetProgressPercentInfo(m_hAnalyzer, ref percent, ref h, ref m, ref s))
            {
                hour = (UInt16)h;
                min = (UInt16)m;
                sec = (UInt16)s;
                return true;
            }
            else
                return false;
        }

        internal bool CheckProgressEnd()
        {
            return PipelineCrossingAnalyzer_CheckProgressEnd(m_hAnalyzer);
        }

        internal bool CheckProgressAbort()
        {
            return PipelineCrossingAnalyzer_CheckProgressAbort(m_hAnalyzer);
        }

        public enum PIPELINE_CROSSING_RESULT
        {
            PCR_OK = 0,
            PCR_JSON_ERROR = 1,
            PCR_CSV_DELETE_ERROR = 3,
            PCR_DB_DELETE_ERROR = 4,
            PCR_USER_CANCEL = 5,
            PCR_INTERNAL_ERROR = 6,
            PCR_LAYER_ERROR = 7,
            PCR_COLNAME_ERROR = 8
        }

        public delegate void PercentEventHandler(double percent, UInt16 hour, UInt16 min, UInt16 sec);
        public event PercentEventHandler ProgressPercent;

        public delegate void EndEventHandler();
        public event EndEventHandler ProgressEnd;

        public delegate void AbortEventHandler();
        public event AbortEventHandler ProgressAbort;


        public enum PipelineCrossingType
        {
            NONE = -1,
            NEAR = 0,
            CROSS = 1,
            INCLUDE = 2
        }

        /// <summary>
        /// Serializes both polylines, runs the native pair test and converts its outputs back to
        /// managed types, returning the native success flag; on false, point stays null and type
        /// stays NONE.
        /// </summary>
        public static bool AnalysisPipelineAndPipelineCrossing(
            int epsgCode,
            GeoPolyline line1,
            double halfwidth1,
            double halfheight1,
            GeoPolyline line2,
            double halfwidth2,
            double halfheight2,
            double minDistance,
            out GeoPoint point,
            ref PipelineCrossingType type,
            ref double distance)
        {
            Utility.LoadProductLibraryDlls();
            
            point = null;

            // Each polyline is wrapped in a VarStruct under the key POLYLINE and flattened to a
            // byte blob, whose length is passed alongside it.
            VarStruct vs1 = new VarStruct();
            vs1["POLYLINE"].Set(line1);
            byte[] blob1 = vs1.ToBlob();
            int blob1Len = blob1.Length;

            VarStruct vs2 = new VarStruct();
            vs2["POLYLINE"].Set(line2);
            byte[] blob2 = vs2.ToBlob();
            int blob2Len = blob2.Length;


            IntPtr point_IntPtr;
            int point_len = 0;
            // iType starts at -1 and type at NONE, so a failed call, or a code the switch below
            // does not list, leaves type as NONE.
            int iType = -1;
            type = PipelineCrossingType.NONE;

            bool result = AnalysisPipelineAndPipelineCrossing(epsgCode,
                blob1, blob1Len,
                halfwidth1, 
                halfheight1,
                blob2, blob2Len,
                halfwidth2,
                halfheight2,
                minDistance,
                out point_IntPtr, ref point_len, 
                ref iType, ref distance);
            if (result)
            {
                VarStruct vs = Utility.ReadAsVarStructAndFree(point_IntPtr, point_len);
                point = vs["GEO"].GetPoint();
                // For example, iType 1 maps to CROSS, while codes outside -1..2 match no case and
                // type keeps NONE.
                switch (iType)
                {
                    case -1:
                        {
                            type = PipelineCrossingType.NONE;
                            break;
                        }
                    case 0:
                        {
                            type = PipelineCrossingType.NEAR;
                            break;
                        }
                    case 1:
                        {
                            type = PipelineCrossingType.CROSS;
                            break;
                        }
                    case 2:
                        {
                            type = PipelineCrossingType.INCLUDE;
                            break;
                        }
                }
            }

            return result;
        }
    }
}

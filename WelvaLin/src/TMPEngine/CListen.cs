/*
 * Bridges a native progress listener to managed callbacks. A CListen holds one engine handle,
 * either allocated by itself and freed later, or passed in and left to its creator. AsynDo runs
 * the caller's job on a BackgroundWorker while a second thread polls that handle for percent and
 * message, raising a callback only when a value changes. When the job returns, the engine's error
 * text is read, polling is stopped and joined, and the completion callback runs. The returned
 * CancellationTokenSource, or the token in ProgressEventHandler for the Task overload, asks the
 * worker to cancel, and the poller forwards that request to the engine.
 */
using WelvaLin.TMPEngine;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace WelvaLin.TMPEngine
{
    #region 公共函數宣告
    /// <summary>
    /// 進度條進度事件
    /// </summary>
    /// <param name="percent">目前比例數值, 0 ~ 100</param>
    public delegate void PercentEventHandler(double percent);

    /// <summary>
    /// 進度條訊息事件
    /// <para>任何呼叫架構的update過程, 訊息會以: 映射_Session_項目_Info 通知</para>
    /// <para>[LET_DB]</para>
    /// <para>初始化 -> 新增圖層 -> 新增建築物 -> 開始建立建築物屬性表</para>
    /// <para>更新建築物屬性表 -> 新增地形 -> 新增影像 -> 建立衛星解算表</para>
    /// <para>衛星表 -> 新增影片 -> 新增語音</para>
    /// <para>[LET_OGCI3S]</para>
    /// <para>新增圖層 -> 新增語音 -> 解壓語音檔</para>
    /// <para>新增圖層 -> 新增影像 -> 解壓影像檔</para>
    /// <para>更新建築物屬性表 -> 解壓幾何 ->解壓屬性表 -> 更新屬性表</para>
    /// <para>保存setting.xml -> 保存tilemap.json -> 保存layers.json</para>
    /// </summary>
    /// <param name="message">目前正在進行的項目訊息</param>
    public delegate void MessageEventHandler(string message);

    /// <summary>
    /// 上傳下載完畢
    /// </summary>
    /// <param name="layerName"></param>
    /// <param name="isSuccess">任務是否成功完成</param>
    /// <param name="errorMessage">任務失敗訊息</param>
    public delegate void CompleteEventHandler(string layerName, bool isSuccess, string errorMessage);


    public delegate void ContinueEventHandler(bool isContinue);

    /// <summary>
    /// ProgressEventHandler
    /// </summary>
    public class ProgressEventHandler
    {
        /// <summary>
        /// (optional)當進度改變時會呼叫
        /// </summary>
        public PercentEventHandler onPercentChanged;

        /// <summary>
        /// (optional)當得到訊息時會呼叫
        /// </summary>
        public MessageEventHandler onMessageChanged;

        /// <summary>
        /// (optional)用來中途取消任務
        /// </summary>
        public CancellationToken CancellationToken;
    }

    /// <summary>
    /// Wraps one native listen handle. Every query passes m_Handle to the engine library, which
    /// reports the percent, message and error text of a job tied to that handle.
    /// </summary>
    internal class CListen
    {
        /// <summary>
        /// 更新訂閱的頻率
        /// </summary>
        public int UpdateFrequencyMilliseconds { get; set; } = 10;

        /// <summary>
        /// constructor，自動new監聽用的hande
        /// </summary>
        public CListen()
        {
            // The engine allocates the handle here, and this instance owns it, so the finalizer
            // frees it.
            m_Handle = Utility_Listen_New();
            m_FreeHandle = true;
        }

        /// <summary>
        /// 使用指定的handle建立監聽，通常是由engine呼叫前宣告_New後，以右值傳入+conversion operator自動建立的。
        /// <para>engine通常使用_Listen_New配置了商業邏輯所需擁有的監聽過程，然而此方式非常危險，甚至可能因同時呼叫了Dispose而導致Access violation，補足操作有其複雜性以至於難以值得。</para>
        /// </summary>
        public CListen(UInt64 handle)
        {
            // The handle belongs to whoever created it. Clearing the flag keeps the finalizer from
            // releasing it.
            m_Handle = handle;
            //specified handle muse free by its creator.
            m_FreeHandle = false;
        }

        /// <summary>
        /// 結構釋放
        /// </summary>
        ~CListen()
        {
            // There is no Dispose, so an owned handle is released only when the garbage collector
            // finalizes this object, and that happens on the finalizer thread.
            if (m_FreeHandle)
            {
                Utility_Listen_Free(m_Handle);
            }
        }

        /// <summary>
        /// 取得進度條比例
        /// </summary>
        /// <param name="percent">目前進度條比例，0 - 100</param>
        /// <returns>
        /// <para>false，發生end of file錯誤，通常是扼濕這是軟體終止造成的，建議回報這個bug，以上的情況通常是遇到了undefined behavior的訊號. </para>
        /// <para>true，獲得此次監聽候的百分比過程</para>
        /// </returns>
        public bool GetPercent(out double percent) { return Utility_Listen_GetPercent(m_Handle, out percent); }

        /// <summary>
        /// 取得進度條目前的訊息內容
        /// </summary>
        /// <param name="message">訊息內容</param>
        /// <returns>true，成功取得目前訊息 / false，監聽可能遇到取消，也可能是進行了必須禁止的訪問</returns>
        public bool GetMessage(out string message)
        {
            // Starts from an empty string, so a caller still gets "" rather than null when the
            // native call fails.
            message = "";
            IntPtr data;
            int length = 0;
            // The engine hands back a buffer pointer and its length. ReadAsStringAndFree copies it
            // as ANSI text and releases the buffer; a length of 0 or less yields "".
            if (Utility_Listen_GetMessage(m_Handle, out data, out length))
            {
                message = Utility.ReadAsStringAndFree(data, length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 取得錯誤訊息
        /// </summary>
        /// <param name="errorMesssage">錯誤訊息內容</param>
        /// <returns>如果此持有的handle仍未經歷dispose，且handle目前仍然存在會導致dispose脫軌引發nullptr exception，那麼將返回true。不過此機制並未試過，持有一個舊的handle是危險的。</returns>
        public bool GetErrorMessage(out string errorMesssage)
        {
            // Same pattern as GetMessage: on a false return the out value stays "".
            errorMesssage = "";
            IntPtr data;
            int length = 0;
            if (Utility_Listen_GetErrorMessage(m_Handle, out data, out length))
            {
                errorMesssage = Utility.ReadAsStringAndFree(data, length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// <para>取消任務監聽並通知任務進行中斷。</para>
        /// <para>不過目前似乎並未啟用此處理邏輯，因此不知道會不會導致任務無法中斷。尤其某些操作可能要多達1~2分鐘的時長，且這些操作目前僅支援監聽而不提供在任務執行期間獲得取消的選項。</para>
        /// <para>請先避免此方法的使用和api未實作的風險。</para>
        /// </summary>
        public void Cancel()
        {
            // Forwards the request to the engine for this handle only. The managed job passed to
            // AsynDo is not interrupted by this call.
            Utility_Listen_Cancel(m_Handle);
        }

        /// <summary>
        /// 進度監聽指派，此處將在監聽到進度變更時實作所需的回呼過程
        /// </summary>
        /// <param name="doJob">傳入onPercentChanged、onMessageChanged、onCompleted執行的實作，將由Engine呼叫利用listen的方式返回</param>
        /// <param name="onPercentChanged">看到進度改變了然後執行的實作，這裡更進一步多載化為delegate來傳入執行</param>
        /// <param name="onMessageChanged">看到進度者訊息改變了然後執行的實作，這裡更進一步多載化為delegate來傳入執行，進度条一般都有正在干啥的message</param>
        /// <param name="onCompleted">看到進度終於結束了，但是這不代表就一定檢查出來不要有錯誤，甚至遇到了錯誤進度也總是會結束</param>
        /// <returns>all completed，op Async</returns>
        public CancellationTokenSource AsynDo(Func<bool> doJob, Action<double> onPercentChanged, Action<string> onMessageChanged, Action<bool, string> onCompleted)
        {
            // DoWork runs on a thread-pool thread, so the job, the polling thread and the
            // completion callback all run off the caller's thread.
            BackgroundWorker worker = new BackgroundWorker();
            // Without this flag, the CancelAsync registered below would throw instead of setting
            // CancellationPending.
            worker.WorkerSupportsCancellation = true;

            worker.DoWork += (sender, e) =>
            {
                // Create a new CancellationTokenSource for cancelling the progress-polling 
                CancellationTokenSource cancellationSource = new CancellationTokenSource();
                // This token is local to one run. It is used only to stop the polling thread after
                // the job has returned.
                CancellationToken CancelListenToken = cancellationSource.Token;

                // A separate thread is needed because doJob blocks the worker thread for the whole
                // job. This thread reads progress concurrently with the job.
                Thread t = new Thread(() =>
                {
                    double percentOld = 0;
                    string messageOld = "";

                    // The interval is read once when polling starts. Changing
                    // UpdateFrequencyMilliseconds during a run does not affect that run; the
                    // default waits 10 ms between reads.
                    int wait = UpdateFrequencyMilliseconds;

                    // IsBusy stays true for the whole of DoWork, and DoWork waits on Join for this
                    // thread. The loop therefore ends through the token check or the cancellation
                    // check, not through this condition.
                    while (worker.IsBusy)
                    {
                        // Support cancellation.
                        if (CancelListenToken.IsCancellationRequested)
                        {
                            // Reached after the job has finished and DoWork has cancelled the
                            // token, so no further callbacks are raised.
                            break;
                        }

                        // A user cancellation is forwarded to the engine and polling stops, but
                        // doJob keeps running until it returns. The completion step then reports
                        // the cancellation.
                        if (worker.CancellationPending)
                        {
                            Cancel();
                            return;
                        }

                        double percent;
                        if (GetPercent(out percent))
                        {
                            // Only changes raise the callback: readings of 10, 10 and 25 fire it
                            // for 10 and 25. Because percentOld starts at 0, a first reading of 0
                            // fires nothing.
                            if (percentOld != percent)
                            {
                                onPercentChanged?.Invoke(percent);
                                percentOld = percent;
                            }
                        }

                        string message;
                        if (GetMessage(out message))
                        {
                            // Likewise, messageOld starts as "", so an empty message is never
                            // reported, and a repeated message is reported once.
                            if (messageOld != message)
                            {
                                onMessageChanged?.Invoke(message);
                                messageOld = message;
                            }
                        }

                        Thread.Sleep(wait);
                    }
                });
                t.Start();

                bool ok;
                string jobError = null;
                try
                {
                    // Any exception from the job is caught and turned into a failed result, so
                    // onCompleted is still called.
                    ok = doJob();
                }
                catch (Exception ex)
                {
                    ok = false;
                    jobError = ex.Message;
                }
                string errorMessage = string.Empty;
                // The engine's error text takes priority. The exception message is used only when
                // the engine gives none: if the engine returns "" and the job threw "x",
                // errorMessage becomes "x".
                if (!GetErrorMessage(out errorMessage))
                {
                    errorMessage = string.Empty;
                }
                if (jobError != null && string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = jobError;
                }

                // Cancellation overrides whatever the job returned, even if it reported success.
                if (worker.CancellationPending)
                {
                    ok = false;
                    errorMessage = "Cancelled by user.";
                }

                // Cancel progress-polling 
                cancellationSource.Cancel();
                // Joining before onCompleted guarantees that no progress or message callback fires
                // after the completion callback.
                t.Join();

                // Runs on the worker thread, so UI code in the callback must marshal back to its
                // own thread.
                onCompleted?.Invoke(ok, errorMessage);

            };

            // This allows the process to be cancelled from the main thread
            CancellationTokenSource mainCancelTokenSource = new CancellationTokenSource();
            // Cancelling the returned source calls worker.CancelAsync, which sets
            // CancellationPending for both the poller and the completion step.
            mainCancelTokenSource.Token.Register(worker.CancelAsync);

            // RunWorkerAsync returns at once, so AsynDo returns before the job has started or
            // finished.
            worker.RunWorkerAsync();

            return mainCancelTokenSource;
        }

        /// <summary>
        /// 非同步建立圖層
        /// </summary>
        /// <param name="layerName">圖層或資料庫的名稱</param>
        /// <param name="createDo">任務</param>
        /// <param name="onPercentChanged">進度(optional:null)</param>
        /// <param name="onMessageChanged">訊息(optional:null)</param>
        /// <param name="onCompleted">任務完成後通知</param>
        /// <returns></returns>
        public CancellationTokenSource AsynCreate(string layerName, Func<bool> createDo, PercentEventHandler onPercentChanged, MessageEventHandler onMessageChanged, CompleteEventHandler onCompleted)
        {
            // Adapts the public delegate types to AsynDo. layerName is captured so it is passed
            // back with the completion result.
            return AsynDo(createDo,
                (percent) => { onPercentChanged?.Invoke(percent); },
                (message) => { onMessageChanged?.Invoke(message); },
                (isSuccess, errorMessage) => { onCompleted?.Invoke(layerName, isSuccess, errorMessage); });
        }

        /// <summary>
        /// Task-returning variant: the task completes when AsynDo's completion callback fires, and
        /// cancellation comes from the ProgressEventHandler token.
        /// </summary>
        internal Task<Result<string>> AsynCreate(Func<bool> createDo, ProgressEventHandler progress)
        {
            if (progress == null)
            {
                // A null progress argument becomes an empty handler, so the callbacks and the
                // token below can be used without null checks on progress.
                progress = new ProgressEventHandler();
            }

            TaskCompletionSource<Result<string>> Completion = new TaskCompletionSource<Result<string>>();

            CancellationTokenSource tkSource = AsynDo(createDo,
                (percent) => { progress.onPercentChanged?.Invoke(percent); },
                (message) => { progress.onMessageChanged?.Invoke(message); },
                (isSuccess, errorMessage) =>
                {
                    // Result<string>.New keeps the error only on failure. On success, any error
                    // text is dropped and Error is null.
                    Completion.SetResult(Result<string>.New(isSuccess, errorMessage));
                });

            // The caller's token is linked to the worker's cancel source. A default token never
            // cancels, so the job then runs to completion.
            progress.CancellationToken.Register(tkSource.Cancel);
            return Completion.Task;
        }
        #endregion

        #region Wrapper function
        /// <summary>
        /// System.UInt64
        /// </summary>
        public readonly UInt64 m_Handle;
        /// <summary>
        /// True only when the parameterless constructor allocated the handle; the finalizer reads
        /// it to decide whether to free.
        /// </summary>
        protected bool m_FreeHandle;
        #endregion

        #region Dll Import
        /// <summary>
        /// Each of these exports takes the handle returned by Utility_Listen_New. Their bool
        /// results are marshaled with the default four-byte Win32 BOOL rule.
        /// </summary>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern UInt64 Utility_Listen_New();

        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool Utility_Listen_Free(UInt64 hListen);

        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool Utility_Listen_GetPercent(UInt64 hListen, out Double percent);

        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool Utility_Listen_GetMessage(UInt64 hListen, out IntPtr data, out int length);

        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool Utility_Listen_GetErrorMessage(UInt64 hListen, out IntPtr data, out int length);

        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern void Utility_Listen_Cancel(UInt64 hListen);
        #endregion
    }
}

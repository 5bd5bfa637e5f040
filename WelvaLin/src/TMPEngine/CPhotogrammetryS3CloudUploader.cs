/*
 * Uploads the tile records of a photogrammetry model layer from a file database to an
 * S3-compatible store through the Minio client. SetDB must succeed first, because it fills the
 * name-to-id map that StartUpload checks. StartUpload refuses a second concurrent run, reads the
 * record count, then awaits Process. Process ensures the bucket exists, pulls records one at a
 * time from the native reader, builds an object key from each record's fields and puts its blob.
 * The busy flag, cancellation source, record count and two native cursor handles are instance
 * state shared by StartUpload, Process, UploadFile and CancelUpload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Minio;
using Minio.DataModel.Args;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class CPhotogrammetryS3CloudUploader
    {
        /// <summary>
        /// Name-to-id map of the uploadable layers; each SetDB call replaces it, and GetLayersList
        /// returns it as is.
        /// </summary>
        private Dictionary<string, Int32> m_layers;
        private readonly bool m_useSSL;
        private readonly string m_accessKey;
        private readonly string m_secretKey;
        private readonly string m_url;
        /// <summary>
        /// Created anew for each upload; CancelUpload cancels it, which stops the record loop and
        /// aborts a put in progress.
        /// </summary>
        private CancellationTokenSource m_canceltoken;
        private string m_dbPath;
        /// <summary>
        /// Record count fetched in StartUpload, used as the divisor for progress percentages.
        /// </summary>
        private int m_count;
        private bool m_isInit;
        /// <summary>
        /// The same two variables are passed by ref to every record read and to the reset call in
        /// CancelUpload; Process zeroes them before its loop.
        /// </summary>
        private UIntPtr m_ipdb;
        private UIntPtr m_ipstmt;
        /// <summary>
        /// Set in StartUpload once all checks pass and cleared on each path out of an upload; it
        /// blocks a concurrent StartUpload.
        /// </summary>
        private bool m_uploading;

        public const string DefaultPolicy = "{\"Version\": \"2012-10-17\",\"Statement\": []}";
        /// <summary>
        /// SetBucketPolicy replaces the literal {0} in Resource with the bucket name, granting
        /// anonymous s3:GetObject on every object in that bucket. DefaultPolicy has no statements
        /// and no placeholder.
        /// </summary>
        public const string ReadPolicy = "{\"Version\": \"2012-10-17\",\"Statement\": [{\"Effect\": \"Allow\", \"Principal\": {\"AWS\": [\"*\"]},\"Action\": [\"s3:GetObject\"],\"Resource\":[\"arn:aws:s3:::{0}/*\"]}]}";

        [DllImport("TileMapEngine_64.dll", EntryPoint = "File3D_GetLayerRecord", CharSet = CharSet.Ansi)]
        private static extern bool File3D_GetLayerRecord(string filePath, int layerId, out IntPtr pData, ref Int32 DataLength, out IntPtr BlobData, ref Int32 BlobDataLength, ref UIntPtr ipdb, ref UIntPtr ipstmt);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "File3D_GetLayerRecordsCount", CharSet = CharSet.Ansi)]
        private static extern bool File3D_GetLayerRecordsCount(string filePath, Int32 layerId, ref int count);

        public event PercentEventHandler ProgressChangedEvent;
        public event MessageEventHandler MessageChangedEvent;
        public event CompleteEventHandler CompleteChangedEvent;

        #region Initialize/Canceled
        public CPhotogrammetryS3CloudUploader(string url, string accesskey, string secretkey, bool useSSL = true)
        {
            m_url = url;
            m_accessKey = accesskey;
            m_secretKey = secretkey;
            m_useSSL = useSSL;
            m_layers = new Dictionary<string, int>();
            m_isInit = false;
            m_uploading = false;
        }

        /// <summary>
        /// Set the file to DB file,
        /// does nothing without setting the DB.
        /// </summary>
        /// <param name="dbPath">Path to the file DB.</param>
        /// <returns>True if succeeded</returns>
        public bool SetDB(string dbPath)
        {
            // The flag is cleared and the map emptied before the lookup, so a failed or throwing
            // call leaves the uploader uninitialized rather than holding the previous DB's layers.
            m_dbPath = dbPath;
            m_isInit = false;
            m_layers = new Dictionary<string, int>();
            var layers = CFileDB.GetOviewLayersFromDB(dbPath);
            if (layers is null)
                return false;
            foreach (var layer in layers)
            {
                var t = layer.Type;
                var name = layer.Name;
                var id = layer.ID;

                // Only photogrammetry-model layers are kept. Two such layers with the same name
                // make Dictionary.Add throw, so SetDB throws and m_isInit stays false.
                if (t == LAYER_TYPE.OV_PHOTOGRAMMETRYMODEL)
                    m_layers.Add(name, id);
            }
            m_isInit = true;
            return true;
        }

        /// <summary>
        /// A dictionary that shows all model Layers that can be uploaded.
        /// </summary>
        /// <returns>Names and Id's of Layers that can be uploaded.</returns>
        public Dictionary<string, int> GetLayersList()
        {
            // Returns the live field, so changes a caller makes to it affect which names
            // StartUpload accepts.
            return m_layers;
        }


        /// <summary>
        /// Static and independent of SetDB: it applies the same photogrammetry-model filter but
        /// returns only names, and returns an empty list when the DB yields no layers.
        /// </summary>
        public static List<string> GetLayerNamesFromDB(string dbPath)
        {
            var layers = CFileDB.GetOviewLayersFromDB(dbPath);
            if (layers is null)
                return new List<string>();
            var ret = new List<string>();
            foreach (var layer in layers)
            {
                var t = layer.Type;
                var name = layer.Name;
                if (t == LAYER_TYPE.OV_PHOTOGRAMMETRYMODEL)
                    ret.Add(name);
            }
            return ret;
        }
        #endregion

        #region Uploaders
        // Just setup the parameters and call Process() below
        public async Task StartUpload(string layerName, string bucketName)
        {
            // Each refusal is reported through CompleteChangedEvent rather than an exception, and
            // leaves all state unchanged.
            if (m_uploading)
            {
                CompleteChangedEvent?.Invoke(layerName, false, "An existing upload is already running.");
                return;
            }
            if (!m_isInit)
            {
                CompleteChangedEvent?.Invoke(layerName, false, "CPhotogrammetryS3CloudUploader is not initialized. Check DB file path.");
                return;
            }
            if (!m_layers.ContainsKey(layerName))
            {
                CompleteChangedEvent?.Invoke(layerName, false, "No layer called " + layerName);
                return;
            }

            var id = m_layers[layerName];
            m_uploading = true;
            m_canceltoken = new CancellationTokenSource();
            #region Getting the size of the database
            int c = 0;
            // The count starts at 0 and is set by the native call, with -1 treated as the failure
            // value. m_count is stored before the check because Process divides by it.
            File3D_GetLayerRecordsCount(m_dbPath, id, ref c);
            this.m_count = c;
            if (c == -1)
            {
                m_uploading = false;
                CompleteChangedEvent?.Invoke(layerName, false, "Error getting layer records count.");
                return;
            }
            #endregion
            // Any exception escaping Process, including non-Minio errors from the bucket check,
            // clears the busy flag and is reported as a failed completion.
            try
            {
                await Process(m_url, m_accessKey, m_secretKey, bucketName, id, layerName);
            }
            catch (Exception ex)
            {
                m_uploading = false;
                CompleteChangedEvent?.Invoke(layerName, false, ex.Message);
            }
        }

        // Actual uploading part.
        private async Task Process(string url, string accessKey, string secretKey, string bucketName, Int32 id, string layerName)
        {
            int processedCount = 0;
            MessageChangedEvent?.Invoke("Starting upload.");
            var minio = new MinioClient()
                .WithEndpoint(url)
                .WithCredentials(accessKey, secretKey)
                .WithSSL(m_useSSL)
                .Build();
            #region Check bucket
            try
            {
                var beArgs = new BucketExistsArgs()
                    .WithBucket(bucketName);
                // With ConfigureAwait(false), the rest of Process, including its event
                // invocations, may continue on a thread-pool thread rather than the caller's
                // context.
                bool found = await minio.BucketExistsAsync(beArgs).ConfigureAwait(false);
                if (!found)
                {
                    var mbArgs = new MakeBucketArgs()
                        .WithBucket(bucketName);
                    await minio.MakeBucketAsync(mbArgs).ConfigureAwait(false);
                }
            }
            catch (Minio.Exceptions.MinioException e)
            {
                MessageChangedEvent?.Invoke(e.Message);
                m_uploading = false;
                CompleteChangedEvent?.Invoke(layerName, false, "S3 upload aborted." + processedCount.ToString() + " entries.");
                return;
            }
            #endregion

            Int32 BlobDataLength = 0;
            Int32 Length = 0;

            m_ipdb = System.UIntPtr.Zero;
            m_ipstmt = System.UIntPtr.Zero;

            // The token is checked before each read, so cancellation takes effect between records.
            // The loop also ends when the native reader returns false, which leads to a success
            // report unless cancellation was requested.
            while (!m_canceltoken.Token.IsCancellationRequested && File3D_GetLayerRecord(m_dbPath, id, out IntPtr pData, ref Length, out IntPtr BlobData, ref BlobDataLength, ref m_ipdb, ref m_ipstmt))
            {
                // get name and blob
                byte[] recBlob = new byte[Length];
                System.Runtime.InteropServices.Marshal.Copy(pData, recBlob, 0, Length);
                VarStruct recinfo = new VarStruct();
                recinfo.FromBlob(recBlob);
                Utility.FreeMem(pData);

                byte[] tileBlob = new byte[BlobDataLength];
                System.Runtime.InteropServices.Marshal.Copy(BlobData, tileBlob, 0, BlobDataLength);

                int level = recinfo["LEVEL"].GetInt32();
                int row = recinfo["R"].GetInt32();
                int col = recinfo["C"].GetInt32();
                string RecordName = recinfo["NAME"].GetString();
                int Type = recinfo["TYPE"].GetInt32();
                // Key example: NAME "tiles", LEVEL 3, R 5, C 7 gives path "tiles/3/5/" and name
                // "7", so the object key is tiles/3/5/7. A record named LAYER is stored at the
                // bucket root under the key LAYER.
                string path = RecordName + "/" + level.ToString() + "/" + row.ToString() + "/";
                string name = col + "";
                if (RecordName == "LAYER") // if this is a multipatch layer
                {
                    path = "";
                    name = RecordName;
                }

                MemoryStream stream = new MemoryStream(tileBlob);
                // A failed put, including one aborted by CancelUpload's token, is only reported as
                // a message. The record still counts as processed, and the loop moves on to its
                // cancellation check.
                try
                {
                    await UploadFile(minio, bucketName, name, path, "application/octet-stream", stream);
                }
                catch (Exception e)
                {
                    MessageChangedEvent?.Invoke(e.Message);
                }
                stream.Close();

                processedCount++;
                // Example: 50 of 200 records gives 25.0.
                double percentage = ((double)processedCount / (double)m_count) * 100;
                ProgressChangedEvent?.Invoke(percentage);
                MessageChangedEvent?.Invoke(processedCount.ToString() + "/" + m_count.ToString());
            }
            m_uploading = false;
            // Success is reported whenever the loop ended without cancellation, however many
            // individual puts raised exceptions.
            if (m_canceltoken.Token.IsCancellationRequested)
            {
                CompleteChangedEvent?.Invoke(layerName, false, "Cancelled after processing: " + processedCount.ToString() + " entries.");
            }
            else
            {
                CompleteChangedEvent?.Invoke(layerName, true, "");
            }
            return;
        }

        /// <summary>
        /// Setting the policy of the bucket. Use DefaultPolicy or ReadPolicy.
        /// </summary>
        /// <param name="bucketName">Bucket name.</param>
        /// <param name="policyJson">DefaultPolicy, ReadPolicy, or your own.</param>
        /// <returns>True if succeeded.</returns>
        public async Task<bool> SetBucketPolicy(string bucketName, string policyJson)
        {
            // Plain Replace is used rather than string.Format, because the JSON's own braces would
            // be read as format items. A new client is built per call; only MinioException becomes
            // false, and other exceptions propagate.
            policyJson = policyJson.Replace("{0}", bucketName);
            try
            {
                var minio = new MinioClient()
                    .WithEndpoint(m_url)
                    .WithCredentials(m_accessKey, m_secretKey)
                    .WithSSL(m_useSSL)
                    .Build();
                var args = new SetPolicyArgs()
                    .WithBucket(bucketName)
                    .WithPolicy(policyJson);
                await minio.SetPolicyAsync(args);
            }
            catch (Minio.Exceptions.MinioException e)
            {
                MessageChangedEvent?.Invoke(e.Message);
                return false;
            }
            return true;

        }
        /// <summary>
        /// Uploads the file to bucketName/filePath+objectName with the given content type. Wraps the Minio client's PutObjectAsync using MemoryStream, since passing unmanaged memory directly cause problems.
        /// </summary>
        /// <param name="minio">The Minio client.</param>
        /// <param name="bucketName">S3 bucket name</param>
        /// <param name="objectName">Object name in bucket</param>
        /// <param name="filePath">File path.</param>
        /// <param name="contentType">The content type e.g. image/jpeg or application/octet-stream</param>
        /// <param name="inStream">MemoryStream with data.</param>
        private async Task UploadFile(IMinioClient minio, string bucketName, string objectName, string filePath, string contentType, MemoryStream inStream)
        {
            // WriteTo copies the whole buffer of inStream regardless of its position. The copy is
            // rewound so the put reads from the first byte and matches the declared size. The key
            // is filePath + objectName, so a non-empty filePath needs its trailing "/", as Process
            // builds it.
            MemoryStream stream = new MemoryStream();
            inStream.WriteTo(stream);
            bucketName = bucketName.ToLower();
            stream.Seek(0, SeekOrigin.Begin);
            var putObjectArgs = new PutObjectArgs()
                .WithBucket(bucketName)
                .WithObject(filePath + objectName)
                .WithStreamData(stream)
                .WithObjectSize(stream.Length)
                .WithContentType(contentType);
            // The shared cancellation token lets CancelUpload abort a put that is in progress.
            await minio.PutObjectAsync(putObjectArgs, m_canceltoken.Token);
        }

        /// <summary>
        /// Cancels a running upload.
        /// </summary>
        public void CancelUpload()
        {
            // Does nothing before the first StartUpload. Otherwise it cancels the token and makes
            // one native record call with "reset" and -1 on the shared cursor handles, discarding
            // its outputs.
            if (!(m_canceltoken is null))
            {
                m_canceltoken.Cancel();
                int len = 0;
                int blen = 0;
                File3D_GetLayerRecord("reset", -1, out IntPtr pData, ref len, out IntPtr BlobData, ref blen, ref m_ipdb, ref m_ipstmt);
            }
        }
        #endregion
    }
}

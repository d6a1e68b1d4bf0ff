/*
 * Uploads a file to a TaaS service in one of two ways: as a single XML request, or in fixed-size
 * chunks sent from background threads while tracking status, error text and progress.
 * CompactUpload reads a file under 10 MB, base64-encodes it together with its MD5, posts it once
 * and returns the transaction id. StartUpload resets the shared counters and starts Run on a new
 * thread. Run sends an init request to get a transaction id, lets SendChunk hand out chunks (at
 * most five request threads at once, with failed chunks requeued), then sends a final request
 * carrying the whole-file MD5. Counters, the retry queue and Status are shared between threads and
 * mostly changed under lock(this); StopUpload sends a cancel request from another thread.
 */
using Rem.BusinessLogic;
using System;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;


namespace Rem.InsightService
{

    /// <summary>
    /// Upload states. Run keeps working while the state is RUNNING, ACCEPTED or ERROR and ends its
    /// loop on any other value; UpdateStatus keeps ERROR from replacing FATAL or CANCELLED.
    /// </summary>
    public enum UPLOADSTATUS
    {
        STATUS_STOP,
        STATUS_RUNNING,
        STATUS_PAUSE,
        STATUS_ACCEPTED,
        STATUS_COMPLETE,
        STATUS_CANCELLED,
        STATUS_ERROR,
        STATUS_FATAL
    };


    public class TaasUploader
    {
        /// <summary>
        /// Single-request upload body. {3} fills both size and ChunkSize, so the whole file is one
        /// chunk at index 0; {7} is the base64 file content and {8} its lowercase hex MD5;
        /// UploadFinal closes the upload in the same request.
        /// </summary>
        private const string TaasCompactUploadManifestTemplate = 
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<UploadRequest>" +
                    "<UploadManifest class=\"{0}\">" +
                        "<product>{1}</product>" +
                        "<version>{2}</version>" +
                        "<size>{3}</size>" +
                        "<filename>{4}</filename>" +
                        "<sr>{5}</sr>" +
                        "<description>{6}</description>" +
                        "<ChunkSize>{3}</ChunkSize>" +
                    "</UploadManifest>" +
                    "<UploadChunk index=\"0\">" +
                        "<data encoding=\"base64\">{7}</data>" +
                        "<verification type=\"md5\">{8}</verification>" +
                    "</UploadChunk>" +
                    "<UploadFinal />" +
                "</UploadRequest>";

        private const string UPLOADCLASS = "taas";
        /// <summary>
        /// CompactUpload refuses files of this size or larger, so a file of exactly 10485760 bytes
        /// is rejected.
        /// </summary>
        private const int MAXCOMPACTUPLOADSIZE = 10485760; // Compact Upload allows up to 10MB of data
        /// <summary>
        /// Chunk length for StartUpload; every chunk except the last is exactly this many bytes.
        /// </summary>
        private const int CHUNK_SIZE = 262144; // TaaS Upload allows 16KB to 20MB non-compact uploads
        /// <summary>
        /// Upper bound on chunk request threads alive at once, checked against numRunningThread in
        /// SendChunk.
        /// </summary>
        private const int MAXTHREADS = 5;
        /// <summary>
        /// Limit compared with m_NumRetries when a resent chunk fails again; reaching it makes the
        /// upload FATAL.
        /// </summary>
        private const int MAXRETRIES = 10;

        /// <summary>
        /// One-byte body for the init, final and kill requests, so WebRequestHelper sends them as
        /// POST instead of GET; it is also the zero-length input to TransformFinalBlock.
        /// </summary>
        private static byte[] DUMMY_DATA = new byte[] { 0x30 };

        /// <summary>
        /// Session cookies attached to every request this class sends.
        /// </summary>
        private CookieContainer AuthCookies;
        /// <summary>
        /// Running MD5 over the whole file, fed chunk by chunk in index order by SendChunk and read
        /// by SendFinal.
        /// </summary>
        private System.Security.Cryptography.MD5 md5FileHash;
		
		private string m_taasURL;
		private string m_userName;

		private string m_filePath;
		private string m_srNumber;
		private string m_srDescription;
		private string m_fileName;
		private Int64 m_fileSize;

		private Thread m_uploadThread;
		/// <summary>
		/// Id returned by the init request; SendChunk refuses to run while it is empty.
		/// </summary>
		private string m_transactionId;

		/// <summary>
		/// Shared upload counters, read and changed by chunk threads under lock(this). nextChunkIdx
		/// is the next never-sent chunk, errorChunks holds failed chunk indexes waiting to be
		/// resent, and numRunningThread counts request threads in flight.
		/// </summary>
		private int totalChunkCount;
		private int nextChunkIdx;
		private int numChunksUploaded;
		private System.Collections.Generic.Queue<int> errorChunks;
		private int numRunningThread;
        /// <summary>
        /// Counts resends taken from errorChunks that have not yet succeeded: it goes up by one per
        /// dequeue and down by one per successful resend.
        /// </summary>
        private int m_NumRetries;
		private double m_progress;

        public string ErrorMessage { get; private set; }
        public UPLOADSTATUS Status { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// Percent of chunks confirmed. It is recomputed on read only while RUNNING after the first
        /// chunk is handed out, or in ERROR; otherwise the last value (possibly -1) is returned.
        /// Example: 2 of 3 chunks uploaded gives 66.67, which is logged because its whole part
        /// changed since the previous read.
        /// </summary>
        public double Progress {
			get {
                lock (this)
                {
                    if((nextChunkIdx > 0 && Status == UPLOADSTATUS.STATUS_RUNNING) || Status == UPLOADSTATUS.STATUS_ERROR)
                    {
                        int curProgress = (int)m_progress;
                        m_progress = numChunksUploaded > 0 ? numChunksUploaded * 100.0 / totalChunkCount : 0;
                        if (curProgress != (int)m_progress)
                            Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "Progress: {0}%", m_progress);
                    }

                    return m_progress;
                }
            }
			private set {
				m_progress = value;
			}
		}


        /// <summary>
        /// taasURL is concatenated directly with paths such as "upload/?", so it needs a trailing
        /// slash.
        /// </summary>
        public TaasUploader(CookieContainer authCookies, string taasURL, string userName = "")
        {
            AuthCookies = authCookies;
            md5FileHash = new System.Security.Cryptography.MD5CryptoServiceProvider();

            m_taasURL = taasURL;
			m_userName = userName;

			ErrorMessage = "";
			m_uploadThread = null;
			Status = UPLOADSTATUS.STATUS_STOP; // STATUS_STOP, STATUS_RUNNING, STATUS_PAUSE, STATUS_COMPLETE, STATUS_CANCELLED, STATUS_ERROR, STATUS_FATAL
			// -1 is also the value UpdateStatus sets on CANCELLED or FATAL.
			Progress = -1;
			StatusCode = HttpStatusCode.OK;

			totalChunkCount = 0;
			nextChunkIdx = 0;
			numChunksUploaded = 0;
			numRunningThread = 0;
            m_NumRetries = 0;
            errorChunks = new System.Collections.Generic.Queue<int>();
		}


        /// <summary>
        /// Takes the 36 characters right after "&lt;uuid&gt;", which is 6 characters long. Example:
        /// with "&lt;uuid&gt;" at index 10, the id is characters 16 to 51 and the response must be
        /// longer than 52 characters; otherwise the result is empty.
        /// </summary>
        private string GetTransactionIdFromResponse(string response)
        {
            string txnId = "";

            int idx = response.IndexOf("<uuid>");
            if (idx != -1 && response.Length > idx + 42)
                txnId = response.Substring(idx + 6, 36);

            return txnId;
        }


        /// <summary>
        /// Posts data with the session cookies as text/xml and maps the status code onto Status.
        /// 200 and 202 clear the error text; 299 and 401 record ERROR with the response body; 400
        /// and any other code (including -1 when no reply arrived) record ERROR with a fixed
        /// message. If building or sending the request throws, Status is left alone, response holds
        /// the exception message and 0 is returned.
        /// </summary>
        private HttpStatusCode SendWebRequest(string url, byte[] data, int dataLength, out string response)
        {
            int responseCode = 0;

            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.ContentType = "text/xml";
                request.CookieContainer = AuthCookies;

                responseCode = WebRequestHelper.SendWebRequest(request, data, dataLength, out response);

                if (responseCode != 200 && responseCode != (int)HttpStatusCode.Accepted)
                {
                    // Error
                    Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                        "Error - StatusCode: {0}, Response: {1}", responseCode, response);
                }

                if ((HttpStatusCode)responseCode == HttpStatusCode.OK || (HttpStatusCode)responseCode == HttpStatusCode.Accepted)
                {
                    ClearErrorMessage();
                }
                else if (responseCode == 299 || (HttpStatusCode)responseCode == HttpStatusCode.Unauthorized)
                {
                    UpdateStatus(UPLOADSTATUS.STATUS_ERROR, response);
                }
                else if ((HttpStatusCode)responseCode == HttpStatusCode.BadRequest)
                {
                    UpdateStatus(UPLOADSTATUS.STATUS_ERROR, "Bad Request");
                }
                else
                {
                    UpdateStatus(UPLOADSTATUS.STATUS_ERROR, "Unknown Error - " + responseCode.ToString());
                }
            }
            catch (Exception ex)
            {
                response = ex.Message;
                Logging.IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, ex);
            }

            return (HttpStatusCode)responseCode;
        }


		/// <summary>
		/// Uploads the whole file in one request. It returns false with ErrorMessage set if the
		/// file is missing, is 10 MB or larger, or is not fully read. Otherwise it returns true
		/// only for status 200, with txnId parsed from the response; a 202 reply returns false even
		/// though StatusCode records it.
		/// </summary>
		public bool CompactUpload(string filePath, string productName, string version, string description, string srn, out string txnId)
		{
            StatusCode = HttpStatusCode.OK;
            UpdateStatus(UPLOADSTATUS.STATUS_STOP);

            txnId = "";

            if (!System.IO.File.Exists(filePath))
			{
                ErrorMessage = "File doesn't exist.";
				return false;
			}

			m_filePath = filePath;
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(m_filePath);
			m_fileName = fileInfo.Name;
			m_fileSize = fileInfo.Length;

            // Do not attempt to upload files larger than 10 MB
            if (m_fileSize >= MAXCOMPACTUPLOADSIZE)
            {
                ErrorMessage = "File is too big for compact upload. FileSize: " + m_fileSize;
                return false;
            }

            // Loading source file
            byte[] data = null;
			using (System.IO.FileStream fileStream = System.IO.File.OpenRead(filePath))
			{
				data = new byte[m_fileSize];
                // A single Read may return fewer bytes than requested; that case is treated as a
                // failure and is not retried.
                int count = fileStream.Read(data, 0, (int)m_fileSize);

                if (count != m_fileSize)
				{
                    ErrorMessage = "File cannot be read.";
					return false;
				}
			}

            string md5Hash;

            // Calculate MD5 hash
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                md5Hash = WebRequestHelper.ConvertBytesToHex(md5.ComputeHash(data));
            }

            // Convert to Base64 String
            string encodedData = System.Convert.ToBase64String(data);

            // Create Xml Request
            string requestXml = String.Format(TaasCompactUploadManifestTemplate, UPLOADCLASS, System.Security.SecurityElement.Escape(productName),
                System.Security.SecurityElement.Escape(version), data.Length, System.Security.SecurityElement.Escape(m_fileName),
                System.Security.SecurityElement.Escape(srn), System.Security.SecurityElement.Escape(description), encodedData, md5Hash);
            // The XML is sent as UTF-8, matching its declared encoding; Escape keeps user-supplied
            // text from breaking the markup.
            byte[] requestData = System.Text.Encoding.UTF8.GetBytes(requestXml);

            // Compact uploads use a different path from the chunked upload/ endpoint.
            string url = m_taasURL + "api/uploads/";

			string response;

            StatusCode = SendWebRequest(url, requestData, requestData.Length, out response);
            if (StatusCode == HttpStatusCode.OK)
            {
                // Successful! Current Response.Text should contain the respones XML from TaaS
                txnId = GetTransactionIdFromResponse(response);
                return true;
            }
            return false;
		}


		/// <summary>
		/// Validates the file, resets all shared counters and the file hash, then starts Run on a
		/// new thread and returns at once; callers follow Status, Progress and ErrorMessage. A
		/// missing file sets FATAL without starting a thread. Holding the lock keeps Progress
		/// readers from seeing half-reset counters.
		/// </summary>
		public void StartUpload(string filePath, string productName, string version, string description, string srn)
		{
            lock (this)
            {
                if (!System.IO.File.Exists(filePath))
                {
                    UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "File to upload doesn't exist.");
                    Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                        "File {0} to upload doesn't exist", filePath);
                    return;
                }

                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                m_filePath = filePath;      // Must be a full path.
                m_fileName = fileInfo.Name;
                m_fileSize = fileInfo.Length;
                m_srNumber = srn;
                m_srDescription = description;
                m_transactionId = "";

                Status = UPLOADSTATUS.STATUS_RUNNING;
                ErrorMessage = "";

                // Resets the running MD5 so each new upload starts a fresh whole-file hash.
                md5FileHash.Initialize();

                // Ceiling division: 600000 bytes gives (599999 / 262144) + 1 = 3 chunks, and a
                // zero-length file gives one chunk.
                totalChunkCount = (int)((m_fileSize - 1) / CHUNK_SIZE) + 1;
                nextChunkIdx = 0;
                numChunksUploaded = 0;

                errorChunks.Clear();
                numRunningThread = 0;
                m_NumRetries = 0;

                Logging.IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name,
                    "File Name: {0}, Size: {1}, NumOfChunks: {2}", m_fileName, m_fileSize, totalChunkCount);

                m_uploadThread = new Thread(Run);
                m_uploadThread.Start();
            }
        }


        /// <summary>
        /// Acts only while chunks remain unsent or in flight and Status is RUNNING, PAUSE or ERROR.
        /// The kill request runs on its own thread so the caller does not wait for the server.
        /// </summary>
        public void StopUpload()
        {
			if (CanStop())
			{
				// start new thread to send Kill
				Thread thread = new Thread(SendKill);
				thread.Start();
			}
		}


        /// <summary>
        /// Upload driver on the background thread. After init, SendChunk hands out every chunk. The
        /// loop then sends final once no chunk thread is running, resends final every 200 ms while
        /// the server answers 202, and calls SendChunk again every 200 ms while in ERROR so queued
        /// failed chunks are resent. Any other state ends the thread.
        /// </summary>
        private void Run()
        {
			m_transactionId = "";
			SendInit();

			if (Status == UPLOADSTATUS.STATUS_RUNNING)
			{
				SendChunk();

                while (true)
                {
                    if (Status == UPLOADSTATUS.STATUS_RUNNING)
                    {
                        // SendChunk can return while chunk threads are still running, so final
                        // waits until every thread has reported back.
                        if (numRunningThread == 0)
                        {
                            SendFinal();
                        }
                        else
                        {
                            Thread.Sleep(200);
                        }
                    }
                    else
                    if (Status == UPLOADSTATUS.STATUS_ACCEPTED)
                    {
                        Thread.Sleep(200);
                        SendFinal();
                    }
                    else
                    if (Status == UPLOADSTATUS.STATUS_ERROR)
                    {
                        Thread.Sleep(200);
                        SendChunk();
                    }
                    else
                    {
                        break;
                    }
                }
			}
        }


        /// <summary>
        /// Opens a transaction. The reply must start with "Ok tid=" followed by the 36-character id
        /// that the later chunk, final and kill URLs carry. Any other reply sets FATAL and leaves
        /// the id empty, so Run stops.
        /// </summary>
        private void SendInit()
        {
            string url = m_taasURL + "upload/?cid=" + m_srNumber
				+ "&desc=" + HttpUtility.UrlEncode(m_srDescription)
				+ "&fn=" + HttpUtility.UrlEncode(m_fileName) + "&bytes=" + m_fileSize
				+ "&src=RcvrExpMonitor&tz=" + RemUtility.GetTimeZone();


            Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "Sending Init - URL: {0}", url);

            string response = "";
            HttpStatusCode status = SendWebRequest(url, DUMMY_DATA, DUMMY_DATA.Length, out response);

			if (!response.StartsWith("Ok tid="))
            {
				UpdateStatus(UPLOADSTATUS.STATUS_FATAL);
                Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                    "Error! StatusCode: {0}, Response: {1}", status.ToString(), response);
                return;
            }

            // Skips the 7 characters of "Ok tid=".
            m_transactionId = response.Substring(7, 36);
            Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "TransactionId: " + m_transactionId);
		}


        /// <summary>
        /// Hands out chunks until all are sent and no failed chunk is queued, or until Status
        /// leaves RUNNING/ERROR. Queued failed chunks go before new ones. Each chunk is read and
        /// hashed on this thread, then sent from a new thread, with at most MAXTHREADS running at a
        /// time; the method may return while those threads are still running.
        /// </summary>
        private void SendChunk()
		{
			if (string.IsNullOrEmpty(m_transactionId))
			{
                Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "Transaction ID is null");
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Transaction ID is null");
				return;
			}

			while (true)
			{
                if (Status != UPLOADSTATUS.STATUS_RUNNING && Status != UPLOADSTATUS.STATUS_ERROR)
                {
                    return;
                }

                // Waits 100 ms at a time while the thread limit is reached.
                if (numRunningThread >= MAXTHREADS)
				{
					Thread.Sleep(100);
					continue;
				}

				if (nextChunkIdx >= totalChunkCount && errorChunks.Count == 0)
				{
					break;
				}

				int idx = -1;
				bool isErrorChunk = false;
				lock(this)
				{
                    if (numRunningThread >= MAXTHREADS)
                    {
                        continue;
                    }
                    if (errorChunks.Count > 0)
					{
						idx = errorChunks.Dequeue();
                        m_NumRetries++;
						isErrorChunk = true;
					}
					else
					{
						// New chunks are taken in ascending order, which feeds the whole-file MD5
						// in file order.
						idx = nextChunkIdx++;
					}
				}

				Int32 chunkSize;
				int readBytes = 0;
				byte[] chunk = null;

                try
                {
                    using (System.IO.FileStream fileStream = System.IO.File.OpenRead(m_filePath))
                    {
                        // The long multiplication keeps large offsets from overflowing int: chunk
                        // 9000 starts at 9000 * 262144 = 2359296000.
                        fileStream.Seek(idx * (long)CHUNK_SIZE, System.IO.SeekOrigin.Begin);
                        chunk = new byte[CHUNK_SIZE];
                        readBytes = fileStream.Read(chunk, 0, CHUNK_SIZE);

                        // The last chunk holds the remainder: for 600000 bytes, chunk 2 expects
                        // (599999 % 262144) + 1 = 75712 bytes. A short read is FATAL.
                        if (idx < totalChunkCount - 1)
                            chunkSize = CHUNK_SIZE;
                        else
                            chunkSize = (int)((m_fileSize - 1) % CHUNK_SIZE + 1);

                        if (readBytes != chunkSize)
                        {
                            UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Reading file failed.");
                            Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                                string.Format("Reading file failed. ChunkId: {0}, Read Bytes: {1}", idx, readBytes));
                            return;
                        }


                        Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "ChunkId: {0}, Read Bytes: {1}", idx, readBytes);
                    }
                }
                catch (Exception ex)
                {
                    // Puts a never-sent index back as the next chunk so it is not skipped; the
                    // upload still becomes FATAL.
                    if (!isErrorChunk)
                        nextChunkIdx = idx;
                    UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Reading file failed.");
                    Logging.IncidentLog.AddException(MethodBase.GetCurrentMethod().Name,
                        new Exception(string.Format("Reading file failed. ChunkId: {0}, Read Bytes: {1}", idx, readBytes), ex));
                    return;
                }

                string chunkMD5Hash;

                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    // Per-chunk MD5 over only the bytes read, sent in the chunk URL.
                    chunkMD5Hash = WebRequestHelper.ConvertBytesToHex(md5.ComputeHash(chunk, 0, readBytes));
                }

                // Resent chunks were already hashed on their first pass, so only first sends feed
                // the whole-file hash.
                if (!isErrorChunk)
				{
					md5FileHash.TransformBlock(chunk, 0, readBytes, null, 0);

                    if (idx == totalChunkCount - 1)
                    {
                        // Close hash object only if it's the last chunk.
                        // This prevents the closing the hash object before finishing other chunks.
                        md5FileHash.TransformFinalBlock(DUMMY_DATA, 0, 0);
                    }
				}


				// Counted before the thread starts, so Run and the limit check see the chunk as in
				// flight immediately.
				lock (this)
				{
					numRunningThread++;
                    Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name,
                        "Number of running threads (Add): {0}, Chunk ID: {1}{2}", numRunningThread, idx,
                        isErrorChunk ? string.Format(", Retry{0}: True", m_NumRetries) : "");
				}

                // Each loop pass declares its own idx, chunk, readBytes and hash, so each thread
                // sends the values of its own chunk.
                new Thread(delegate() 
				{
                    string uri = m_taasURL + "upload/?tid=" + m_transactionId + "&idx=" + idx + "&v=" + chunkMD5Hash;

                    Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name,
                        "SendChunk thread start. Data length: {0}, Chunk ID: {1}", readBytes, idx);

                    string response;
                    HttpStatusCode status = SendWebRequest(uri, chunk, readBytes, out response);

                    lock (this)
                    {
                        // Success needs status 200 and a body of exactly "Ok"; a successful resend
                        // also lowers the outstanding retry count.
                        if (status == HttpStatusCode.OK && response == "Ok")
                        {
                            if (isErrorChunk)
                                m_NumRetries--;
                            numChunksUploaded++;
                        }

                        // A failed chunk is queued again and Status becomes ERROR so Run calls
                        // SendChunk again. If a resend fails while m_NumRetries has reached
                        // MAXRETRIES, the upload becomes FATAL instead. Once a resend succeeds
                        // with the queue empty, ERROR returns to RUNNING so Run can send final.
                        if (response != "Ok")
                        {
                            if (isErrorChunk && m_NumRetries >= MAXRETRIES)
                            {
                                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Chunk cannot be sent after maximum retries");
                            }
                            else {
                                errorChunks.Enqueue(idx);
                                UpdateStatus(UPLOADSTATUS.STATUS_ERROR);
                            }
                            Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                                "Error! StatusCode: {0}, Response: {1}, Chunk ID: {2}", status.ToString(), response, idx);
                        }
                        else if (isErrorChunk && errorChunks.Count == 0 && Status == UPLOADSTATUS.STATUS_ERROR)
                        {
                            Status = UPLOADSTATUS.STATUS_RUNNING;
                        }

                        // Decremented last and under the lock, so Run sees zero only after this
                        // chunk's outcome is recorded.
                        numRunningThread--;
                        Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name,
                            "Number of running threads (Remove): {0}, Chunk ID: {1}", numRunningThread, idx);
                    }
                }).Start();
            }
        }


        /// <summary>
        /// Sends the whole-file MD5 as lowercase hex. A 202 sets ACCEPTED so Run asks again after
        /// 200 ms; a body of "Ok" sets COMPLETE; anything else sets FATAL.
        /// </summary>
        private void SendFinal()
		{
            string uri = m_taasURL + "upload/?tid=" + m_transactionId + "&v=" + WebRequestHelper.ConvertBytesToHex(md5FileHash.Hash);
            string response;


            Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "Sending Final");

            HttpStatusCode status = SendWebRequest(uri, DUMMY_DATA, DUMMY_DATA.Length, out response);

            if (status == HttpStatusCode.Accepted)
            {
                UpdateStatus(UPLOADSTATUS.STATUS_ACCEPTED);
                Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "Upload Accepted.");
            }
            else if (response != "Ok")
            {
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL);
                Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                    "Error! StatusCode: {0}, Response: {1}", status.ToString(), response);
            }
            else
            {
                UpdateStatus(UPLOADSTATUS.STATUS_COMPLETE);
                Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "Upload completed.");
            }
        }


		/// <summary>
		/// Cancels the transaction on the server, repeating the init parameters with the
		/// transaction id. An "Ok" reply sets CANCELLED; any other reply sets FATAL, keeping an
		/// earlier error text if one exists. Both states stop Run, and later ERROR updates do not
		/// replace them.
		/// </summary>
		public void SendKill()
		{
			string uri = m_taasURL + "upload/?cid=" + m_srNumber
				+ "&desc=" + HttpUtility.UrlEncode(m_srDescription)
				+ "&fn=" + HttpUtility.UrlEncode(m_fileName) + "&bytes=" + m_fileSize
				+ "&tid=" + m_transactionId;
			// Interesting...i cannot send empty data...

			Logging.IncidentLog.AddVerbose(MethodBase.GetCurrentMethod().Name, "Sending Kill");

			string response = "";
			HttpStatusCode status = SendWebRequest(uri, DUMMY_DATA, DUMMY_DATA.Length, out response);
            if (response == "Ok")
            {
                UpdateStatus(UPLOADSTATUS.STATUS_CANCELLED, "Upload Cancelled");
                Logging.IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Upload cancelled");
            }
            else
            {
                if (string.IsNullOrEmpty(ErrorMessage))
                    UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Upload cancel failed.");
                else
                    UpdateStatus(UPLOADSTATUS.STATUS_FATAL);

                Logging.IncidentLog.AddError(MethodBase.GetCurrentMethod().Name,
                    "Error! StatusCode: {0}, Response: {1}", status.ToString(), response);
            }
        }


        private void UpdateStatus(UPLOADSTATUS status, string errorMessage = "")
		{
			lock(this)
			{
                // A failed request doesn't reopen an upload that is already aborted or cancelled.
                if (status == UPLOADSTATUS.STATUS_ERROR && (Status == UPLOADSTATUS.STATUS_FATAL || Status == UPLOADSTATUS.STATUS_CANCELLED))
                    return;
                // An empty errorMessage keeps the previous ErrorMessage; CANCELLED and FATAL also
                // reset Progress to -1.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    ErrorMessage = errorMessage;
                }
				Status = status;
                if (Status == UPLOADSTATUS.STATUS_CANCELLED || Status == UPLOADSTATUS.STATUS_FATAL)
                    Progress = -1;
			}
		}


		/// <summary>
		/// Clears the error text only while RUNNING, so successful requests made during ERROR,
		/// FATAL or CANCELLED keep the message that explains that state.
		/// </summary>
		private void ClearErrorMessage()
		{
			lock (this)
			{
				if (Status == UPLOADSTATUS.STATUS_RUNNING)
					ErrorMessage = "";
			}
		}


		/// <summary>
		/// Stopping is refused once every chunk is sent and acknowledged, even while final is still
		/// pending.
		/// </summary>
		private bool CanStop()
		{
			return !IsFinal() && (Status == UPLOADSTATUS.STATUS_RUNNING || Status == UPLOADSTATUS.STATUS_PAUSE || Status == UPLOADSTATUS.STATUS_ERROR);
		}


		/// <summary>
		/// True when no new chunk remains, no failed chunk waits and no chunk thread runs. Before
		/// StartUpload all counters are zero, so it is also true then.
		/// </summary>
		private bool IsFinal()
		{
			lock (this)
			{
				return (nextChunkIdx >= totalChunkCount && errorChunks.Count == 0 && numRunningThread <= 0);
			}
		}
	}
}

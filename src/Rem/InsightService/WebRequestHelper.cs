/*
 * Shared HTTP helpers for the TaaS classes: a certificate check registered with
 * ServicePointManager, lowercase hex formatting for hashes, and a request sender that chooses GET
 * or POST by body length and returns the HTTP status with the body text, including for error
 * replies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;


namespace Rem.InsightService
{
    internal class WebRequestHelper
    {
        /// <summary>
        /// Removing the callback first keeps repeated calls from registering it twice.
        /// </summary>
        public static void SetCertificateValidationCheck()
        {
            ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
            ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
        }


        /// <summary>
        /// Rejects any SSL policy error, then also rejects a certificate whose expiration date
        /// string cannot be parsed or lies before the current local time.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate,
                X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Logging.IncidentLog.AddError("ValidateServerCertificate", "Certificate error: {0}", sslPolicyErrors);
                return false;
            }

            DateTime notExpireDate;
            bool certIsValid = DateTime.TryParse(certificate.GetExpirationDateString(), out notExpireDate);
            if (certIsValid)
            {
                certIsValid = (notExpireDate > DateTime.Now);
            }

            return certIsValid;
        }


        /// <summary>
        /// Writes two lowercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ConvertBytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }


        /// <summary>
        /// A dataLength of zero or less sends a GET with no body; otherwise the first dataLength
        /// bytes are posted. Error statuses raised as WebException still return their code and
        /// body. With no HTTP response, -1 and the exception message are returned. Errors while
        /// writing the body are not caught here.
        /// </summary>
        internal static int SendWebRequest(HttpWebRequest request, byte[] data, int dataLength, out string responseMsg)
        {
            responseMsg = String.Empty;

            if (dataLength <= 0)
            {
                request.Method = "GET";
            }
            else
            {
                // Send data to Web Server
                request.Method = "POST";
                request.ContentLength = dataLength;

                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(data, 0, dataLength);
                }
            }

            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseMsg = reader.ReadToEnd();
                        return (int)response.StatusCode;
                    }
                }
            }
            catch (WebException ex)
            {
                using (HttpWebResponse response = ex.Response as HttpWebResponse)
                {
                    if (response != null)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseMsg = reader.ReadToEnd();
                            return (int)response.StatusCode;
                        }
                    }
                    responseMsg = ex.Message;
                    return -1;
                }
            }
        }
    }
}

using System;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Web;
using Rem.BusinessLogic;


namespace Rem.InsightService
{
    /// <summary>
    /// Signs in on the first request with credentials in the form body. It then reuses the cookies
    /// from the first 200 answer.
    /// </summary>
    public class TaasUser
    {
        private string userName;
        private string password;
        private string taasUrl;

        private CookieContainer authCookies;

        private string legalTerms;
        private int legalTermsVersion;
        private string htmlLegalTerms;

        public string HtmlLegalTerms
        {
            get
            {
                // Fetched on first read. A failed fetch leaves the field empty, so the next read
                // tries again.
                if (string.IsNullOrEmpty(htmlLegalTerms))
                {
                    // The out argument writes the response text into legalTerms as well.
                    GetLegalTerm("text", out legalTerms);
                }
                return htmlLegalTerms;
            }
            private set
            {
                htmlLegalTerms = value;
            }
        }


        public TaasUser(string url, string user, string pwd)
        {
            userName = user;
            password = pwd;
            taasUrl = url;

            authCookies = null;
            legalTerms = "";
            htmlLegalTerms = "";
            legalTermsVersion = -1;

            WebRequestHelper.SetCertificateValidationCheck();
        }


        public CookieContainer GetAuthCookies()
        {
            return authCookies;
        }


        /// <summary>
        /// Gets the legal terms and agreed statuses
        /// </summary>
        /// <param name="format">text or html</param>
        /// <param name="response">Response</param>
        /// <returns>HTTP status code</returns>
        public int GetLegalAgreed(string format, out string response)
        {
            string url = taasUrl + "legal/getagree?format=" + format;

            return SendWebRequest(url, out response);
        }


        /// <summary>
        /// Sets the legal terms and agreed
        /// </summary>
        /// <param name="isAgreed">Whether to set to Agreed as true/false</param>
        /// <param name="format">text or html</param>
        /// <param name="response">Response</param>
        /// <returns>HTTP status code</returns>
        public int SetLegalAgreed(bool isAgreed, string format, out string response)
        {
            //{taasUrl}legal/setagree?format=html&version={version}&agree=yes/no 
            string url = taasUrl + "legal/setagree?format=" + format + "&version=" + legalTermsVersion
                + "&agree=" + (isAgreed ? "yes" : "no");

            return SendWebRequest(url, out response);
        }


        /// <summary>
        /// Gets legal terms
        /// </summary>
        /// <param name="format">text or html</param>
        /// <param name="response">Response</param>
        public int GetLegalTerm(string format, out string response)
        {
            string url = taasUrl + "legal?format=" + format;
            int retVal = SendWebRequest(url, out response);
            if (retVal == 200)
            {
                legalTerms = response;
                try
                {
                    // The version comes from after the first '=' on the first line; the rest of
                    // the text is the HTML terms. A first line "x=3" gives version 3. With no
                    // second part, values[1] throws, and the exception is logged while the version
                    // may already be set.
                    string[] values = legalTerms.Split(new char[] {'\n'}, 2, StringSplitOptions.RemoveEmptyEntries);
                    string verStr = values[0].Substring(values[0].IndexOf("=", StringComparison.Ordinal) + 1);
                    // A failed parse sets legalTermsVersion to 0. IsLegalAgreed then reports not
                    // agreed.
                    Int32.TryParse(verStr, out legalTermsVersion);
                    htmlLegalTerms = values[1];
                }
                catch (Exception ex)
                {
                    Logging.IncidentLog.AddException(this, ex);
                }
            }
            return retVal;
        }


        /// <summary>
        /// Checks if the legal terms are agreed
        /// </summary>
        /// <param name="isAgreed">Whether the user agree with the terms</param>
        /// <param name="response">Response</param>
        /// <returns>HTTP status code</returns>
        public int IsLegalAgreed(out bool isAgreed, out string response)
        {
            int retVal = GetLegalAgreed("text", out response);
            isAgreed = false;
            if (retVal == 200)
            {
                if (string.IsNullOrEmpty(legalTerms)) 
                {
                    retVal = GetLegalTerm("text", out legalTerms);
                    if (retVal != 200)
                    {
                        isAgreed = false;
                        return retVal;
                    }
                }
                // With no usable version, the status code is returned and isAgreed stays false.
                if (legalTermsVersion <= 0) return retVal;
                string val = "agreedVersion=" + legalTermsVersion;
                isAgreed = response.StartsWith(val, StringComparison.Ordinal);
            }
            return retVal;
        }


        /// <summary>
        /// Sends HTTP request and gets response
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="response">Response</param>
        /// <returns>HTTP status code, or 500 if any exception occurred</returns>
        private int SendWebRequest(string url, out string response)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                byte[] credentials = null;
                // Credentials are sent only until cookies are held.
                if (authCookies == null)
                {
                    // The credentials go in a form body, out of the URL that servers and proxies log.
                    credentials = Encoding.UTF8.GetBytes("taasObrotroUser=" + HttpUtility.UrlEncode(userName)
                        + "&taasObrotroPassword=" + HttpUtility.UrlEncode(password));
                    request.ContentType = "application/x-www-form-urlencoded";
                }
                // The cookies are kept only once a request succeeds, so a failed sign-in is tried again.
                request.CookieContainer = authCookies ?? new CookieContainer();
                // With no credentials the length is 0, so the helper sends GET.
                int retVal = WebRequestHelper.SendWebRequest(request, credentials, credentials == null ? 0 : credentials.Length, out response);
                if (retVal == 200)
                    authCookies = request.CookieContainer;
                return retVal;
            }
            catch (Exception ex)
            {
                response = ex.Message;
                // Exceptions are reported as 500, with the message as the response.
                return 500;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TelraRo
{
    /// <summary>Calls to the EvsaVio web service.</summary>
    internal static class ApiClient
    {
        private const string DefaultBaseUrl = "https://evsavio.com";
        private const int UploadChunkSize = 64 * 1024;

        /// <summary>The service's root address; the environment variable EVSAVIO_URL replaces the default.</summary>
        public static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("EVSAVIO_URL");
                return (string.IsNullOrEmpty(url) ? DefaultBaseUrl : url).TrimEnd('/');
            }
        }

        /// <summary>The signed-in user ("name", "email"). Throws ApiException when the service refuses the token.</summary>
        public static IDictionary<string, object> GetUser(string accessToken)
        {
            int status;
            var user = Send("GET", "/api/user", accessToken, null, null, null, out status);
            if (status != 200)
                throw new ApiException(Json.GetString(user, "message", "EvsaVio refused the sign-in (HTTP " + status + ")."));
            return user;
        }

        public static string UserDisplayName(IDictionary<string, object> user)
        {
            string name = Json.GetString(user, "name", "");
            return name.Length > 0 ? name : Json.GetString(user, "email", "");
        }

        /// <summary>
        /// Uploads one file and returns the service's answer: "uuid" when it was taken, "message"
        /// when it was refused. progress(sent, total) is called as the body is written.
        /// </summary>
        public static IDictionary<string, object> UploadFile(byte[] bytes, string name, string accessToken,
            Action<long, long> progress)
        {
            int status;
            return Send("POST", "/api/models?name=" + Uri.EscapeDataString(name), accessToken,
                "application/octet-stream", bytes, progress, out status);
        }

        public static string MakeImportUrl(string uuid, string name)
        {
            return BaseUrl + "/models/" + Uri.EscapeDataString(uuid) + "?name=" + Uri.EscapeDataString(name);
        }

        public static string MakePanelUrl()
        {
            return BaseUrl + "/panel";
        }

        /// <summary>
        /// One request to the service. The JSON answer is returned whatever the status, which is
        /// handed back in <paramref name="status"/>.
        /// </summary>
        internal static IDictionary<string, object> Send(string method, string path, string bearer,
            string contentType, byte[] body, Action<long, long> progress, out int status)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                // Unbuffered, so the progress follows the bytes as they go out.
                request.AllowWriteStreamBuffering = false;
                using (Stream stream = request.GetRequestStream())
                {
                    for (int sent = 0; sent < body.Length;)
                    {
                        int n = Math.Min(UploadChunkSize, body.Length - sent);
                        stream.Write(body, sent, n);
                        sent += n;
                        progress?.Invoke(sent, body.Length);
                    }
                }
            }

            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                status = (int)response.StatusCode;
                return Json.Parse(reader.ReadToEnd());
            }
        }
    }
}

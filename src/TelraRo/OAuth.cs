/*
 * Runs a browser sign-in as an OAuth authorization-code flow with a loopback redirect, and
 * refreshes tokens. StartFlow binds an HttpListener to a port from FreePort, hands it to a worker
 * thread in WaitForRedirect, then opens the browser. WaitForRedirect checks the redirect and
 * exchanges its code through RequestTokens, which posts a form via ApiClient.Send. Failures inside
 * the flow come back as AuthResults with Success false and an Error text, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelraRo
{
    /// <summary>What the token endpoint answered.</summary>
    internal class AuthResult
    {
        public bool Success;
        public string Error;
        public string AccessToken;
        public string RefreshToken;

        public Tokens ToTokens()
        {
            return new Tokens { AccessToken = AccessToken, RefreshToken = RefreshToken };
        }
    }

    /// <summary>
    /// Browser sign-in: the OAuth code flow with a loopback redirect, and the token refresh.
    /// </summary>
    internal static class OAuth
    {
        private const string ClientId = "evsavio-solidworks";
        /// <summary>How long the flow waits for the browser's redirect before it gives up.</summary>
        private static readonly TimeSpan RedirectTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Listens on a free loopback port, opens the browser at the sign-in page and exchanges the
        /// code it is redirected with. The callback runs exactly once, on a worker thread, with the
        /// tokens or the reason there are none.
        /// </summary>
        public static void StartFlow(Action<AuthResult> callback)
        {
            HttpListener listener = new HttpListener();
            string redirectUri, url;
            // The service echoes this random value in the redirect, and WaitForRedirect refuses
            // any answer whose state differs.
            string state = Guid.NewGuid().ToString("N");
            try
            {
                int port = FreePort();
                redirectUri = "http://127.0.0.1:" + port + "/callback";
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                url = ApiClient.BaseUrl + "/oauth/authorize?response_type=code&client_id=" + ClientId
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + state;
            }
            catch (Exception e)
            {
                // On this path the callback runs synchronously on the caller's thread, before
                // StartFlow returns.
                listener.Close();
                callback(Fail(e.Message));
                return;
            }

            // From here the worker owns the listener, and WaitForRedirect's finally block closes
            // it whatever the outcome. As a background thread it does not keep the process alive
            // while waiting.
            new Thread(() => callback(WaitForRedirect(listener, redirectUri, state))) { IsBackground = true }.Start();

            // When no browser can be opened, the address is printed so that the user can still
            // finish in one.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { Console.WriteLine("Open this address in a browser to sign in to EvsaVio: " + url); }
        }

        public static AuthResult RefreshAccessToken(string refreshToken)
        {
            // A null token is sent as an empty value, because Uri.EscapeDataString throws on null.
            return RequestTokens("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken ?? ""));
        }

        private static AuthResult WaitForRedirect(HttpListener listener, string redirectUri, string state)
        {
            try
            {
                // Only the first request to arrive is handled. If none arrives within five
                // minutes, the flow fails and the listener is closed.
                IAsyncResult pending = listener.BeginGetContext(null, null);
                if (!pending.AsyncWaitHandle.WaitOne(RedirectTimeout))
                    return Fail("no answer from the browser within " + RedirectTimeout.TotalMinutes + " minutes.");
                HttpListenerContext context = listener.EndGetContext(pending);
                var query = context.Request.QueryString;

                AuthResult result;
                // State is checked first, so an answer meant for another sign-in is never
                // exchanged.
                if (query["state"] != state)
                    result = Fail("the browser's answer does not belong to this sign-in.");
                else if (!string.IsNullOrEmpty(query["error"]))
                    result = Fail(query["error_description"] ?? query["error"]);
                else if (string.IsNullOrEmpty(query["code"]))
                    result = Fail("the browser's answer has no code.");
                else
                    result = RequestTokens("grant_type=authorization_code&code=" + Uri.EscapeDataString(query["code"])
                        + "&redirect_uri=" + Uri.EscapeDataString(redirectUri));

                // The browser waits for this page until the token exchange ends. The text is
                // HTML-encoded because the error can come from the redirect's own query.
                string page = "<html><body><p>" + WebUtility.HtmlEncode(result.Success
                    ? "Signed in to EvsaVio. You can close this page and go back to SolidWorks."
                    : "EvsaVio sign-in failed: " + result.Error) + "</p></body></html>";
                byte[] bytes = Encoding.UTF8.GetBytes(page);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                return result;
            }
            catch (Exception e) { return Fail(e.Message); }
            finally { listener.Close(); }
        }

        private static AuthResult RequestTokens(string form)
        {
            int status;
            IDictionary<string, object> answer;
            try
            {
                // Non-2xx answers don't throw, since Send returns their JSON, so only network or
                // JSON parse failures reach the catch.
                answer = ApiClient.Send("POST", "/oauth/token", null, "application/x-www-form-urlencoded",
                    Encoding.UTF8.GetBytes(form), null, out status);
            }
            catch (Exception e) { return Fail(e.Message); }

            string access = Json.GetString(answer, "access_token", null);
            // Success needs both HTTP 200 and a non-empty access_token. A 400 answer of
            // {"error":"invalid_grant"} gives Error "invalid_grant", and a 200 answer without a
            // token gives "EvsaVio answered HTTP 200."
            if (status != 200 || string.IsNullOrEmpty(access))
                return Fail(Json.GetString(answer, "error_description", null)
                    ?? Json.GetString(answer, "error", "EvsaVio answered HTTP " + status + "."));
            return new AuthResult
            {
                Success = true,
                AccessToken = access,
                RefreshToken = Json.GetString(answer, "refresh_token", null)
            };
        }

        private static AuthResult Fail(string error)
        {
            return new AuthResult { Success = false, Error = error };
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port. The probe is stopped so that
            // the listener can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

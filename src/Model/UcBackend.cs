/*
 * Sends OAuth token, SIM verification, activation and deactivation requests to a REST backend,
 * handing each raw response to subscribers through a per-operation event instead of returning it.
 * SetupUrls builds endpoint URLs from a Config base URL into fields that the request methods read.
 * Each method builds a RestRequest, traces it, sends it through ExecuteAsync on a new client that
 * does not follow redirects, traces the status and headers, then raises its event. No token is
 * kept here, so callers must pull the access token out of the token response and pass it to the
 * bearer-authenticated calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;

namespace MeltaRa.Model
{
    public sealed class UcBackend
    {
        /// <summary>
        /// Endpoint URLs; the constructor fills them through SetupUrls, so they are not null when a
        /// request method runs.
        /// </summary>
        private string getAccessTokenUrl;
        private string verifyIccidUrl;
        private string activateUrl;
        /// <summary>
        /// Ends with a slash so DeActivateAsync can append the app token as the last path segment.
        /// </summary>
        private string deActivateUrl;
        private string reActivateUrl;
        private string refreshTokenUrl;

        public UcBackend()
        {
            SetupUrls();
        }

        /// <summary>
        /// Sets up the backend endpoint urls
        /// </summary>
        public void SetupUrls()
        {
            // A new Config on each call, so calling SetupUrls again picks up the BaseUrl a fresh
            // Config reports. Each path starts with a slash, so a BaseUrl ending in one would give
            // a doubled slash.
            var config = new Config();
            this.getAccessTokenUrl = config.BaseUrl + "/oauth/token";
            // VerifyIccidAsync appends the ICCID directly, e.g. ICCID 123 with base B gives
            // B/account/sims/verify/123.
            this.verifyIccidUrl = config.BaseUrl + "/account/sims/verify/";
            this.activateUrl = config.BaseUrl + "/client/activate";
            this.deActivateUrl = config.BaseUrl + "/client/";
            this.reActivateUrl = config.BaseUrl + "/client/activate?reactivate=true";
            this.refreshTokenUrl = config.BaseUrl + "/oauth/access_token";
        }

        /// <summary>
        /// Get access token from passed key and secret
        /// </summary>
        /// <param name="key"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        public event EventHandler<UcBackendResponseEventArgs> GetAccessTokenResponseHandler;
        /// <summary>
        /// Client-credentials grant: the result arrives only through GetAccessTokenResponseHandler,
        /// not as a return value.
        /// </summary>
        public async Task GetAccessTokenAsync(string key, string secret)
        {
            var request = new RestRequest(this.getAccessTokenUrl);
            Trace.TraceInformation($"Rest: OAuth Token request");
            request.Method = Method.POST;

            // Basic Authorization
            var concat = key + ":" + secret;
            // Example: key a and secret b join to a:b, bytes 61 3A 62, which Base64-encode to
            // YTpi.
            var authorizationRawBytes = Encoding.UTF8.GetBytes(concat);
            concat = Convert.ToBase64String(authorizationRawBytes);

            request.AddHeader("Authorization", "Basic " + concat);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            var body = $"grant_type=client_credentials";
            request.AddParameter("text/plain", body, ParameterType.RequestBody);

            LogRequestContents(request);

            // RestSharp reports HTTP error statuses inside the response object, so the event fires
            // for failed requests too.
            var response = await this.ExecuteAsync(request);
            LogResponseHeaders(response);

            // With no subscriber the null-conditional call does nothing and the response is
            // dropped.
            this.GetAccessTokenResponseHandler?.Invoke(this,
                new UcBackendResponseEventArgs { Response = response});
        }

        /// <summary>
        ///  Call refresh access token
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        public event EventHandler<UcBackendResponseEventArgs> RefreshAccessTokenResponseHandler;
        public async Task RefreshAccessTokenAsync(string accessToken, string refreshToken)
        {
            var request = new RestRequest(this.refreshTokenUrl);
            Trace.TraceInformation($"Rest: OAuth Access Token request");
            request.Method = Method.POST;


            // Unlike the initial token call, this authenticates with the current access token as a
            // bearer rather than key and secret.
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            // The refresh token is percent-escaped so characters such as + or & cannot split or
            // change the form body; a+b is sent as a%2Bb.
            var body = $"grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken);
            request.AddParameter("text/plain", body, ParameterType.RequestBody);

            LogRequestContents(request);

            var response = await this.ExecuteAsync(request);
            LogResponseHeaders(response);

            this.RefreshAccessTokenResponseHandler?.Invoke(this,
                new UcBackendResponseEventArgs { Response = response});
        }

        /// <summary>
        /// Verify Iccid api call (sims)
        /// </summary>
        /// <param name="iccid"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public event EventHandler<UcBackendResponseEventArgs> VerifyIccidResponseHandler;
        public async Task VerifyIccidAsync(string iccid, string accessToken)
        {
            // The ICCID is appended as given, without escaping, as the final path segment.
            var url = this.verifyIccidUrl + iccid;

            Trace.TraceInformation($"Rest: Sim Verify Iccid request");
            var request = new RestRequest(url, Method.GET);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("Accept", "application/json;version=2");

            LogRequestContents(request);

            var response = await this.ExecuteAsync(request);
            LogResponseHeaders(response);

            this.VerifyIccidResponseHandler?.Invoke(this,
                new UcBackendResponseEventArgs { Response = response});
        }

        /// <summary>
        /// Activation api call
        /// </summary>
        /// <param name="reActivation"></param>
        /// <param name="accessToken"></param>
        /// <param name="payload"></param>
        /// <param name="customUrl">use it for manualy add activation url</param>
        /// <returns></returns>
        public event EventHandler<UcBackendResponseEventArgs> ActivateResponseHandler;
        public async Task ActivateAsync(bool reActivation,
            string accessToken, string payload, string customUrl = "")
        {
            // A non-empty customUrl wins regardless of reActivation; otherwise false picks
            // activateUrl and true picks reActivateUrl. E.g. customUrl empty and reActivation true
            // gives B/client/activate?reactivate=true.
            string url = !string.IsNullOrEmpty(customUrl)
                ? customUrl : !reActivation
                ? this.activateUrl
                : this.reActivateUrl;

            Trace.TraceInformation($"Rest: Activate request");
            var request = new RestRequest(url, Method.POST);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("Accept", "application/json;version=2");
            request.AddHeader("Content-Type", "application/json;version=2");
            // The payload is sent verbatim as the JSON body; it is neither serialized nor checked
            // here.
            request.AddParameter("application/json", payload, ParameterType.RequestBody);

            LogRequestContents(request);

            var response = await this.ExecuteAsync(request);
            LogResponseHeaders(response);


            this.ActivateResponseHandler?.Invoke(this,
                new UcBackendResponseEventArgs { Response = response});
        }

        /// <summary>
        /// Deactivation api call
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="appToken"></param>
        /// <returns></returns>
        public event EventHandler<UcBackendResponseEventArgs> DeActivateResponseHandler;
        public async Task DeActivateAsync(string accessToken, string appToken)
        {
            // The app token becomes the final path segment, e.g. token T gives B/client/T.
            var url = this.deActivateUrl + appToken;

            Trace.TraceInformation($"Rest: DeActivate request");
            var request = new RestRequest(url, Method.DELETE);
            request.AddHeader("Authorization", "Bearer " + accessToken);

            LogRequestContents(request);

            var response = await this.ExecuteAsync(request);
            LogResponseHeaders(response);

            this.DeActivateResponseHandler?.Invoke(this,
                new UcBackendResponseEventArgs { Response = response});
        }

        /// <summary>
        /// The client has no base URL, so each request's resource must be the absolute URL built by
        /// its caller. With redirects off, a 3xx reaches the subscriber as it is instead of being
        /// followed.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest request)
        {
            var client = new RestClient();
            client.FollowRedirects = false;
            return await client.ExecuteAsync(request);
        }

        /// <summary>
        /// Traces the method and URL only; the app token that ends a deactivation URL is left out,
        /// and no header (they carry the key, secret and tokens) is written.
        /// </summary>
        private void LogRequestContents(IRestRequest request)
        {
            // DELETE is the only method used here whose URL carries an app token, so its resource
            // is replaced by the deactivation prefix and a placeholder.
            var url = request.Method == Method.DELETE ? this.deActivateUrl + "<appToken>" : request.Resource;
            Trace.TraceInformation("Rest: Request: {0} {1}", request.Method, url);
        }

        private void LogResponseHeaders(IRestResponse response)
        {
            // Status is written as number and name, e.g. 401 Unauthorized; a request that got no
            // HTTP response shows status 0.
            Trace.TraceInformation("Rest: Response: {0} {1}", (int)response.StatusCode, response.StatusCode);
            foreach (var header in response.Headers)
            {
                Trace.TraceInformation("Rest: Response header: {0}: {1}", header.Name, header.Value);
            }
        }
    }

    /// <summary>
    /// Carries the unprocessed RestSharp response, leaving status checks and body parsing to
    /// subscribers; the internal setter lets only this assembly fill it.
    /// </summary>
    public sealed class UcBackendResponseEventArgs : EventArgs
    {
        public IRestResponse Response { get; internal set; }
    }
}

/*
 * Runs a device's SIM service lifecycle. It reads the ICCID from the modem, signs in to a backend
 * with a key and secret taken from a JSON key file, and then activates, reactivates or deactivates
 * that SIM. Each public Start method records the action in progress, resets the polling state,
 * sends a first request and starts a 120-second response timer. Backend replies come back as
 * UcBackend events and are routed by HTTP status to a retry, one token refresh, a poll timer or a
 * final result event. Device details and the activated ICCID persist in app local settings, and
 * the access, refresh and app tokens persist in the password vault.
 */
using RestSharp;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.UI.Xaml;
using Newtonsoft.Json;
using System.Net;
using MeltaRa.Model;
using MeltaRa.Utils;
using System.Collections.Generic;
using ZalvoVia.Utils;

namespace MeltaRa.ViewModel
{
    /// <summary>
    /// Every device property setter raises OnPropertyChanged and also writes to local settings, so
    /// UI edits persist at once.
    /// </summary>
    public sealed class Engine : BaseViewModel
    {
        /// <summary>
        /// The reply handlers read this to decide whether a refreshed token or a poll tick resends
        /// a plain activation, a reactivation or a deactivation.
        /// </summary>
        public enum ActivationAction { None, Activate, ReActivate, Deactivate };

        /// <summary>
        /// Holds the polling state of one run. A Start method replaces it with a fresh value.
        /// Because activationPoll is a field, property writes such as activationPoll.RetryAfter = x
        /// change the stored value in place.
        /// </summary>
        struct ActivationPoll
        {
            /// <summary>
            /// Stays empty until a 303 reply supplies a Location. After that, every later poll, and
            /// any resend after a token refresh, passes this URL to ActivateAsync.
            /// </summary>
            public string CustomPollUrl { get; set; }
            /// <summary>
            /// Seconds from the last integer Retry-After header. 0 means none was seen. Only a new
            /// ActivationPoll resets it, so once set it lasts for the rest of the run.
            /// </summary>
            public int RetryAfter { get; set; }
            /// <summary>
            /// Index of the next entry in PendingPollTimeout. ActivatingPollRetry advances it only
            /// when no Retry-After is in force.
            /// </summary>
            public int PollPhase { get; set; }
            /// <summary>
            /// Waits in seconds before each successive poll when the server gave no Retry-After.
            /// The seven steps add up to 100 seconds, after which the run ends with Fail.
            /// </summary>
            public int[] PendingPollTimeout { get; set; }
            /// <summary>
            /// Allows one token refresh per run. A second 401 or 403 in the same run ends it
            /// instead of refreshing again.
            /// </summary>
            public bool TokenRefreshed { get; set; }

            public ActivationPoll(string customPollUrl, int retryAfter, int pollPhase, bool tokenRefreshed)
            {
                this.CustomPollUrl = customPollUrl;
                this.RetryAfter = retryAfter;
                this.PollPhase = pollPhase;
                this.TokenRefreshed = tokenRefreshed;
                this.PendingPollTimeout = new int[] { 5, 5, 10, 10, 20, 20, 30 };
            }
        };

        ActivationPoll activationPoll;
        ActivationAction activationAction;
        PasswordVault passwordVault;

        /// <summary>
        /// Raised once per ReadIccid with the cleaned ICCID and whether this SIM already looks
        /// activated.
        /// </summary>
        public event System.EventHandler<EngineReadIccidEventArgs> ReadIccidResponseHandler = null;
        /// <summary>
        /// Carries the final outcome of activation, reactivation, deactivation, a token refresh
        /// failure or a timeout.
        /// </summary>
        public event System.EventHandler<EngineResultEventArgs> EngineResponseHandler = null;
        public event System.EventHandler<EngineAuthResponseEventArgs> EngineAuthResponseHandler = null;

        string serialNumber { get; set; }
        public string SerialNumber
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                OnPropertyChanged("SerialNumber");
                SaveStorageValue("SerialNumber", value);
            }
        }

        string name { get; set; }
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged("Name");
                SaveStorageValue("Name", value);
            }
        }

        string vendor { get; set; }
        public string Vendor
        {
            get { return vendor; }
            set
            {
                vendor = value;
                OnPropertyChanged("Vendor");
                SaveStorageValue("Vendor", value);
            }
        }

        string model { get; set; }
        public string Model
        {
            get { return model; }
            set
            {
                model = value;
                OnPropertyChanged("Model");
                SaveStorageValue("Model", value);
            }
        }

        /// <summary>
        /// Reads the whole file and deserialises it into Credentials. If either field is null or
        /// empty, it returns WrongJsonContent. Any exception returns InvalidFileFormat, including
        /// one from reading or from malformed JSON. A file containing just null deserialises to a
        /// null object, so the next line throws and also yields InvalidFileFormat.
        /// </summary>
        public async Task<AppResult.Code> ParseKeyFileAsync(StorageFile file)
        {
            AppResult.Code retCode = AppResult.Code.Ok;

            try
            {
                string keyfile_str = await FileIO.ReadTextAsync(file);
                Model.Credentials credentials = JsonConvert.DeserializeObject<Model.Credentials>(keyfile_str);
                // Both values are assigned before they are checked, so a file with only a key
                // still overwrites the previous secret with null.
                Key = credentials.Key;
                Secret = credentials.Secret;

                if (String.IsNullOrEmpty(Key) || String.IsNullOrEmpty(Secret))
                {
                    retCode = AppResult.Code.WrongJsonContent;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("JSON content error in keyfile: {0}", e.Message);
                retCode = AppResult.Code.InvalidFileFormat;
            }
            return retCode;
        }

        string key { get; set; }
        public string Key
        {
            get { return key; }
            set
            {
                key = value;
                OnPropertyChanged("Key");
            }
        }

        string secret { get; set; }
        public string Secret
        {
            get { return secret; }
            set
            {
                secret = value;
                OnPropertyChanged("Secret");
            }
        }

        /// <summary>
        /// The ICCID is loaded from local settings at startup and replaced by each modem read. It
        /// is sent in the verify request and in every activation request.
        /// </summary>
        string iccid;
        /// <summary>
        /// These are in-memory copies of the vault tokens. An empty string means absent, and
        /// ClearTokens blanks all three together.
        /// </summary>
        string accessToken;
        string refreshToken;
        string appToken;
        string deviceId;

        Model.Modem modem;
        Model.UcBackend ucBackend;

        /// <summary>
        /// Limits the whole exchange to 120 seconds. It is started by the Start methods and stopped
        /// by both notification methods.
        /// </summary>
        DispatcherTimer responseTimer;
        /// <summary>
        /// Drives activation polling. Its interval is set per retry, and PollTimeout stops it on
        /// each tick so it fires once.
        /// </summary>
        DispatcherTimer pollTimer;

        /// <summary>
        /// Returns at once. The ICCID arrives later through OnModemResponse, which raises
        /// ReadIccidResponseHandler.
        /// </summary>
        public void ReadIccid()
        {
            Trace.TraceInformation("read Iccid from SIM");
            modem.ReadIccidAsync();
        }

        private void OnModemResponse(object sender, ModemResponseEventArgs e)
        {
            Trace.TraceInformation("Engine: OnModemResponse: Result: {0}, iccid: {1}", e.Result, e.Iccid);
            iccid = e.Iccid;
            if (e.Result == AppResult.Code.Ok)
            {
                // On an Ok result, one trailing F in either case is dropped. For example, a
                // 20-character value ending in F becomes the 19 characters before it. Only a
                // single character is ever removed.
                if (iccid.EndsWith("F") || iccid.EndsWith("f"))
                {
                    iccid = iccid.Remove(iccid.Length - 1, 1);
                }
            }

            // The already-activated check uses the cleaned ICCID, which is the same form saved
            // after a successful activation.
            ReadIccidResponseHandler?.Invoke(this, new EngineReadIccidEventArgs() { Result = e.Result, Iccid = iccid, IsAlreadyActivated = IsAlreadyActivated(iccid) });
        }

        /// <summary>
        /// Returns true only when the ICCID equals the one stored after the last ACTIVATED reply
        /// and both access and refresh tokens are present. A null or empty ICCID gives false, and
        /// so does a missing stored value, because Equals(null) is false.
        /// </summary>
        bool IsAlreadyActivated(string iccid)
        {
            bool isActivated = false;

            if (!String.IsNullOrEmpty(iccid))
            {
                isActivated = iccid.Equals(ReadStorageValue("Iccid")) && !String.IsNullOrEmpty(accessToken) && !String.IsNullOrEmpty(refreshToken);
            }

            return isActivated;
        }

        /// <summary>
        /// The reply goes to OnOAuthTokenResponse, which raises EngineAuthResponseHandler rather
        /// than EngineResponseHandler.
        /// </summary>
        public void Authenticate()
        {
            ucBackend.SetupUrls();
            ucBackend.GetAccessTokenAsync(Key, Secret);
        }

        /// <summary>
        /// This uses the iccid and accessToken already held, from ReadIccid and Authenticate or
        /// from storage. Activation itself is sent only after OnVerifyIccidResponse accepts the
        /// ICCID.
        /// </summary>
        public void StartActivation()
        {
            activationAction = ActivationAction.Activate;
            // A fresh poll state resets the phase, Retry-After, poll URL and the one-refresh
            // allowance for this run.
            activationPoll = new ActivationPoll("", 0, 0, false);
            ucBackend.VerifyIccidAsync(iccid, accessToken);
            StartResponseWaitTimer();
        }

        /// <summary>
        /// Skips ICCID verification and sends the reactivate flag straight away. CustomPollUrl is
        /// always empty here because the poll state was just reset.
        /// </summary>
        public void StartReActivation()
        {
            ucBackend.SetupUrls();
            activationAction = ActivationAction.ReActivate;
            activationPoll = new ActivationPoll("", 0, 0, false);
            ActivateService(true, activationPoll.CustomPollUrl);
            StartResponseWaitTimer();
        }

        /// <summary>
        /// Deactivation sends the access token together with the app token from the last
        /// activation.
        /// </summary>
        public void StartDeActivation()
        {
            ucBackend.SetupUrls();
            activationAction = ActivationAction.Deactivate;
            activationPoll = new ActivationPoll("", 0, 0, false);
            DeactivateService();
            StartResponseWaitTimer();
        }

        /// <summary>
        /// Maps the sign-in reply. 200 with both tokens stores them and reports Ok. 200 with a
        /// token missing reports InvalidJsonContent. 401 or 403 reports AuthFailure, 503 reports
        /// ServiceUnavailable, and anything else reports ServerError.
        /// </summary>
        private void OnOAuthTokenResponse(object sender, UcBackendResponseEventArgs e)
        {
            Trace.TraceInformation("Engine: OnOAuthTokenResponse: httpCode: {0}", e.Response.StatusCode);

            if (e.Response.StatusCode == HttpStatusCode.OK)
            {
                ApiOAuthResponse apiOAuthResponse = JsonConvert.DeserializeObject<ApiOAuthResponse>(e.Response.Content);

                // The ?. and ?? "" mean a body that deserialises to null counts as missing tokens
                // instead of throwing.
                if (String.IsNullOrEmpty(apiOAuthResponse?.AccessToken ?? "") || String.IsNullOrEmpty(apiOAuthResponse?.RefreshToken ?? ""))
                {
                    Trace.TraceError("Engine: Invalid JSON content in the OAuthTokenResponse. {0}", e.Response.ErrorMessage);
                    EngineAuthResponseNotification(AppResult.Code.InvalidJsonContent);
                    return;
                }

                // Tokens go both to memory, for the next requests, and to the vault, so
                // InitStorageValues reloads them on the next start.
                accessToken = apiOAuthResponse.AccessToken;
                SaveToken("AccessToken", apiOAuthResponse.AccessToken);
                refreshToken = apiOAuthResponse.RefreshToken;
                SaveToken("RefreshToken", apiOAuthResponse.RefreshToken);
                Trace.TraceInformation("Engine: Successful authentication.");
                Trace.TraceInformation("Engine: Token expires in {0}s", apiOAuthResponse.ExpiresIn);
                EngineAuthResponseNotification(AppResult.Code.Ok);
            }

            else if (e.Response.StatusCode == HttpStatusCode.Forbidden || e.Response.StatusCode == HttpStatusCode.Unauthorized)
            {
                EngineAuthResponseNotification(AppResult.Code.AuthFailure);
            }
            else if (e.Response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                EngineAuthResponseNotification(AppResult.Code.ServiceUnavailable);
            }
            else
            {
                EngineAuthResponseNotification(AppResult.Code.ServerError);
            }
        }

        /// <summary>
        /// Runs only after a 401 or 403 reply to an activation or deactivation. On success it
        /// resends the current action, reusing CustomPollUrl so a poll continues at the same URL.
        /// Any non-200 reply clears every token and reports TokenRefreshfailure with the server's
        /// first error.
        /// </summary>
        private void OnRefreshTokenResponse(object sender, UcBackendResponseEventArgs e)
        {
            Trace.TraceInformation("OnRefreshTokenResponse: httpCode: {0}", e.Response.StatusCode);

            if (e.Response.StatusCode == HttpStatusCode.OK)
            {
                ApiOAuthResponse apiOAuthResponse = JsonConvert.DeserializeObject<ApiOAuthResponse>(e.Response.Content);
                if (apiOAuthResponse == null || string.IsNullOrEmpty(apiOAuthResponse?.AccessToken ?? "") || String.IsNullOrEmpty(apiOAuthResponse?.RefreshToken ?? ""))
                {
                    Trace.TraceError("Engine: Invalid JSON content in the RefreshTokenResponse. {0}", e.Response.ErrorMessage);
                    EngineResultNotification(AppResult.Code.InvalidJsonContent);
                    return;
                }
                accessToken = apiOAuthResponse.AccessToken;
                SaveToken("AccessToken", apiOAuthResponse.AccessToken);
                refreshToken = apiOAuthResponse.RefreshToken;
                SaveToken("RefreshToken", apiOAuthResponse.RefreshToken);
                Trace.TraceInformation("Engine: Successful token refresh.");
                Trace.TraceInformation("Engine: Token expires in {0}s", apiOAuthResponse.ExpiresIn);

                // Activate and ReActivate resend an activation. Deactivate falls into the final
                // branch and resends the deactivation.
                if (activationAction == ActivationAction.Activate)
                {
                    ActivateService(false, activationPoll.CustomPollUrl);
                }
                else if (activationAction == ActivationAction.ReActivate)
                {
                    ActivateService(true, activationPoll.CustomPollUrl);
                }
                else
                {
                    DeactivateService();
                }
            }
            else
            {
                ClearTokens();
                Trace.TraceInformation("Engine: RefreshToken failed");
                EngineResultNotification(AppResult.Code.TokenRefreshfailure, DeSerializeErrorMsg(e.Response.Content));
            }
        }

        /// <summary>
        /// Any 2xx or 4xx reply except 429 counts as a definite answer. 404 means the SIM is not
        /// accepted and reports NotGsim, and any other such code starts a plain activation. For
        /// example, 204 continues, while 429 or 503 ends the run with ServiceUnavailable.
        /// </summary>
        private void OnVerifyIccidResponse(object sender, UcBackendResponseEventArgs e)
        {
            Trace.TraceInformation("Engine: OnVerifyIccidResponse: httpCode: {0}", e.Response.StatusCode);
            int httpCode = (int)e.Response.StatusCode;
            if (((httpCode >= 200 && httpCode <= 299) || (httpCode >= 400 && httpCode <= 499)) && httpCode != 429)
            {
                if (e.Response.StatusCode == HttpStatusCode.NotFound)
                {
                    EngineResultNotification(AppResult.Code.NotGsim);
                }
                else
                {
                    Trace.TraceInformation("Engine: Iccid verified to be GSim");
                    ActivateService(false);
                }
            }
            else
            {
                EngineResultNotification(AppResult.Code.ServiceUnavailable);
            }
        }

        /// <summary>
        /// Handles every reply to an activation or reactivation request, including poll requests.
        /// Depending on the status, each reply either schedules another poll, resends with a new
        /// flag or token, or ends the run with one notification.
        /// </summary>
        private void OnActivateResponse(object sender, UcBackendResponseEventArgs e)
        {
            Trace.TraceInformation("Engine: OnActivateResponse: httpCode: {0}", e.Response.StatusCode);

            // The header value must parse as whole seconds. An HTTP-date form fails TryParse,
            // which leaves retrySecs at 0, so the stored RetryAfter is kept.
            object retryAfter = e.Response.Headers.Where(x=> x.Name == "Retry-After").Select(x => x.Value).FirstOrDefault();
            int retrySecs = 0;
            if (retryAfter != null && Int32.TryParse(retryAfter.ToString(), out retrySecs))
            {
                activationPoll.RetryAfter = retrySecs;
            }
            // Any pending poll tick is cancelled before the reply decides the next step, so two
            // polls are never queued.
            StopPollTimer();
            switch (e.Response.StatusCode)
            {
                case HttpStatusCode.OK:
                    ApiActivationResponse apiActivationResponse = JsonConvert.DeserializeObject<ApiActivationResponse>(e.Response.Content);

                    // The comparison is case-sensitive. ACTIVATED saves the ICCID that
                    // IsAlreadyActivated later compares against, and the app token that
                    // deactivation needs. PENDING schedules another poll.
                    if (apiActivationResponse.Status.Equals("ACTIVATED"))
                    {
                        Trace.TraceInformation("Engine: Activation: status: ACTIVATED");
                        if (apiActivationResponse.Pending != null && apiActivationResponse.Pending.Any())
                        {
                            Trace.TraceInformation("Engine: Activation: pending: {0}", apiActivationResponse.Pending.First().Operation);
                        }
                        SaveStorageValue("Iccid", iccid);
                        appToken = apiActivationResponse.AppToken;
                        SaveToken("AppToken", appToken);

                        EngineResultNotification(AppResult.Code.Ok);
                    }
                    else if (apiActivationResponse.Status.Equals("PENDING"))
                    {
                        Trace.TraceInformation("Engine: Activation: status: PENDING");
                        ActivatingPollRetry();
                    }
                    break;

                // A 303 carries the URL to poll. Without a Location header, later polls keep the
                // previous URL, which may be empty.
                case HttpStatusCode.SeeOther: // Did we get the polling URL, check it!
                    object locationUrl = e.Response.Headers.Where(x => x.Name == "Location").Select(x => x.Value).FirstOrDefault();

                    if (locationUrl != null)
                    {
                        activationPoll.CustomPollUrl = locationUrl.ToString();
                        Trace.TraceInformation("Engine: Activation polling URL: {0}", locationUrl);
                    }
                    else
                    {
                        Trace.TraceInformation("Engine: no polling URL in Activation response");
                    }
                    ActivatingPollRetry();
                    break;

                // The first conflict on a plain activation switches the action to ReActivate.
                // Later poll ticks and token-refresh resends then also send the reactivate flag. A
                // conflict while reactivating ends the run with Conflict and the server's error.
                case HttpStatusCode.Conflict:
                    ApiError serverError = DeSerializeErrorMsg(e.Response.Content);

                    if (activationAction == ActivationAction.Activate)
                    {
                        Trace.TraceInformation("Engine: Activation: retrying with reactivate flag");
                        activationAction = ActivationAction.ReActivate;
                        // No custom URL is passed, so this reactivation does not reuse any earlier
                        // poll URL.
                        ActivateService(true);
                    }
                    else
                    {
                        Trace.TraceError("Engine: Activation: conflict after reactivation attempt");
                        EngineResultNotification(AppResult.Code.Conflict, serverError);
                    }
                    break;

                // 429 and 503 keep polling only when this reply had a nonzero integer Retry-After.
                // In that case activationPoll.RetryAfter equals retrySecs, so ActivatingPollRetry
                // waits exactly that long.
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.ServiceUnavailable:
                    if (retrySecs != 0)
                    {
                        ActivatingPollRetry();
                    }
                    else
                    {
                        EngineResultNotification(AppResult.Code.ServiceUnavailable);
                    }
                    break;

                // The first auth failure in a run refreshes the token, and OnRefreshTokenResponse
                // then resends. A second one clears every token and reports AuthFailure.
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    if (!activationPoll.TokenRefreshed)
                    {
                        activationPoll.TokenRefreshed = true;
                        ucBackend.RefreshAccessTokenAsync(accessToken, refreshToken);
                    }
                    else
                    {
                        ClearTokens();
                        EngineResultNotification(AppResult.Code.AuthFailure);
                    }
                    break;

                // Any other status, such as 400, 404 or 500, reports ServerError with the first
                // error entry from the body, or null.
                default:
                    EngineResultNotification(AppResult.Code.ServerError, DeSerializeErrorMsg(e.Response.Content));
                    break;
            }
        }

        /// <summary>
        /// 200 clears the tokens and the stored ICCID, so IsAlreadyActivated returns false
        /// afterwards. 404 also clears the tokens but keeps the stored ICCID. 429 and 503 end
        /// without retrying. Auth failures share the same one-refresh allowance as activation.
        /// </summary>
        private void OnDeActivateResponse(object sender, UcBackendResponseEventArgs e)
        {
            Trace.TraceInformation("Engine: OnDeActivateResponse: httpCode: {0}", e.Response.StatusCode);

            switch (e.Response.StatusCode)
            {
                case HttpStatusCode.OK:
                    ClearTokens();
                    SaveStorageValue("Iccid", "");
                    EngineResultNotification(AppResult.Code.Ok);
                    break;

                case HttpStatusCode.NotFound:
                    EngineResultNotification(AppResult.Code.ActivationNotFound);
                    ClearTokens();
                    break;

                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.ServiceUnavailable:
                    EngineResultNotification(AppResult.Code.ServiceUnavailable);
                    break;

                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    if (!activationPoll.TokenRefreshed)
                    {
                        activationPoll.TokenRefreshed = true;
                        ucBackend.RefreshAccessTokenAsync(accessToken, refreshToken);
                    }
                    else
                    {
                        EngineResultNotification(AppResult.Code.AuthFailure);
                    }
                    break;

                default:
                    EngineResultNotification(AppResult.Code.ServerError, DeSerializeErrorMsg(e.Response.Content));
                    break;
            }
        }

        /// <summary>
        /// Returns the first entry of the server's error list, or null. It returns null when the
        /// content is null or empty, when Errors is missing, and when the JSON is invalid. An empty
        /// Errors array or a body of null also throws inside the try and returns null.
        /// </summary>
        ApiError DeSerializeErrorMsg(string content)
        {
            ApiError apiErrorObject = null;

            if (!String.IsNullOrEmpty(content))
            {
                try
                {
                    ApiErrorResponse apiErrorResponse = JsonConvert.DeserializeObject<ApiErrorResponse>(content);
                    apiErrorObject = (apiErrorResponse.Errors != null) ? apiErrorResponse.Errors.First() : null;
                    Trace.TraceError("Engine: Error response from server: Field: {0}, Code: {1}, Message: {2}", apiErrorObject != null ? apiErrorObject.Field : "<empty>", apiErrorObject != null ? apiErrorObject.Code : "<empty>", apiErrorObject != null ? apiErrorObject.Message : "<empty>");
                }
                catch (Exception e)
                {
                    Trace.TraceError("Engine: Failed to deserialize ApiErrorResponse json object. {0}", e.Message);
                }
            }
            return (apiErrorObject);
        }

        /// <summary>
        /// A stored Retry-After always wins, and PollPhase is not advanced while it is nonzero.
        /// Otherwise each call takes the next table entry. With no header, successive calls wait 5,
        /// 5, 10, 10, 20, 20 and 30 seconds, and the eighth call reports Fail without starting the
        /// timer.
        /// </summary>
        void ActivatingPollRetry()
        {
            int retryTime = activationPoll.RetryAfter;

            if (retryTime == 0)
            {
                if (activationPoll.PollPhase < activationPoll.PendingPollTimeout.Length)
                {
                    retryTime = activationPoll.PendingPollTimeout[activationPoll.PollPhase++];
                }
                else
                {
                    Trace.TraceError("Engine: Activation: Retry count exceeded, aborting");
                    EngineResultNotification(AppResult.Code.Fail);
                    return;
                }
            }
            Trace.TraceInformation("Engine: Activation: Retrying in {0} seconds", retryTime);
            StartPollTimer(retryTime);
        }

        /// <summary>
        /// Builds a fresh request on each call, so a poll always carries the current device
        /// properties, OS description, deviceId and the single current ICCID. reActivation and
        /// customUrl are passed through to ActivateAsync unchanged.
        /// </summary>
        void ActivateService(bool reActivation, string customUrl = "")
        {
            Trace.TraceInformation("Engine: Activating: clientId: {0}", deviceId);

            ApiActivationRequest apiActivationRequest = new ApiActivationRequest();
            apiActivationRequest.Device.Name = Name;
            apiActivationRequest.Device.Vendor = Vendor;
            apiActivationRequest.Device.Model = Model;
            apiActivationRequest.Device.SerialNumber = SerialNumber;
            apiActivationRequest.Device.OperatingSystem = RuntimeInformation.OSDescription;
            apiActivationRequest.Device.ClientId = deviceId;
            ApiSimCard apiSimCard = new ApiSimCard(iccid);
            apiActivationRequest.SimCards.Add(apiSimCard);
            string requestBody = JsonConvert.SerializeObject(apiActivationRequest);
            ucBackend.ActivateAsync(reActivation, accessToken, requestBody, customUrl);
        }

        /// <summary>
        /// appToken comes from the last ACTIVATED reply or from the vault. After ClearTokens it is
        /// empty.
        /// </summary>
        void DeactivateService()
        {
            Trace.TraceInformation("Engine: DeActivating: clientId: {0}", deviceId);
            ucBackend.DeActivateAsync(accessToken, appToken);
        }

        void StartResponseWaitTimer()
        {
            responseTimer.Start();
        }

        void StopResponseWaitTimer()
        {
            responseTimer.Stop();
        }

        /// <summary>
        /// Fires 120 seconds after a Start method unless a notification method stopped the timer
        /// first. It stops the timer so the timeout is reported once.
        /// </summary>
        private void ResponseTimeout(object sender, object e)
        {
            StopResponseWaitTimer();
            Trace.TraceError("Engine: Response Timeout");
            EngineResultNotification(AppResult.Code.Timeout);
        }

        /// <summary>
        /// TimeSpan(0, 0, s) builds a whole-second interval, so a retry value of 20 gives a
        /// 20-second wait.
        /// </summary>
        void StartPollTimer(int pollPeriod)
        {
            pollTimer.Interval = new TimeSpan(0, 0, pollPeriod);
            pollTimer.Start();
        }

        void StopPollTimer()
        {
            pollTimer.Stop();
        }

        /// <summary>
        /// Sends the next poll. The Activate action resends without the reactivate flag, and any
        /// other action resends with it. Both pass the poll URL from the latest 303.
        /// </summary>
        private void PollTimeout(object sender, object e)
        {
            StopPollTimer();
            Trace.TraceInformation("Engine: Poll timeout -> checking pending activation");

            if (activationAction == ActivationAction.Activate)
            {
                ActivateService(false, activationPoll.CustomPollUrl);
            }
            else
            {
                ActivateService(true, activationPoll.CustomPollUrl);
            }
        }

        /// <summary>
        /// Fills in only those of Model, Vendor and Name that are blank in local settings, using
        /// Config defaults. Values already stored are left alone, and the property setters save the
        /// defaults.
        /// </summary>
        public void UpdateDeviceInfo()
        {
            Config config = new Config();
            var deviceModel = ReadStorageValue("Model");
            if (string.IsNullOrEmpty(deviceModel))
                Model = config.Model;

            var deviceVendor = ReadStorageValue("Vendor");
            if (string.IsNullOrEmpty(deviceVendor))
                Vendor = config.Vendor;

            var deviceName = ReadStorageValue("Name");
            if (string.IsNullOrEmpty(deviceName))
                Name = config.Name;
        }

        /// <summary>
        /// For each stored value, a null or empty entry falls back to a default (empty, Config or
        /// Id.HardwareId) and the result is written back. Local settings therefore hold a value for
        /// every key after construction. The hardware id is saved once and reused afterwards, so
        /// deviceId stays fixed across starts.
        /// </summary>
        void InitStorageValues()
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;

            iccid = String.IsNullOrEmpty(localSettings.Values["Iccid"] as string) ? "" : localSettings.Values["Iccid"] as string;
            localSettings.Values["Iccid"] = iccid;

            Config config = new Config();
            Model = String.IsNullOrEmpty(localSettings.Values["Model"] as string) ? config.Model : localSettings.Values["Model"] as string;
            localSettings.Values["Model"] = Model;

            Vendor = String.IsNullOrEmpty(localSettings.Values["Vendor"] as string) ? config.Vendor : localSettings.Values["Vendor"] as string;
            localSettings.Values["Vendor"] = Vendor;

            Name = String.IsNullOrEmpty(localSettings.Values["Name"] as string) ? config.Name : localSettings.Values["Name"] as string;
            localSettings.Values["Name"] = Name;

            Id id = new Id();
            deviceId = String.IsNullOrEmpty(localSettings.Values["DeviceId"] as string) ? id.HardwareId : localSettings.Values["DeviceId"] as string;
            localSettings.Values["DeviceId"] = deviceId;

            SerialNumber = (String.IsNullOrEmpty(localSettings.Values["SerialNumber"] as string) ? "" : localSettings.Values["SerialNumber"] as string).Truncate(16); // API error if more than 16 chars, ensure truncation

            localSettings.Values["SerialNumber"] = SerialNumber;

            Trace.TraceInformation("Storage values: \nSerial number: {0} \ndeviceId: {1} \nModel: {2} \nVendor: {3} \nName: {4} \nIccid: {5}", SerialNumber, deviceId, Model, Vendor, Name, iccid);

            // Missing vault entries read as empty strings, which IsAlreadyActivated treats as
            // absent.
            accessToken = ReadToken("AccessToken");
            refreshToken = ReadToken("RefreshToken");
            appToken = ReadToken("AppToken");
        }

        /// <summary>
        /// Overwrites any earlier value for the key. Clearing is done by storing an empty string,
        /// as deactivation does for the ICCID.
        /// </summary>
        void SaveStorageValue(string key, string value)
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
            localSettings.Values[key] = value;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a string.
        /// </summary>
        string ReadStorageValue(string key)
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
            return (localSettings.Values[key] as string);
        }

        /// <summary>
        /// All tokens live under the single vault resource "ZalvoVia", keyed by token name.
        /// PasswordVault.Add replaces an existing credential with the same resource and name.
        /// </summary>
        void SaveToken(string token, string value)
        {
            passwordVault.Add(new PasswordCredential("ZalvoVia", token, value));
        }

        /// <summary>
        /// Retrieve throws when no credential exists for the name, and every exception is turned
        /// into an empty string. A null password also returns an empty string, so callers can test
        /// with IsNullOrEmpty alone.
        /// </summary>
        string ReadToken(string token)
        {
            PasswordCredential pc = null;
            try
            {
                pc = passwordVault.Retrieve("ZalvoVia", token);
            }
            catch (Exception)
            {
                // Nothing should be done here...just continue with the clean class init.
                return ("");
            }
            pc?.RetrievePassword();
            if (pc?.Password == null)
            {
                return ("");
            }
            return (pc.Password);
        }

        /// <summary>
        /// Removes every credential under the "ZalvoVia" resource, not just the three token names.
        /// Matches are collected first and removed in a second loop, so the vault is not changed
        /// while its list is being walked. RetrieveAll returns credentials without passwords, so
        /// each is fetched again by resource and user name before removal.
        /// </summary>
        void ClearTokens()
        {
            // The in-memory copies are blanked first. These are what IsAlreadyActivated and the
            // request methods read.
            accessToken = "";
            refreshToken = "";
            appToken = "";

            List<PasswordCredential> list = new List<PasswordCredential>();
            var storedCredentials = passwordVault.RetrieveAll();

            foreach (var item in storedCredentials)
            {
                if (item.Resource.Equals("ZalvoVia"))
                {
                    list.Add(passwordVault.Retrieve(item.Resource, item.UserName));
                }
            }

            foreach (var credential in list)
            {
                passwordVault.Remove(credential);
            }
        }

        /// <summary>
        /// Every final outcome of an activation, reactivation or deactivation run, and every
        /// timeout, passes through here. It stops the response timer before raising the event.
        /// </summary>
        void EngineResultNotification(AppResult.Code result, ApiError serverError = null)
        {
            StopResponseWaitTimer();

            EngineResponseHandler?.Invoke(this, new EngineResultEventArgs() { Result = result, ServerError = serverError, });
        } 

        /// <summary>
        /// The sign-in path reports here instead, so listeners can tell authentication results
        /// apart from activation results.
        /// </summary>
        void EngineAuthResponseNotification(AppResult.Code result)
        {
            StopResponseWaitTimer();
            EngineAuthResponseHandler?.Invoke(this, new EngineAuthResponseEventArgs() { Result = result, });
        }

        /// <summary>
        /// The vault is created before InitStorageValues because ReadToken uses it. All backend and
        /// modem handlers are attached here, before any public method can send a request. The poll
        /// timer gets its interval only when a poll is scheduled.
        /// </summary>
        public Engine()
        {
            iccid = "";
            accessToken = "";
            refreshToken = "";
            appToken = "";
            deviceId = "";
            passwordVault = new PasswordVault();

            InitStorageValues();

            ucBackend = new Model.UcBackend();
            ucBackend.GetAccessTokenResponseHandler += OnOAuthTokenResponse;
            ucBackend.RefreshAccessTokenResponseHandler += OnRefreshTokenResponse;
            ucBackend.VerifyIccidResponseHandler += OnVerifyIccidResponse;
            ucBackend.ActivateResponseHandler += OnActivateResponse;
            ucBackend.DeActivateResponseHandler += OnDeActivateResponse;

            modem = new Model.Modem();
            modem.ModemResponseHandler += OnModemResponse;

            responseTimer = new DispatcherTimer();
            responseTimer.Tick += ResponseTimeout;
            responseTimer.Interval = new TimeSpan(0, 0, 120);

            pollTimer = new DispatcherTimer();
            pollTimer.Tick += PollTimeout;
        }
    }
}

/*
 * Wraps an HTTP JSON API for listing, downloading and uploading customization sets and uploading
 * data configuration sets. The constructor configures one HttpClient and fetches an access token,
 * and every public call except GetDbId first asks the server whether that token is still valid,
 * fetching a new one if not. Every request blocks on its task through GetResponseWithTimeoutCheck,
 * which turns a client-side timeout into an exception that names the timeout. Responses then pass
 * through CheckResponseIsSuccess or ProcessResponse, which replace a bare status-code failure with
 * the server's Message and MessageDetail when the body carries them. The user name and token
 * travel in request bodies or query strings, not in headers.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using log4net;

namespace EvraRio
{
    class BrivemexApiWrapper
    {
        //#### Private members

        private static ILog logger = LogManager.GetLogger("Main." + typeof(BrivemexApiWrapper));

        #region Constants

        /// <summary>
        /// GetResponseWithTimeoutCheck fills {0} with the client timeout in seconds, e.g. 30 for a
        /// 30 s timeout.
        /// </summary>
        public const string ErrMsgTimeout = "Waiting for server abandoned after {0} s due to reaching client-side timeout.";
        public const string ErrMsgAuthenticationFailed = "Authentication failed with the provided credentials";
        /// <summary>
        /// Used when the HTTP call succeeds but the query response body reports IsSuccess false;
        /// {0} is the server's Message.
        /// </summary>
        public const string ErrMsgQueryApiError = "Failed to Query FintechOS API. Message: {0}";
        /// <summary>
        /// {0} is the value of the type attribute on the package XML's root element.
        /// </summary>
        public const string ErrMsgUnsupportedCustomizationSetType = "Unsupported customization set type: {0}";

        //===

        const string getDbIdUrlPart =
            "api/configuration/GetDbId";
        /// <summary>
        /// string.Format renders the bool placeholder as True or False.
        /// </summary>
        const string postCustomizationSetAsFileUrlPart =
            "api/OpenApi/PostCustomizationSetAsFile?ignoreAuditConfig={0}";
        const string postDataConfigurationSetAsFileUrlPart =
            "api/OpenApi/PostDataConfigurationSetAsFile";
        /// <summary>
        /// The three placeholders receive the URL-encoded user name, token and set id, so this GET
        /// carries credentials in its query string.
        /// </summary>
        const string getCustomizationSetAsFileUrlPart =
            "api/OpenApi/GetCustomizationSetAsFile" +
                "?request.ApiInfo.UserName={0}&request.ApiInfo.Token={1}&request.Request={2}";
        const string queryUrlPart =
            "api/OpenApi/Query";
        const string isValidTokenUrlPart =
            "api/authorize/IsValidToken" +
                "?token={0}";
        /// <summary>
        /// The user name and password are URL-encoded into the placeholders, so characters such as
        /// &amp; or = cannot split the parameters; client_id is fixed at 0.
        /// </summary>
        const string getTokenUrlPart =
            "api/authorize/GetToken" +
                "?client_id=0" +
                "&username={0}" +
                "&password={1}" +
                "&response_type=token";

        /// <summary>
        /// The getter builds a new request on every read, so it picks up the current User and
        /// token; read it only after the token has been refreshed. It filters customizationset
        /// records on cs.type equal to a fixed value.
        /// </summary>
        QueryRequestDto QueryCustomizationSetsRequest => new QueryRequestDto
        {
            ApiInfo = new ApiInfoDto
            {
                UserName = User,
                Token = AccessToken.AccessToken.Value
            },
            Request = new QueryRequestRequestDto
            {
                Entity = new QueryRequestRequestEntityDto
                {
                    Name = "customizationset",
                    Alias = "cs"
                },
                Where = new QueryRequestRequestWhereDto
                {
                    Type = "and",
                    ConditionList = new List<QueryRequestRequestWhereConditionDto>
                    {
                        new QueryRequestRequestWhereConditionDto
                        {
                            First = "cs.type",
                            Type = "equals",
                            Second = "val(4f737953-c298-4020-842d-1a42455329c2)"
                        }
                    }
                }
            }
        };

        #endregion

        /// <summary>
        /// Set in the constructor and replaced whenever IsValidToken reports the token invalid; its
        /// nullable AccessToken value is copied into each authenticated request.
        /// </summary>
        GetTokenResponseDto AccessToken { get; set; }
        HttpClient Client { get; set; }
        string User { get; set; }
        string Password { get; set; }
        string ServerBaseUrl { get; set; }

        /// <summary>
        /// Construction makes a network call: the token is fetched here, so bad credentials or an
        /// unreachable server make the constructor throw. timeOut is in seconds and applies to each
        /// request.
        /// </summary>
        public BrivemexApiWrapper(string serverBaseUrl, string user, string password, int timeOut)
        {
            Client = new HttpClient();
            // Relative parts such as api/... are resolved against the base address; without a
            // trailing slash the last segment of the base path would be dropped from the resulting
            // URL.
            Client.BaseAddress = new Uri(serverBaseUrl.EndsWith("/") ? serverBaseUrl : serverBaseUrl + "/");
            Client.DefaultRequestHeaders.Accept.Clear();
            Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // Hours and minutes are zero, so a timeOut of 90 becomes a span of 1 minute 30
            // seconds.
            Client.Timeout = new TimeSpan(0, 0, timeOut);
            User = user;
            Password = password;
            // Must come after User and Password are assigned, because GetNewAccessToken reads
            // both.
            GetNewAccessToken();
        }

        //#### Methods

        //
        // API Wrapper
        //

        public Guid GetDbId()
        {
            // This call sends no credentials and does not refresh the token.
            logger.Debug($"BRIVEMEX API request: {getDbIdUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.GetAsync(getDbIdUrlPart),
                Client.Timeout);
            // .Result blocks until the body is read; the raw body is logged before the status
            // check, so failing responses are logged too.
            var responseBody = response.Content.ReadAsStringAsync().Result;
            logger.Debug("BRIVEMEX API response . Raw: " + responseBody);
            CheckResponseIsSuccess(response, responseBody);
            // On success the body is a JSON string holding a GUID.
            var id = JsonConvert.DeserializeObject<Guid>(responseBody);
            logger.Debug($"BRIVEMEX API response . Parsed: {id}");
            return id;
        }

        //List format: (id, name)
        public List<Tuple<Guid, string>> GetCustomizationSetList()
        {
            // Must run before the query request is built, because that request copies the current
            // token.
            RefreshAccessTokenIfNowInvalid();
            var list = new List<Tuple<Guid, string>>();
            var content = new StringContent(
                JsonConvert.SerializeObject(QueryCustomizationSetsRequest),
                Encoding.UTF8,
                "application/json");
            logger.Debug($"BRIVEMEX API request: {queryUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.PostAsync(queryUrlPart, content),
                Client.Timeout);
            var responseBody = response.Content.ReadAsStringAsync().Result;
            logger.Debug("BRIVEMEX API response . Raw: " + responseBody);
            CheckResponseIsSuccess(response, responseBody);
            var queryResponse = JsonConvert.DeserializeObject<QueryResponseDto>(responseBody);
            logger.Debug("BRIVEMEX API response . Message: " + queryResponse.Message);
            logger.Debug($"BRIVEMEX API response . IsSuccess: {queryResponse.IsSuccess}");
            // A successful HTTP status can still carry IsSuccess false in the body, which is
            // turned into an exception here.
            if (!queryResponse.IsSuccess)
            {
                throw new Exception(string.Format(ErrMsgQueryApiError, queryResponse.Message));
            }
            logger.Debug($"BRIVEMEX API response . Records: {queryResponse.Records.Length}");
            for (int i = 0; i < queryResponse.Records.Length; i++)
            {
                logger.Debug($"  Record {i}");
                var id = Guid.Empty;
                var name = "";
                // Each record is a set of key/value pairs; only the id and name columns are used
                // and all other keys are ignored.
                foreach (var nv in queryResponse.Records[i])
                {
                    logger.Debug($"    Entry `{nv.Key}`=`{nv.Value}`");
                    if (nv.Key == "cs_customizationsetid")
                    {
                        // new Guid throws FormatException if the value is not GUID text.
                        id = new Guid(nv.Value);
                    }
                    else if (nv.Key == "cs_Name")
                    {
                        name = nv.Value;
                    }
                }
                // A record missing either column, or with a blank name, aborts the whole listing
                // instead of being skipped.
                if (id == Guid.Empty || string.IsNullOrWhiteSpace(name))
                {
                    throw new Exception("Error 190221120157");
                }
                list.Add(new Tuple<Guid, string>(id, name));
            }
            // An empty list is returned when the query matches no records.
            return list;
        }

        /// <summary>
        /// Names match exactly, with case-sensitive ordinal equality. Zero matches or several
        /// matches return false with empty outputs, so a duplicated name never resolves to a single
        /// set. The list is fetched once, and Count and Single only re-filter that list.
        /// </summary>
        public bool GetCustomizationSet(string name, out Guid id, out string fileName, out byte[] content)
        {
            var csList = GetCustomizationSetList()
                .Where(cs => cs.Item2 == name);
            if (csList.Count() != 1)
            {
                id = Guid.Empty;
                fileName = "";
                content = new byte[0];
                return false;
            }
            id = csList.Single().Item1;
            // The id overload checks the token again before downloading.
            GetCustomizationSet(id, out fileName, out content);
            return true;
        }

        public void GetCustomizationSet(Guid id, out string fileName, out byte[] content)
        {
            RefreshAccessTokenIfNowInvalid();
            var url =
                string.Format(
                    getCustomizationSetAsFileUrlPart,
                    WebUtility.UrlEncode(User),
                    WebUtility.UrlEncode(AccessToken.AccessToken.Value.ToString("D")),
                    WebUtility.UrlEncode(id.ToString("D")));
            // Logs the template rather than the filled URL, so the user name and token do not
            // reach the log.
            logger.Debug($"BRIVEMEX API request: {getCustomizationSetAsFileUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.GetAsync(url),
                Client.Timeout);
            var responseBody = response.Content.ReadAsStringAsync().Result;
            logger.Debug("BRIVEMEX API response . Raw: " + responseBody);
            CheckResponseIsSuccess(response, responseBody);
            // Json.NET reads the byte[] Content from a base64 string in the body.
            var customizationSetFile = JsonConvert.DeserializeObject<FileDataDto>(responseBody);
            logger.Debug("BRIVEMEX API response . Name: " + customizationSetFile.Name);
            logger.Debug($"BRIVEMEX API response . Content: {customizationSetFile.Content}");
            fileName = customizationSetFile.Name;
            content = customizationSetFile.Content;
        }

        /// <summary>
        /// packageContent is parsed only to read its root type attribute, and only Basic is
        /// accepted; anything else throws before any upload. The bytes sent are fileContent.
        /// </summary>
        public Guid PostCustomizationSet(string fileName, string packageContent, byte[] fileContent,
            bool ignoreAuditConfig)
        {
            RefreshAccessTokenIfNowInvalid();
            var packageContentDoc = new XmlDocument();
            packageContentDoc.LoadXml(packageContent);
            var packageType = packageContentDoc.DocumentElement.Attributes["type"].Value;
            if (packageType != "Basic")
            {
                throw new Exception(string.Format(ErrMsgUnsupportedCustomizationSetType, packageType));
            }
            var url =
                string.Format(
                    postCustomizationSetAsFileUrlPart,
                    ignoreAuditConfig);
            var postRequestDto = new PostCustomizationSetAsFileRequestDto
            {
                ApiInfo = new ApiInfoDto
                {
                    UserName = User,
                    Token = AccessToken.AccessToken.Value
                },
                Request = new FileDataDto
                {
                    Name = fileName,
                    Content = fileContent
                }
            };
            // Json.NET writes fileContent as a base64 string inside the JSON body.
            var postRequestContent = new StringContent(
                    JsonConvert.SerializeObject(postRequestDto),
                    Encoding.UTF8, "application/json");
            logger.Debug($"BRIVEMEX API request: {postCustomizationSetAsFileUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.PostAsync(url, postRequestContent),
                Client.Timeout);
            var responseBody = response.Content.ReadAsStringAsync().Result;
            logger.Debug("BRIVEMEX API response . Raw: " + responseBody);
            // ProcessResponse returns the id of the uploaded set, and it also accepts one kind of
            // error response as success.
            return ProcessResponse(response, responseBody);
        }

        /// <summary>
        /// Malformed packageContent makes LoadXml throw XmlException before anything is sent.
        /// </summary>
        public Guid PostDataConfigurationSet(string fileName, string packageContent, byte[] fileContent)
        {
            RefreshAccessTokenIfNowInvalid();
            var packageContentDoc = new XmlDocument();
            packageContentDoc.LoadXml(packageContent);
            var postRequestDto = new PostDataConfigurationSetAsFileRequestDto
            {
                ApiInfo = new ApiInfoDto
                {
                    UserName = User,
                    Token = AccessToken.AccessToken.Value
                },
                Request = new FileDataDto
                {
                    Name = fileName,
                    Content = fileContent
                }
            };
            var postRequestContent = new StringContent(
                    JsonConvert.SerializeObject(postRequestDto),
                    Encoding.UTF8, "application/json");
            logger.Debug($"BRIVEMEX API request: {postDataConfigurationSetAsFileUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.PostAsync(postDataConfigurationSetAsFileUrlPart, postRequestContent),
                Client.Timeout);
            var responseBody = response.Content.ReadAsStringAsync().Result;
            logger.Debug("BRIVEMEX API response . Raw: " + responseBody);
            return ProcessResponse(response, responseBody);
        }

        /// <summary>
        /// Replaces AccessToken, or throws, leaving the previous value in place when the request
        /// fails.
        /// </summary>
        void GetNewAccessToken()
        {
            var url =
                string.Format(
                    getTokenUrlPart,
                    WebUtility.UrlEncode(User),
                    WebUtility.UrlEncode(Password));
            // Only the template is logged, so the password stays out of the log.
            logger.Debug($"BRIVEMEX API request: {getTokenUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.GetAsync(url),
                Client.Timeout);
            var responseBody = response.Content.ReadAsStringAsync().Result;
            // The body contains the token, so only its length is logged.
            logger.Debug($"BRIVEMEX API response . Raw: ({responseBody.Length} characters, not logged)");
            CheckResponseIsSuccess(response, responseBody);
            AccessToken = JsonConvert.DeserializeObject<GetTokenResponseDto>(responseBody);
            logger.Debug($"BRIVEMEX API response . AccessToken received: {AccessToken.AccessToken.HasValue}");
            // A successful response without a token value is treated as failed authentication.
            if (AccessToken.AccessToken == null) 
            {
                throw new Exception(ErrMsgAuthenticationFailed);
            }
        }

        /// <summary>
        /// Adds one round trip before each authenticated call. It expects a JSON object with an
        /// isValid flag, which it reads dynamically through an ExpandoObject.
        /// </summary>
        void RefreshAccessTokenIfNowInvalid()
        {
            var url =
                string.Format(
                    isValidTokenUrlPart,
                    WebUtility.UrlEncode(AccessToken.AccessToken.Value.ToString("D")));
            logger.Debug($"BRIVEMEX API request: {isValidTokenUrlPart}");
            var response = GetResponseWithTimeoutCheck(
                Client.GetAsync(url),
                Client.Timeout);
            var responseBody = response.Content.ReadAsStringAsync().Result;
            logger.Debug("BRIVEMEX API response . Raw: " + responseBody);
            CheckResponseIsSuccess(response, responseBody);
            dynamic jsonObj = JsonConvert.DeserializeObject<ExpandoObject>(responseBody);
            logger.Debug(string.Format("BRIVEMEX API response . IsValid: {0}", jsonObj.isValid));
            if (!jsonObj.isValid)
            {
                // The new token is stored on the instance, so the caller's request, built after
                // this returns, uses it.
                GetNewAccessToken();
            }
        }

        //
        // Helpers
        //

        static HttpResponseMessage GetResponseWithTimeoutCheck(Task<HttpResponseMessage> task, TimeSpan timeout)
        {
            // .Result blocks and wraps failures in AggregateException. HttpClient reports its own
            // timeout as a TaskCanceledException; that case is rethrown with the timeout message
            // and the original kept as inner exception. Other failures propagate unchanged.
            try
            {
                return task.Result;
            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException)
            {
                throw new AggregateException(
                    string.Format(ErrMsgTimeout, timeout.TotalSeconds),
                    e);
            }
        }

        /// <summary>
        /// Returns the uploaded set's id. On a failing status whose Message starts with
        /// OK_ACCEPTABLE_ERRORS, the rest of the message is parsed as JSON. Its Id becomes the
        /// result and its Warning is logged at Info, and the method returns instead of throwing.
        /// </summary>
        static Guid ProcessResponse(HttpResponseMessage response, string responseBody)
        {
            // On success the body is a quoted JSON string, so stripping the quotes leaves the bare
            // GUID text; this value is kept unless an accepted error supplies an Id.
            var customizationSetIdStr = responseBody.Replace("\"", "");
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                HttpRequestException exceptionToThrow = null;
                var isError = false;
                //Try to get the server exception message from the response body
                try
                {
                    const string strOkErrPrefix = "OK_ACCEPTABLE_ERRORS";
                    const string keyMessage = "Message";
                    const string keyId = "Id";
                    const string keyWarning = "Warning";
                    // A body that is not a flat JSON object makes this throw; the empty catch
                    // below then lets the plain status exception be rethrown.
                    var respBodyDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
                    if (respBodyDict.ContainsKey(keyMessage))
                    {
                        var srvErrMessage = respBodyDict[keyMessage];
                        if (srvErrMessage.StartsWith(strOkErrPrefix))
                        {
                            // Set only once the inner parse succeeds; if it fails, the status
                            // error is thrown.
                            var innerBody = srvErrMessage.Substring(strOkErrPrefix.Length);
                            var innerRespBodyDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(innerBody);
                            // When isError is true, the failure counts as accepted, and the method
                            // returns an id instead of throwing.
                            isError = true;
                            if (innerRespBodyDict.ContainsKey(keyId))
                                customizationSetIdStr = innerRespBodyDict[keyId];
                            var srvErrWarning = "unknown";
                            if (innerRespBodyDict.ContainsKey(keyWarning))
                                srvErrWarning = innerRespBodyDict[keyWarning];
                            srvErrMessage = "Accepted errors:\n" + srvErrWarning;
                            // Every line of the warning is indented by four spaces in the log.
                            logger.Info("    " + srvErrMessage.Replace("\n", "\n    "));
                        }
                        var newMsg = "SrvErrMessage: " + srvErrMessage;
                        if (respBodyDict.ContainsKey("MessageDetail"))
                        {
                            newMsg += " | SrvErrMessageDetail: " + respBodyDict["MessageDetail"];
                        }
                        exceptionToThrow = new HttpRequestException(newMsg, e);
                    }
                }
                catch
                {
                    //ignored
                }
                // Without an accepted error, the enriched exception is thrown, or the original
                // status exception if the body gave no usable Message.
                if (!isError)
                    throw exceptionToThrow ?? e;
            }
            // new Guid throws FormatException if the text is not a GUID.
            return new Guid(customizationSetIdStr);
        }

        /// <summary>
        /// Returns quietly on a success status and otherwise always throws. The message has the
        /// form "SrvErrMessage: m | SrvErrMessageDetail: d" when the body is a JSON object with
        /// Message (the detail part only if MessageDetail is present), with the status exception as
        /// inner. Otherwise the status exception itself is rethrown.
        /// </summary>
        static void CheckResponseIsSuccess(HttpResponseMessage response, string responseBody)
        {
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                HttpRequestException exceptionToThrow = null;
                //Try to get the server exception message from the response body
                try
                {
                    var respBodyDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);
                    if (respBodyDict.ContainsKey("Message"))
                    {
                        var newMsg = "SrvErrMessage: " + respBodyDict["Message"];
                        if (respBodyDict.ContainsKey("MessageDetail"))
                        {
                            newMsg += " | SrvErrMessageDetail: " + respBodyDict["MessageDetail"];
                        }
                        exceptionToThrow = new HttpRequestException(newMsg, e);
                    }
                }
                catch 
                {
                    //ignored
                }
                throw exceptionToThrow ?? e;
            }
        }
    }
}

/*
 * Base class for the service adapters. Each instance owns an HttpClient built on a PollingHandler
 * and sends a bearer Authorization header built from the access token. PostRequest, GetRequest and
 * PatchRequest return the response body on success but differ on failure. PostRequest maps error
 * codes to the exception types at the bottom of the file and always throws. GetRequest and
 * PatchRequest log to the Rhino command line and return null, leaving the check to their callers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Telletra.Util;
using Rhino;

namespace Telletra.Api
{
    public class NestingApiAdapter
    {
        protected const string OUTDATED_CLIENT_ERROR = "outDatedClientVersion";
        protected const int REQUEST_POLLING_DELAY = 1000;
        
        protected string HOST => Config.ApiHost;
        
        /// <summary>
        /// Each adapter instance gets its own client and handler chain, and every request passes
        /// through PollingHandler before reaching the HttpClientHandler.
        /// </summary>
        protected readonly HttpClient httpClient = new HttpClient(new PollingHandler(new HttpClientHandler()));

        public NestingApiAdapter(string accessToken)
        {
            // These ServicePointManager settings are process-wide statics, so constructing any
            // adapter changes them for the whole process, not just this client.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            configureHttpClient(accessToken);
        }
        
        /// <summary>
        /// Called once from the constructor; the token then goes with every request made through
        /// this client.
        /// </summary>
        protected void configureHttpClient(string accessToken)
        {
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
        }
        
        /// <summary>
        /// Error mapping: 402 becomes PaymentRequiredException and 429 becomes
        /// TemporaryNestingLimitException, each carrying the description from an ApiError body, or
        /// an empty message when the body does not parse. A 400 whose error code equals
        /// OUTDATED_CLIENT_ERROR becomes UpdateRequiredException. Anything else is logged and
        /// thrown as NestingApiException with the status and reason.
        /// </summary>
        protected async Task<string> PostRequest(string url, HttpContent content = null)
        {
            var response = await httpClient.PostAsync(url, content);
            if (response.IsSuccessStatusCode)
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            
            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired) // 402
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                var parsed = responseContent.TryParseJson(out ApiError err);
                throw new PaymentRequiredException(parsed ? err.Description : "");
            }
            
            if (response.StatusCode == (System.Net.HttpStatusCode)429)
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                var parsed = responseContent.TryParseJson(out ApiError err);
                throw new TemporaryNestingLimitException(parsed ? err.Description : "");
            }

            // The body is read once here and used both for the outdated-client check and for the
            // log output below.
            var errorContent = await response.Content.ReadAsStringAsync();
            var errorParsed = errorContent.TryParseJson(out ApiError apiError);
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest && errorParsed && apiError.Error == OUTDATED_CLIENT_ERROR)
            {
                throw new UpdateRequiredException( apiError.Description );
            }

            RhinoApp.WriteLine("Error contacting the server: {0} {1}", response.StatusCode, response.ReasonPhrase);
            if (errorContent == null) errorContent = "";
            RhinoApp.WriteLine(errorContent);
            throw new NestingApiException(
                $"Error contacting the server: {response.StatusCode} {response.ReasonPhrase}");
        }
        
        /// <summary>
        /// Returns the body on success, or null on any failure after logging the status, reason and
        /// body. With octet set, the Accept header is added to the client's default headers, so it
        /// stays on every later request through this instance and is added again on each such call.
        /// </summary>
        protected async Task<string> GetRequest(string url, bool octet = false)
        {
            
            if (octet)
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            }
            var response = await httpClient.GetAsync(url);
     
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            RhinoApp.WriteLine("Error contacting the server: {0}  {1}", response.StatusCode, response.ReasonPhrase);
            RhinoApp.WriteLine(await response.Content.ReadAsStringAsync() ?? "");
            return null;
        }
        
        /// <summary>
        /// PATCH is built by hand through HttpRequestMessage and SendAsync. Like GetRequest, it
        /// logs and returns null on failure instead of throwing.
        /// </summary>
        protected async Task<string> PatchRequest(string url, HttpContent content)
        {
            var request = new HttpRequestMessage(
                new HttpMethod("PATCH"),
                url) {
                    Content = content
                };

            var response = await httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            
            RhinoApp.WriteLine("Error contacting the server: {0} {1}", response.StatusCode, response.ReasonPhrase);
            RhinoApp.WriteLine(response.Content.ReadAsStringAsync().Result ?? "");
            return null;
        }
    }

    /// <summary>
    /// Error body read by PostRequest: Error holds the code compared against OUTDATED_CLIENT_ERROR,
    /// and Description becomes the exception message.
    /// </summary>
    public class ApiError
    {
        public ApiError(string error, string description = null, string uri = null, object context = null)
        {
            Error = error;
            Description = description;
            Uri = uri;
            Context = context;
        }

        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }
        
        [Newtonsoft.Json.JsonProperty("description")]
        public string Description { get; set; }
        
        [Newtonsoft.Json.JsonProperty("uri")]
        public string Uri { get; set; }
        
        [Newtonsoft.Json.JsonProperty("context")]
        public object Context { get; set; }
    }

    /// <summary>
    /// Base type for all adapter errors. The three subclasses let callers tell payment, rate-limit
    /// and outdated-client failures apart, while catching this type still covers every case.
    /// </summary>
    public class NestingApiException : Exception
    {
        public NestingApiException () { }
        public NestingApiException (string message) : base (message) { }
        public NestingApiException (string message, Exception inner) : base (message, inner) { }
    }
    
    public class TemporaryNestingLimitException : NestingApiException
    {
        public TemporaryNestingLimitException(string message) : base(message) {}
    }
    
    public class PaymentRequiredException : NestingApiException
    {
        public PaymentRequiredException(string message) : base(message) {}
    }

    public class UpdateRequiredException : NestingApiException
    {
        public UpdateRequiredException(string message) : base(message) {}
    }
}

/*
 * Runs a plain nesting job. CreateNestingOrder posts the sheet and parts and returns the order id.
 * The two Get methods poll that order every REQUEST_POLLING_DELAY ms, the base 1000 ms, until it
 * leaves pending and processing. They then fetch either the part positions or the id of a
 * generated cutting plan. Below the adapter are the order and positioning JSON models, the nesting
 * parameters shared with the filler-part adapter, and PollingHandler, which the HttpClient of
 * every adapter uses to resend a request while the server answers 202 Accepted.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Telletra.Util;
using Newtonsoft.Json;

namespace Telletra.Api
{
    public class RegularNestingNestingApiAdapter : NestingApiAdapter
    {
        # region Endpoints
        /// <summary>
        /// The result paths below are relative and are joined after NestingOrder/{id}/.
        /// </summary>
        private string NESTING_ORDER_ENDPOINT             { get => HOST + "NestingOrder";  }
        
        private const string NESTING_ORDER_POSITIONING_ENDPOINT           = "result/positioning";
        /// <summary>
        /// Ends with the tightenSheet query key, so the caller's integer is appended directly as
        /// its value.
        /// </summary>
        private const string NESTING_ORDER_CUTTING_PLAN_RESULT_ENDPOINT   = "result/cuttingplan?tightenSheet=";
        # endregion
        
        # region States
        private const string OPTIMIZATION_STATE_PENDING = "pending";
        private const string OPTIMIZATION_STATE_PROCESSING = "processing";
        private const string OPTIMIZATION_STATE_FAILED = "failed";
        private const string OPTIMIZATION_STATE_SUCCESS = "success";
        # endregion

        # region Constructor
        public RegularNestingNestingApiAdapter(string authToken) : base(authToken) {}
        # endregion

        /// <summary>
        /// Posts the whole order as JSON. PostRequest throws on failure, and the success body is a
        /// JSON string with the new order id.
        /// </summary>
        public async Task<Guid> CreateNestingOrder(NestingOrder order)
        {
            var body = new StringContent(JsonConvert.SerializeObject(order), Encoding.UTF8, "application/json");
            return Guid.Parse(JsonConvert.DeserializeObject<string>(await PostRequest(NESTING_ORDER_ENDPOINT, body)));
        }

        /// <summary>
        /// After polling, only failed is rejected. Any other state that ends the loop, such as
        /// success or an unrecognised value, goes on to request the positioning result.
        /// </summary>
        public async Task<Positioning> GetPositioningForNestingOrder(Guid nestingOrderId)
        {
            var state = OPTIMIZATION_STATE_PENDING;
            while (state == OPTIMIZATION_STATE_PENDING || state == OPTIMIZATION_STATE_PROCESSING)
            {
                var result = await GetRequest(NESTING_ORDER_ENDPOINT + $"/{nestingOrderId}");
                // GetRequest returns null on an HTTP error; an empty text deserializes to null.
                var nestingOrder = JsonConvert.DeserializeObject<GetNestingOrderResponseDto>(result ?? "");
                if (nestingOrder == null)
                {
                    throw new NestingApiException();
                }
                state = nestingOrder.State;
                // This class declares no delay of its own, so this is the base 1000 ms, and it
                // also runs after the final poll.
                System.Threading.Thread.Sleep(REQUEST_POLLING_DELAY);
            }

            if (state == OPTIMIZATION_STATE_FAILED)
            {
                throw new NestingApiException("Nesting did not succeed.");
            }

            var positioningUrl = NESTING_ORDER_ENDPOINT + $"/{nestingOrderId}/{NESTING_ORDER_POSITIONING_ENDPOINT}";
            var positioning = JsonConvert.DeserializeObject<Positioning>(await GetRequest(positioningUrl) ?? "");
            if (positioning == null)
            {
                throw new NestingApiException("Could not parse server response.");
            }
            
            return positioning;
        }

        /// <summary>
        /// Polls the same way as GetPositioningForNestingOrder, then asks for the cutting plan with
        /// sheetShrinking as the tightenSheet value: sheetShrinking 5 gives
        /// NestingOrder/{id}/result/cuttingplan?tightenSheet=5. The body is a JSON string holding a
        /// Guid, and text that is not a valid Guid makes the Guid constructor throw
        /// FormatException.
        /// </summary>
        public async Task<Guid> GetCuttingPlanIdForNestingOrder(Guid nestingOrderId, int sheetShrinking)
        {
            var state = OPTIMIZATION_STATE_PENDING;
            while (state == OPTIMIZATION_STATE_PENDING || state == OPTIMIZATION_STATE_PROCESSING)
            {
                var result = await GetRequest(NESTING_ORDER_ENDPOINT + $"/{nestingOrderId}");
                // GetRequest returns null on an HTTP error; an empty text deserializes to null.
                var nestingOrder = JsonConvert.DeserializeObject<GetNestingOrderResponseDto>(result ?? "");
                if (nestingOrder == null)
                {
                    throw new NestingApiException();
                }
                state = nestingOrder.State;
                System.Threading.Thread.Sleep(REQUEST_POLLING_DELAY);
            }

            if (state == OPTIMIZATION_STATE_FAILED)
            {
                throw new NestingApiException("Nesting did not succeed.");
            }

            var cuttingPlanUrl = NESTING_ORDER_ENDPOINT + $"/{nestingOrderId}/" + NESTING_ORDER_CUTTING_PLAN_RESULT_ENDPOINT + sheetShrinking.ToString();
            string cuttingPlanResponse = JsonConvert.DeserializeObject<string>(await GetRequest(cuttingPlanUrl) ?? "");
            if (cuttingPlanResponse == null) 
            {
                throw new NestingApiException("Could not parse server response.");
            }
            
            return new Guid(cuttingPlanResponse);
        }
    }
    
    /*
     * Data Model
     */
    public class NestingOrder
    {
        [JsonProperty("sheet")]
        public Sheet Sheet { get; set; }

        [JsonProperty("parts")]
        public List<Part> Parts { get; set; }

        [JsonProperty("params")]
        public NestingParamsDto Parameters { get; set; }
        
        [JsonProperty("clientPlatformVersion")]
        public string ClientPlatformVersion { get; set; }
    }

    public class Sheet
    {
        [JsonProperty("outline")]
        public string Outline { get; set; }
    }

    public class Part
    {
        [JsonProperty("scopeId")]
        public string ScopeId { get; set; }

        [JsonProperty("geometry")]
        public PartGeometry Geometry { get; set; }
    }

    public class PartGeometry
    {
        [JsonProperty("outline")]
        public string Outline { get; set; }

        /// <summary>
        /// Starts as an empty list, so a part without holes serializes as an empty array rather
        /// than null, unless the property is set to null.
        /// </summary>
        [JsonProperty("holes")]
        public List<string> Holes { get; set; } = new List<string>();
    }

    public class Positioning
    {
        [JsonProperty("partPositioning")]
        public List<PartPositioning> PartPositionings { get; set; }
    }

    public class PartPositioning
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        
        [JsonProperty("transformation")]
        public PartTransformation Transformation { get; set; }
    }

    /// <summary>
    /// Neither property has a JsonProperty name, so the JSON fields must match Translation and
    /// Rotation under Newtonsoft's default name matching.
    /// </summary>
    public class PartTransformation
    {
        public Vector Translation { get; set; }

        public float Rotation { get; set; }
    }

    public class Vector
    {
        [JsonProperty("x")]
        public float X { get; set; }
        
        [JsonProperty("y")]
        public float Y { get; set; }
    }
    
    /// <summary>
    /// Resends the request while the response is 202 Accepted, waiting DELAY ms after each such
    /// answer, for at most MAX_RETRIES sends. After ten 202 answers, meaning ten sends and ten
    /// waits of about 10 seconds in all, the last response is returned. Because 202 counts as a
    /// success status, the adapter methods then read it as a success body.
    /// </summary>
    public class PollingHandler : DelegatingHandler
    {
        private const int MAX_RETRIES = 10;
        private const int DELAY = 1000;

        public PollingHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            for (int i = 0; i < MAX_RETRIES; i++)
            {
                response = base.SendAsync(request, cancellationToken).Result;

                if (response.StatusCode != System.Net.HttpStatusCode.Accepted)
                {
                    break;
                }
                Task.Delay(DELAY, cancellationToken).Wait();
            }

            return Task.FromResult(response);
        }
    }
    
    public class NestingParamsDto
    {
        public NestingParamsDto()
        {
        }

        public NestingParamsDto(float? minimumPartSpacing, float? minimumSheetPadding, int? rotationsCount)
        {
            MinimumPartSpacing = minimumPartSpacing;
            MinimumSheetPadding = minimumSheetPadding;
            RotationsCount = rotationsCount;
        }

        [JsonProperty("minimumPartSpacing")]
        public float? MinimumPartSpacing { get; set; }
        
        [JsonProperty("minimumSheetPadding")]
        public float? MinimumSheetPadding { get; set; }
        
        /// <summary>
        /// The JSON name partRotationsCount differs from the property name. All three values are
        /// nullable, so any left unset go out as null.
        /// </summary>
        [JsonProperty("partRotationsCount")]
        public int? RotationsCount { get; set; }
            
    }

    /// <summary>
    /// Inherits the order fields, so the polled response also carries sheet, parts and params
    /// alongside id, state and created. Only State is read by the polling loops.
    /// </summary>
    public class GetNestingOrderResponseDto : NestingOrder
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("state")]
        public string State { get; set; }
        
        [JsonProperty("created")]
        public DateTime Created { get; set; }
    }
}

/*
 * Drives the filler-part workflow against the nesting service: an SVG cutting plan is uploaded as
 * geometry, a cutting plan is created around that geometry id, an optimization is started for the
 * plan, and its result is then fetched. Each create call returns the id the server sends back as a
 * JSON string, and that id feeds the next call, so the calls have to run in that order.
 * GetOptimizedCuttingPlanGeometry polls the optimization until it leaves the pending and
 * processing states. The geometry, stats, marketplace and filler part queries then read from the
 * ids gathered along the way, and the DTO classes below give the JSON shape of the request and
 * response bodies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Telletra.Util;
using Newtonsoft.Json;
using Svg;

namespace Telletra.Api
{
    public class FillerPartNestingNestingApiAdapter : NestingApiAdapter
    {
        # region Constants
        /// <summary>
        /// These strings are compared with == against the server's state field, so matching is
        /// exact and case-sensitive. Pending and processing keep the poll going, and only success
        /// counts as a good result.
        /// </summary>
        private const string OPTIMIZATION_STATE_PENDING = "pending";
        private const string OPTIMIZATION_STATE_PROCESSING = "processing";
        private const string OPTIMIZATION_STATE_SUCCESSFUL = "success";
        # endregion
        # region Endpoints
        /// <summary>
        /// Each endpoint is rebuilt from HOST on every access with no separator added, so HOST must
        /// end with the path separator.
        /// </summary>
        private string CUTTING_PLAN_GEOMETRY_ENDPOINT { get => HOST + "CuttingPlanGeometry";  }
        private string CUTTING_PLAN_ENDPOINT { get => HOST + "CuttingPlan"; }
        private string CUTTING_PLAN_OPTIMIZATION_ENDPOINT { get => HOST + "CuttingPlanOptimization"; }
        private string FILLER_PART_INSTANCE_ENDPOINT { get => HOST + "FillerPartInstance"; }
        #endregion

        /// <summary>
        /// This field hides the base class constant of the same name, so polling in this class
        /// waits 2000 ms, while the base value of 1000 ms applies to the other adapters.
        /// </summary>
        protected int REQUEST_POLLING_DELAY = 2000;

        public FillerPartNestingNestingApiAdapter(string authToken) : base(authToken) {}

        /// <summary>
        /// Serializes the SVG document to text and posts it as multipart form data. PostRequest
        /// throws on any failure, so Guid.Parse is reached only with a success body, which is
        /// expected to be a JSON string holding the new geometry id.
        /// </summary>
        public async Task<System.Guid?> CreateCuttingPlanGeometry(SvgDocument cuttingPlanDocument, string fileName, string clientPlatformVersion)
        {
            var formData = buildGeometryFormData(getStringForSvgDoc(cuttingPlanDocument), fileName, clientPlatformVersion);
            return Guid.Parse(JsonConvert.DeserializeObject<string>(await PostRequest(CUTTING_PLAN_GEOMETRY_ENDPOINT, formData)));
        }

        /// <summary>
        /// Builds a plan around a geometry id returned by CreateCuttingPlanGeometry; the single
        /// tool is wrapped in a one-element list because the body's tools field is an array.
        /// </summary>
        public async Task<System.Guid> CreateCuttingPlan(Guid geometryId, string name, MaterialDto material, ToolDto tool, int cutSpeed)
        {
            var request = new CuttingPlanDto()
            {
                Name = name,
                GeometryId = geometryId,
                Material = material,
                Tools = new List<ToolDto>{tool},
                CutSpeed = cutSpeed
            };
            var body = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            return Guid.Parse(JsonConvert.DeserializeObject<string>(await PostRequest(CUTTING_PLAN_ENDPOINT, body)));
        }

        /// <summary>
        /// When nestingParams is null the body still carries a params key, written as null, because
        /// the default Newtonsoft settings include null values.
        /// </summary>
        public async Task<Guid> CreateCuttingPlanOptimization(Guid cuttingPlanId, NestingParamsDto nestingParams = null)
        {
            var postBody = new PostCuttingPlanOptimizationRequestDto
            {
                CuttingPlanId = cuttingPlanId,
                Parameters = nestingParams
            };
            
            var content = new StringContent(JsonConvert.SerializeObject(postBody), Encoding.UTF8, "application/json");
            return Guid.Parse(JsonConvert.DeserializeObject<string>(await PostRequest(CUTTING_PLAN_OPTIMIZATION_ENDPOINT, content)));
        }

        /// <summary>
        /// The state enum is written by name, so Confirmed goes out as
        /// "manufacturingState":"Confirmed". PatchRequest returns null instead of throwing on an
        /// HTTP error, and that result is discarded here, so a failed update shows only in the log
        /// lines.
        /// </summary>
        public async Task UpdateCuttingPlanOptimization(Guid cuttingPlanOptimizationId, CuttingPlanOptimizationManufacturingState state)
        {
            var dto = new PatchCuttingPlanOptimizationRequestDto()
            {
                ManufacturingState = state
            };
            
            var serialized = JsonConvert.SerializeObject(dto);
            System.Console.WriteLine(cuttingPlanOptimizationId.ToString()+":"+serialized);

            var content = new StringContent(serialized, Encoding.UTF8, "application/json");

            await PatchRequest(CUTTING_PLAN_OPTIMIZATION_ENDPOINT + $"/{cuttingPlanOptimizationId}", content);
        }

        /// <summary>
        /// The loop body runs at least once and throws on a null result, so optimization is
        /// non-null after it. The delay follows every poll, including the last one, so even an
        /// optimization that is already finished returns only after one wait.
        /// </summary>
        public async Task<Guid> GetOptimizedCuttingPlanGeometry(Guid cuttingPlanOptimizationId)
        {
            var state = OPTIMIZATION_STATE_PENDING;
            GetCuttingPlanOptimizationResponseDto optimization = null;
            
            while (state == OPTIMIZATION_STATE_PENDING || state == OPTIMIZATION_STATE_PROCESSING)
            {
                var result = await GetRequest(CUTTING_PLAN_OPTIMIZATION_ENDPOINT + $"/{cuttingPlanOptimizationId}");
                // GetRequest returns null on an HTTP error, and deserialising an empty text yields
                // null, so a failed poll lands on the throw below.
                optimization = JsonConvert.DeserializeObject<GetCuttingPlanOptimizationResponseDto>(result ?? "");
                if (optimization == null)
                {
                    throw new NestingApiException();
                }
                state = optimization.State;
                System.Threading.Thread.Sleep(REQUEST_POLLING_DELAY);
            }

            // Any state other than success ends here: failed, an unrecognised value, or a null
            // state, which also stops the loop because it matches neither waiting value.
            if (state != OPTIMIZATION_STATE_SUCCESSFUL)
            {
                throw new NestingApiException("Cutting plan optimization did finish with non success state: " + state);
            }

            // A successful state without a geometry id is treated as a server error.
            if (optimization?.OptimizedGeometryId == null)
            {
                System.Console.WriteLine($"Cutting plan optimization ({cuttingPlanOptimizationId}) does not have optimized geometry assigned although state is marked as successful.");
                throw new NestingApiException();
            }

            return optimization.OptimizedGeometryId.Value;
        }

        /// <summary>
        /// Returns the raw response body, or null when the request fails, because GetRequest does
        /// not throw. The flags are interpolated with bool's ToString, so the defaults give
        /// data?complementary=True&amp;verbose=False.
        /// </summary>
        public async Task<string> GetCuttingPlanGeometryData(Guid cuttingPlanGeometryId, bool complementary = true, bool verbose = false)
        {
            return await GetRequest(
                $"{CUTTING_PLAN_GEOMETRY_ENDPOINT}/{cuttingPlanGeometryId}/" +
                $"data?complementary={complementary}&verbose={verbose}");
        }

        /// <summary>
        /// Unlike the polling methods, there is no ?? "" guard here, so a failed request passes
        /// null straight to the deserializer.
        /// </summary>
        public async Task<WasteStats> GetOriginalStats(Guid cuttingPlanId)
        {
            return JsonConvert.DeserializeObject<WasteStats>(await GetRequest(
                $"{CUTTING_PLAN_ENDPOINT}/{cuttingPlanId}/stats"));
        }

        public async Task<WasteStats> GetOptimizedStats(Guid cuttingPlanOptimizationId)
        {
            return JsonConvert.DeserializeObject<WasteStats>(await GetRequest(
                $"{CUTTING_PLAN_OPTIMIZATION_ENDPOINT}/{cuttingPlanOptimizationId}/stats"));
        }

        /// <summary>
        /// The response is a JSON string, so it is deserialized to strip the surrounding quotes and
        /// any escapes.
        /// </summary>
        public async Task<string> GetMarketplaceUrl(Guid cuttingPlanOptimizationId)
        {
            return JsonConvert.DeserializeObject<string>(await GetRequest(
                $"{CUTTING_PLAN_OPTIMIZATION_ENDPOINT}/{cuttingPlanOptimizationId}/MarketplaceURL"));
        }

        /// <summary>
        /// Lists ids for the filler part instances of the given optimization, passed as the
        /// optimizationId query parameter. A failed request, or a body that parses to null, throws.
        /// </summary>
        public async Task<IEnumerable<Guid>> GetFillerPartIds(Guid cuttingPlanOptimizationId)
        {
            var result = await GetRequest($"{FILLER_PART_INSTANCE_ENDPOINT}?optimizationId={cuttingPlanOptimizationId}");
            var fillerPartIds = JsonConvert.DeserializeObject<IEnumerable<Guid>>(result ?? "");
            if (fillerPartIds == null)
            {
                Console.WriteLine("Could not parse filler part instance list response.");
                throw new NestingApiException();
            }

            return fillerPartIds;
        }
        
        # region Utility

        /// <summary>
        /// Builds three form parts: the SVG text as a file part named data, with .svg appended to
        /// the file name (fileName "plate" gives "plate.svg"), plus plain-text name and
        /// clientPlatformVersion parts.
        /// </summary>
        private MultipartFormDataContent buildGeometryFormData(string geometryAsSvg, string fileName, string clientPlatformVersion)
        {
            return new MultipartFormDataContent{
                { new StringContent(geometryAsSvg, Encoding.UTF8, "image/svg+xml"), "data", fileName + ".svg" }, 
                { new StringContent(fileName, Encoding.UTF8, "text/plain"), "name" },
                { new StringContent(clientPlatformVersion, Encoding.UTF8, "text/plain"), "clientPlatformVersion" }
            };
        }
        
        private string getStringForSvgDoc(SvgDocument doc)
        {
            string svgString;
            // The XmlTextWriter is disposed before ToString is read, which flushes its buffered
            // output into the StringWriter. Reading the text inside the inner block could return
            // partial output.
            using (var stringWriter = new StringWriter())
            {
                using (var textWriter = new XmlTextWriter(stringWriter))
                {
                    doc.Write(textWriter);
                }
                svgString = stringWriter.ToString();
            }

            return svgString;
        }
        # endregion
    }

    public class CuttingPlanDto
    {
        [JsonProperty("geometryId")]
        public Guid GeometryId { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("material")]
        public MaterialDto Material { get; set; }
        
        [JsonProperty("tools")]
        public List<ToolDto> Tools { get; set; }
        
        [JsonProperty("cutSpeed")]
        public int CutSpeed { get; set; }
    }
    
    /// <summary>
    /// Thickness is nullable so it can be sent as null. The parameterless constructor lets
    /// Newtonsoft create instances when deserializing.
    /// </summary>
    public class MaterialDto
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("thickness")]
        public int? Thickness { get; set; }
        
        [JsonProperty("color")]
        public string Color { get; set; }

        public MaterialDto(string type, int? thickness, string color)
        {
            Type = type;
            Thickness = thickness;
            Color = color;
        }

        public MaterialDto()
        {
        }
    }

    public class ToolDto
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("size")]
        public int? Size { get; set; }

        public ToolDto(string type, int? size)
        {
            Type = type;
            Size = size;
        }

        public ToolDto()
        {
        }
    }

    public class PostCuttingPlanOptimizationRequestDto
    {
        [JsonProperty("cuttingPlanId")]
        public Guid CuttingPlanId { get; set; }
        
        [JsonProperty("params")]
        public NestingParamsDto Parameters { get; set; }
    }

    /// <summary>
    /// Response body read while polling: State drives the loop and OptimizedGeometryId is the
    /// polling result. ManufacturingState comes back as a plain string, not as the enum.
    /// </summary>
    public class GetCuttingPlanOptimizationResponseDto
    {
        public GetCuttingPlanOptimizationResponseDto(Guid id, DateTime created, Guid cuttingPlanId, Guid? optimizedGeometryId, string state, string manufacturingState)
        {
            Id = id;
            Created = created;
            CuttingPlanId = cuttingPlanId;
            OptimizedGeometryId = optimizedGeometryId;
            State = state;
            ManufacturingState = manufacturingState;
        }

        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("created")]
        public DateTime Created { get; set; }
        
        [JsonProperty("cuttingPlanId")]
        public Guid CuttingPlanId { get; set; }
        
        [JsonProperty("optimizedGeometryId")]
        public Guid? OptimizedGeometryId { get; set; }
        
        [JsonProperty("state")]
        public string State { get; set; }
        
        [JsonProperty("manufacturingState")]
        public string ManufacturingState { get; set; }
    }

    public class GetFillerPartInstanceResponseDto
    {
        public GetFillerPartInstanceResponseDto(Guid id, Guid? fillerPartId = null, Guid? cuttingPlanOptimizationId = null)
        {
            Id = id;
            FillerPartId = fillerPartId;
            CuttingPlanOptimizationId = cuttingPlanOptimizationId;
        }

        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("fillerPartId")]
        public Guid? FillerPartId { get; set; }
        
        [JsonProperty("cuttingPlanOptimizationId")]
        public Guid? CuttingPlanOptimizationId { get; set; }
    }
    
    /// <summary>
    /// Waste figures for either the original plan or an optimization. The properties carry no JSON
    /// names, so the server's field names have to match them under Newtonsoft's default name
    /// matching.
    /// </summary>
    public class WasteStats
    {
        public double OverallArea { get; set; }
        
        public double Share { get; set; }
        
        public double Weight { get; set; }
        
        public double StoredCo2 { get; set; }
        
        public double ContourLength { get; set; }
        
        public double CutDuration { get; set; }
    }

    /// <summary>
    /// When set, the converter writes the enum name instead of its number; when left null, the
    /// value is serialized as null.
    /// </summary>
    public class PatchCuttingPlanOptimizationRequestDto
    {
        [JsonProperty("manufacturingState")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public CuttingPlanOptimizationManufacturingState? ManufacturingState { get; set; }
    }
}

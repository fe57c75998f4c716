/*
 * Wraps the backend calls a cutter makes, using the GET and POST helpers and HOST from
 * NestingApiAdapter. GetCutterId resolves the caller's own cutter id, and that id is then built
 * into the paths for default manufacturing parameters, default nesting parameters and user message
 * requests. A reply that cannot be deserialized raises NestingApiException, except in RedeemCode.
 * RedeemCode turns every outcome into a status code instead.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rhino;

namespace Telletra.Api;

public class CutterNestingApiAdapter : NestingApiAdapter
{
    /// <summary>
    /// These endpoints are properties rather than constants, so they are rebuilt from HOST on each
    /// use.
    /// </summary>
    private string CUTTER_ENDPOINT => HOST + "Cutter";
    private string CUTTER_BUYER_CONNECTION_ENDPOINT => HOST + "CutterBuyerConnection";

    private const string MANUFACTURING_PARAMS_ENDPOINT = "manufacturingParams";
    private const string NESTING_PARAMS_ENDPOINT = "nestingParams";
    private const string USER_MESSAGE_ENDPOINT = "requestUserMessage";

    public CutterNestingApiAdapter(string authToken) : base(authToken)
    {
    }

    public async Task<Guid> GetCutterId()
    {
        string endpoint = CUTTER_ENDPOINT + "?ownIdOnly=true";
        // The reply is a JSON array of id strings. With several ids only the first is used, and an
        // id that is not in GUID form makes the Guid constructor throw.
        var cutterIdsJson = await GetRequest(endpoint, false);
        // A null reply becomes empty text, which deserializes to null and so reaches the exception
        // below.
        var cutterIds = JsonConvert.DeserializeObject<string[]>(cutterIdsJson ?? "");
        if (cutterIds == null || cutterIds.Length == 0)
        {
            throw new NestingApiException("Could not parse server response.");
        }
        return new Guid(cutterIds[0]);
    }

    public async Task<ManufacturingParamsDto> GetDefaultManufacturingParams(Guid cutterId)
    {
        // The resulting path has the form Cutter/{cutterId}/manufacturingParams, with the GUID in
        // its default hyphenated format.
        string endpoint = CUTTER_ENDPOINT + $"/{cutterId}/" + MANUFACTURING_PARAMS_ENDPOINT;
        var manufactureParamsJson = await GetRequest(endpoint, false);
        var manufactureParams = JsonConvert.DeserializeObject<ManufacturingParamsDto>(manufactureParamsJson ?? "");
        if (manufactureParams == null)
        {
            throw new NestingApiException("Could not parse server response.");
        }
        return manufactureParams;
    }

    public async Task<NestingParamsDto> GetDefaultNestingParams(Guid cutterId)
    {
        string endpoint = CUTTER_ENDPOINT + $"/{cutterId}/" + NESTING_PARAMS_ENDPOINT;
        var nestingParamsJson = await GetRequest(endpoint, false);
        var nestingParams = JsonConvert.DeserializeObject<NestingParamsDto>(nestingParamsJson ?? "");
        if (nestingParams == null)
        {
            throw new NestingApiException("Could not parse server response.");
        }
        return nestingParams;
    }

    public async Task<HttpResponseMessage> RedeemCode(string code)
    {
        // The invite code is escaped so that characters such as & or spaces stay inside the query
        // value; a null code is sent as an empty value.
        string endpoint = CUTTER_BUYER_CONNECTION_ENDPOINT + "?inviteCode=" + Uri.EscapeDataString(code ?? "");
        // The POST carries only an empty JSON body; the invite code travels in the query string.
        StringContent content = new StringContent("", Encoding.UTF8, "application/json");

        try
        {
            // This is a two-step exchange: the POST returns the new connection id as a JSON
            // string, and a GET on that id then fetches the buyer to report.
            var connectionIdJson = await PostRequest(endpoint, content);
            var connectionId = JsonConvert.DeserializeObject<string>(connectionIdJson);

            endpoint = CUTTER_BUYER_CONNECTION_ENDPOINT + "/" + connectionId;
            var connectionResponseJson = await GetRequest(endpoint, false);
            var connectionResponse = JsonConvert.DeserializeObject<CutterBuyerConnectionDto>(connectionResponseJson);
            RhinoApp.WriteLine("Successfully connected to " + connectionResponse.BuyerIdentifier);

            // The OK response is built locally and carries no content from the server.
            return new HttpResponseMessage
            {
                StatusCode = System.Net.HttpStatusCode.OK
            };
        }
        catch (Exception _)
        {
            // Any failure in the try block, whether network, parsing or a null connection, ends
            // here as the same GatewayTimeout status.
            return new HttpResponseMessage
            {
                StatusCode = System.Net.HttpStatusCode.GatewayTimeout
            };
        }
    }

    public async Task<Guid?> RequestUserMessage(Guid cutterId)
    {
        string endpoint = CUTTER_ENDPOINT + $"/{cutterId}/" + USER_MESSAGE_ENDPOINT;
        // The POST is sent with no content. An empty or null reply yields null rather than an
        // exception.
        var response = await PostRequest(endpoint, null);
        if (string.IsNullOrEmpty(response))
        {
            return null;
        }
        // The reply is a JSON string holding the request id.
        var requestId = JsonConvert.DeserializeObject<string>(response);
        if (requestId == null)
        {
            throw new NestingApiException("Could not parse server response.");
        }
        return new Guid(requestId);
    }
}

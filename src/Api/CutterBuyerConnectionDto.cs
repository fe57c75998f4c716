/*
 * Carries the buyer identifier that a cutter-buyer connection reply holds in the JSON field
 * "buyerIdentifier".
 */
using Newtonsoft.Json;

namespace Telletra.Api;

public class CutterBuyerConnectionDto
{
    public CutterBuyerConnectionDto()
    {
    }

    public CutterBuyerConnectionDto(string buyerIdentifier)
    {
        BuyerIdentifier = buyerIdentifier;
    }

    [JsonProperty("buyerIdentifier")]
    public string BuyerIdentifier { get; set; }
}

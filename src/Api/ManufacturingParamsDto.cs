/*
 * Holds a cutter's default manufacturing settings as read from JSON: one material, a list of tools
 * and an optional cut speed.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telletra.Api;

public class ManufacturingParamsDto
{
    public ManufacturingParamsDto()
    {
    }

    public ManufacturingParamsDto(MaterialDto material, List<ToolDto> tools, int? cutSpeed)
    {
        Material = material;
        Tools = tools;
        CutSpeed = cutSpeed;
    }

    [JsonProperty("material")]
    public MaterialDto Material { get; set; }

    [JsonProperty("tools")]
    public List<ToolDto> Tools { get; set; }

    /// <summary>
    /// The speed is nullable, so a missing field stays null rather than becoming 0.
    /// </summary>
    [JsonProperty("cutSpeed")]
    public int? CutSpeed { get; set; }
}

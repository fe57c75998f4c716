/*
 * Groups four settable boolean flags with no logic of their own; each starts false until a caller
 * sets it.
 */
using System;

namespace Telletra.Commands
{
    public class RegularNestingOptions
    {
        public Boolean CopyParts { get; set; }
        public Boolean PartsFromActiveLayerOnly { get; set; }
        public Boolean CreatePartsListFile { get; set; }
        public Boolean FillerPartsOnNewLayer { get; set; }
    }
}

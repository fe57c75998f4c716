/*
 * Plain option flags for a nesting run; GetSheets reads and writes two of them.
 */
namespace Telletra.Util
{
    public class RegularNestingOptions
    {
        public bool CopyParts { get; set; }

        public bool PartsFromActiveLayerOnly { get; set; }

        public bool CreatePartsListFile { get; set; }

        public bool FillerPartsOnNewLayer { get; set; }
    }
}

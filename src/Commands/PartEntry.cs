namespace Telletra.Commands
{
    /// <summary>
    /// One filler part id with how many of it are used.
    /// </summary>
    public class PartEntry
    {
        public string FillerPartId { get; set; }
        public int Count { get; set; }
    }
}

namespace Telletra.Util
{
    /// <summary>
    /// Why a nesting run failed; each kind is shown to the user differently.
    /// </summary>
    public enum ErrorType
    {
        Other,
        PaymentRequired,
        UpdateRequired,
        TemporaryNestingLimitReached
    }
}

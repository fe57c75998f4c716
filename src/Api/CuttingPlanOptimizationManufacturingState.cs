/*
 * Manufacturing states sent by name when patching a cutting plan optimization.
 */
namespace Telletra.Api
{
    public enum CuttingPlanOptimizationManufacturingState
    {
        Draft, Confirmed, Cancelled
    }
}

/*
 * Holds the outcome of a nesting run: a success flag, the cutting-plan ids on success and an error
 * on failure. An unsuccessful result built from the flag alone gets ErrorType.Other with an empty
 * message, while a successful one leaves Error null.
 */
using System;

namespace Telletra.Util
{
    public class NestingResult
    {
        public bool Success { get; set; }
        public Guid? CuttingPlanId { get; set; }
        public Guid? CuttingPlanOptimizationId { get; set; }
        public NestingError Error { get; set; }

        public NestingResult(bool success, Guid? cuttingPlanId = null, Guid? cuttingPlanOptimizationId = null)
        {
            Success = success;
            CuttingPlanId = cuttingPlanId;
            CuttingPlanOptimizationId = cuttingPlanOptimizationId;

            if (!success)
            {
                Error = new NestingError(ErrorType.Other, "");
            }
        }
        
        /// <summary>
        /// Used for service refusals that carry a specific type; both ids stay null.
        /// </summary>
        public NestingResult(NestingError error)
        {
            Success = false;
            Error = error;
        }
    }

    public class NestingError
    {
        public NestingError(ErrorType type, string message)
        {
            Type = type;
            Message = message;
        }

        public ErrorType Type { get; set; }
        public string Message { get; set; }
    }
}

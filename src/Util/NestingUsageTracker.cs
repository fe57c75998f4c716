/*
 * Counts nestings under one integer key in the plugin's persisted settings, defaulting to 0, and
 * derives the remaining allowance from a fixed limit of five.
 */
using Rhino;

namespace Telletra.Util
{
    public class NestingUsageTracker
    {
        private const string NESTING_COUNT_KEY = "NestingCount";
        private const int DEMO_NESTING_LIMIT = 5;

        public int GetRemainingNestings()
        {
            // For example, a count of 3 leaves 2; past the limit the value goes negative, so a
            // count of 7 gives -2.
            return DEMO_NESTING_LIMIT - GetNestingCount();
        }

        public int GetNestingCount()
        {
            return RhinoPluginPlugin.Instance.Settings.GetInteger(NESTING_COUNT_KEY, 0);
        }

        public void IncreaseNestingCount()
        {
            RhinoPluginPlugin.Instance.Settings.SetInteger(NESTING_COUNT_KEY, GetNestingCount() + 1);
        }

        public void ResetNestingCount()
        {
            RhinoPluginPlugin.Instance.Settings.SetInteger(NESTING_COUNT_KEY, 0);
        }
    }
}

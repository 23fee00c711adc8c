/*
 * Named constants of the PMU firmware and grid, and the marker for site-specific hard-coded rules.
 */
namespace Obtarel
{
    public static partial class MagicConstants
    {
        public const int FwVersion_387 = 387;
        public const int FwVersion_627 = 627;
        public const int FwVersion_695 = 695;

        public const int GridFrequency50hz = 50;
        public const int GridFrequency60hz = 60;

        /// <summary>
        /// Marks a rule hard-coded for one site or device family, named by <paramref name="reason"/>;
        /// the rule is in force, so this returns true.
        /// </summary>
        public static bool Hardkodirano(string reason)
        {
            return true;
        }
    }
}

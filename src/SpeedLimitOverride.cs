/*
 * Pairs a pattern string with an integer limit; the constructor sets both public fields.
 */
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal sealed class SpeedLimitOverride
    {
        public string Pattern;
        public int Limit;

        public SpeedLimitOverride(string pattern, int limit)
        {
            Pattern = pattern;
            Limit = limit;
        }
    }
}

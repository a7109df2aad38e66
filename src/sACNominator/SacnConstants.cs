/*
 * Holds the sACN port and the limits on universe numbers as compile-time constants.
 */
namespace sACNominator
{
    public static class SacnConstants
    {
        public const int SacnPort = 5568;
        public const int MonitoredUniverseCount = 16;
        public const int MinUniverse = 1;
        public const int MaxUniverse = 63999;
        /// <summary>
        /// E.g. 63999 - 16 + 1 = 63984, so universes 63984 to 63999 still fit.
        /// </summary>
        public const int MaxStartingUniverse = MaxUniverse - MonitoredUniverseCount + 1;
    }
}

/*
 * Three diff engine levels numbered 0 to 2, FastImperfect through SlowPerfect.
 */
namespace DifferenceEngine
{
    public enum DiffEngineLevel
    {
        FastImperfect = 0,
        Medium,
        SlowPerfect,
    }
}

/*
 * Four span states numbered 0 to 3, with NoChange as the zero default.
 */
namespace DifferenceEngine
{
    public enum DiffResultSpanStatus
    {
        NoChange = 0,
        Replace,
        DeleteSource,
        AddDestination,
    }
}

/*
 * Internal match states with the values 1, -1 and -2, so a default of 0 names none of them.
 */
namespace DifferenceEngine
{
	internal enum DiffStatus
	{
		Matched = 1,
		NoMatch = -1,
		Unknown = -2,
	}
}

using System;
using System.Collections;

namespace DifferenceEngine
{
	/// <summary>
	/// Compares a source and a destination list item by item, through CompareTo, and reports in
	/// order the spans that stayed, were replaced, were deleted from the source or were added to
	/// the destination.
	/// </summary>
	public class DiffEngine
	{
		IDiffList _source;
		IDiffList _dest;
		DiffEngineLevel _level;
		// For each destination item: Unknown until the engine has looked at it, then Matched (with
		// the source item it matched in _destMatch) or NoMatch.
		DiffStatus[] _destStatus;
		int[] _destMatch;

		/// <summary>
		/// Runs the diff and returns its DiffResultSpans, which together cover every source and
		/// every destination item once, in order. SlowPerfect matches a longest common subsequence;
		/// Medium and FastImperfect match runs of equal items and may match fewer.
		/// </summary>
		public ArrayList ProcessDiff(IDiffList source, IDiffList destination, DiffEngineLevel level)
		{
			_source = source;
			_dest = destination;
			_level = level;
			_destStatus = new DiffStatus[_dest.Count()];
			_destMatch = new int[_dest.Count()];
			for (int i = 0; i < _destStatus.Length; i++)
			{
				_destStatus[i] = DiffStatus.Unknown;
			}

			if (level == DiffEngineLevel.SlowPerfect)
			{
				matchCommonSubsequence();
			}
			else
			{
				matchRuns(0, _dest.Count() - 1, 0, _source.Count() - 1);
			}
			return report();
		}

		bool equal(int destIndex, int sourceIndex)
		{
			return _dest.GetByIndex(destIndex).CompareTo(_source.GetByIndex(sourceIndex)) == 0;
		}

		void match(int destIndex, int sourceIndex)
		{
			_destStatus[destIndex] = DiffStatus.Matched;
			_destMatch[destIndex] = sourceIndex;
		}

		/// <summary>
		/// Matches a run of equal items in the two ranges, then does the same on each side of it.
		/// Medium looks for the longest run; FastImperfect takes the longest run that starts at the
		/// first destination item that has a match.
		/// </summary>
		void matchRuns(int destStart, int destEnd, int sourceStart, int sourceEnd)
		{
			int bestDest = -1;
			int bestSource = -1;
			int bestLength = 0;
			for (int d = destStart; d <= destEnd && destEnd - d + 1 > bestLength; d++)
			{
				for (int s = sourceStart; s <= sourceEnd && sourceEnd - s + 1 > bestLength; s++)
				{
					int length = 0;
					while (d + length <= destEnd && s + length <= sourceEnd && equal(d + length, s + length))
					{
						length++;
					}
					if (length > bestLength)
					{
						bestDest = d;
						bestSource = s;
						bestLength = length;
					}
				}
				if (bestLength > 0 && _level == DiffEngineLevel.FastImperfect)
				{
					break;
				}
			}

			if (bestLength == 0)
			{
				for (int d = destStart; d <= destEnd; d++)
				{
					_destStatus[d] = DiffStatus.NoMatch;
				}
				return;
			}
			for (int i = 0; i < bestLength; i++)
			{
				match(bestDest + i, bestSource + i);
			}
			matchRuns(destStart, bestDest - 1, sourceStart, bestSource - 1);
			matchRuns(bestDest + bestLength, destEnd, bestSource + bestLength, sourceEnd);
		}

		/// <summary>
		/// Longest common subsequence by dynamic programming over every pair of items.
		/// </summary>
		void matchCommonSubsequence()
		{
			int destCount = _dest.Count();
			int sourceCount = _source.Count();
			// lengths[d, s] is the length of a longest common subsequence of the items from d and
			// from s on.
			int[,] lengths = new int[destCount + 1, sourceCount + 1];
			for (int d = destCount - 1; d >= 0; d--)
			{
				for (int s = sourceCount - 1; s >= 0; s--)
				{
					lengths[d, s] = equal(d, s) ? lengths[d + 1, s + 1] + 1 : Math.Max(lengths[d + 1, s], lengths[d, s + 1]);
				}
			}

			int dest = 0;
			int source = 0;
			while (dest < destCount)
			{
				if (source < sourceCount && equal(dest, source))
				{
					match(dest++, source++);
				}
				else if (source == sourceCount || lengths[dest + 1, source] >= lengths[dest, source + 1])
				{
					_destStatus[dest++] = DiffStatus.NoMatch;
				}
				else
				{
					source++;
				}
			}
		}

		/// <summary>
		/// Between two matched runs, the unmatched items of both sides are paired as Replace, and
		/// what one side has over is DeleteSource or AddDestination.
		/// </summary>
		ArrayList report()
		{
			ArrayList spans = new ArrayList();
			int destCount = _dest.Count();
			int sourceCount = _source.Count();
			int dest = 0;
			int source = 0;
			while (dest < destCount || source < sourceCount)
			{
				int nextDest = dest;
				while (nextDest < destCount && _destStatus[nextDest] != DiffStatus.Matched)
				{
					nextDest++;
				}
				int nextSource = nextDest < destCount ? _destMatch[nextDest] : sourceCount;
				int replaced = Math.Min(nextDest - dest, nextSource - source);
				addSpan(spans, DiffResultSpanStatus.Replace, dest, source, replaced);
				addSpan(spans, DiffResultSpanStatus.DeleteSource, -1, source + replaced, nextSource - source - replaced);
				addSpan(spans, DiffResultSpanStatus.AddDestination, dest + replaced, -1, nextDest - dest - replaced);

				int length = 0;
				while (nextDest + length < destCount && _destStatus[nextDest + length] == DiffStatus.Matched
					&& _destMatch[nextDest + length] == nextSource + length)
				{
					length++;
				}
				addSpan(spans, DiffResultSpanStatus.NoChange, nextDest, nextSource, length);
				dest = nextDest + length;
				source = nextSource + length;
			}
			return spans;
		}

		void addSpan(ArrayList spans, DiffResultSpanStatus status, int destIndex, int sourceIndex, int length)
		{
			if (length > 0)
			{
				spans.Add(new DiffResultSpan(status, destIndex, sourceIndex, length));
			}
		}
	}
}

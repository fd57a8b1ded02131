using System;

namespace DifferenceEngine
{
	/// <summary>
	///This object represents text lines for files and string comparisons.
	/// </summary>
	public class TextLine : IComparable
	{
		/// <summary>
		/// Tabs become four spaces for display, but the hash is taken from the raw line.
		/// </summary>
		public string Line;
		public int _hash;

		public TextLine(string str)
		{
			Line = str.Replace("\t", "    ");
			_hash = str.GetHashCode();
		}

		/// <summary>
		/// Lines are compared by string hash only, so two different lines with the same hash count
		/// as equal.
		/// </summary>
		public int CompareTo(object obj)
		{
			return _hash.CompareTo(((TextLine)obj)._hash);
		}
	}
}

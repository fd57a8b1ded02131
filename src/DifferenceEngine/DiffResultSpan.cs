namespace DifferenceEngine
{
	/// <summary>
	/// One span of a diff report: Length items from SourceIndex in the source and from DestIndex in
	/// the destination. A DeleteSource span has no destination index and an AddDestination span no
	/// source index; the missing one is -1.
	/// </summary>
	public class DiffResultSpan
	{
		DiffResultSpanStatus _status;
		int _sourceIndex;
		int _destIndex;
		int _length;

		internal DiffResultSpan(DiffResultSpanStatus status, int destIndex, int sourceIndex, int length)
		{
			_status = status;
			_destIndex = destIndex;
			_sourceIndex = sourceIndex;
			_length = length;
		}

		public DiffResultSpanStatus Status
		{
			get { return _status; }
		}

		public int SourceIndex
		{
			get { return _sourceIndex; }
		}

		public int DestIndex
		{
			get { return _destIndex; }
		}

		public int Length
		{
			get { return _length; }
		}
	}
}

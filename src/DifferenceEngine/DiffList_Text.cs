using System;
using System.Collections;
using System.IO;

namespace DifferenceEngine
{
	public class DiffList_Text : IDiffList
	{
		const int MaxLineLength = 1024;
		ArrayList _lines;
		
		public DiffList_Text(string text)
		{
			_lines = new ArrayList();

			// Splitting on each newline character separately turns a "\r\n" pair into an extra
			// empty line.
			string[] lines = text.Split(Environment.NewLine.ToCharArray());
			foreach(string line in lines)
			{
				// Lines longer than 1024 characters throw rather than being truncated.
				if(line.Length > MaxLineLength)
				{
					throw new InvalidOperationException(
						string.Format("File contains a line greater than {0} characters.",
						MaxLineLength.ToString()));
				}
				_lines.Add(new TextLine(line));
			}
		}

		public int Count()
		{
			return _lines.Count;
		}

		public IComparable GetByIndex(int index)
		{
			return (TextLine)_lines[index];
		}
	}
}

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

			// Split on the whole newline, so where it is "\r\n" the pair ends one line and adds no
			// empty one.
			string[] lines = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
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

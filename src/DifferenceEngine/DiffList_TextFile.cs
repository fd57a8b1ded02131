using System;
using System.Collections;
using System.IO;

namespace DifferenceEngine
{
	/// <summary>
	/// Text files created with StreamReaders and with extension;
	/// this object will allow you to compare TextFiles withDiffEngine
	/// and Diff objects.
	/// </summary>
	public class DiffList_TextFile : IDiffList
	{
		const int MaxLineLength = 1024;
		ArrayList _lines;
		
		/// <summary>
		/// ReadLine removes the line terminators, so unlike DiffList_Text there are no extra empty
		/// entries.
		/// </summary>
		public DiffList_TextFile(string fileName)
		{
			_lines = new ArrayList();

			using(StreamReader sr = new StreamReader(fileName))
			{
				string line;
				while((line = sr.ReadLine())!=null)
				{
					// Any line over 1024 characters aborts loading with InvalidOperationException,
					// so a file that is only partly read is never diffed.
					if(line.Length > MaxLineLength)
					{
						throw new InvalidOperationException(
							string.Format("File contains a line greater than {0} characters.",
							MaxLineLength.ToString()));
					}
					_lines.Add(new TextLine(line));
				}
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

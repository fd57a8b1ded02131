/*
 * Checks DiffEngine's span reports on small line lists at each matching level by flattening every
 * span into its status, source index, destination index and length.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace DifferenceEngine.Tests
{
	public class DiffEngineTests
	{
		/// <summary>
		/// Joins the spans in report order into one string, so each test compares the whole report
		/// at once; -1 stands for the index a span lacks.
		/// </summary>
		static string spans(IDiffList source, IDiffList destination, DiffEngineLevel level)
		{
			ArrayList report = new DiffEngine().ProcessDiff(source, destination, level);
			string text = "";
			foreach (DiffResultSpan span in report)
			{
				text += span.Status + " " + span.SourceIndex + " " + span.DestIndex + " " + span.Length + "; ";
			}
			return text;
		}

		[Theory]
		[InlineData(DiffEngineLevel.FastImperfect)]
		[InlineData(DiffEngineLevel.Medium)]
		[InlineData(DiffEngineLevel.SlowPerfect)]
		public void ReportsChangedDeletedAndAddedLines(DiffEngineLevel level)
		{
			// b becomes x (a Replace), d is deleted and f is added; every level gives the same
			// report here.
			DiffList_Text source = new DiffList_Text("a\nb\nc\nd\ne");
			DiffList_Text destination = new DiffList_Text("a\nx\nc\ne\nf");

			Assert.Equal("NoChange 0 0 1; Replace 1 1 1; NoChange 2 2 1; DeleteSource 3 -1 1; "
				+ "NoChange 4 3 1; AddDestination -1 4 1; ", spans(source, destination, level));
			// An identical list is a single NoChange span that covers all five lines.
			Assert.Equal("NoChange 0 0 5; ", spans(source, new DiffList_Text("a\nb\nc\nd\ne"), level));
		}

		[Fact]
		public void FastImperfectMaySettleForAShorterMatch()
		{
			// The two lists hold the same two blocks in swapped order. SlowPerfect and Medium keep
			// the longer block a b c d and report x y as added and deleted. FastImperfect takes
			// the run that starts at x, the first destination line with a match, keeps only x y,
			// and so turns a b c d into a delete and an add.
			DiffList_Text source = new DiffList_Text("a\nb\nc\nd\nx\ny");
			DiffList_Text destination = new DiffList_Text("x\ny\na\nb\nc\nd");

			Assert.Equal("AddDestination -1 0 2; NoChange 0 2 4; DeleteSource 4 -1 2; ",
				spans(source, destination, DiffEngineLevel.SlowPerfect));
			Assert.Equal("AddDestination -1 0 2; NoChange 0 2 4; DeleteSource 4 -1 2; ",
				spans(source, destination, DiffEngineLevel.Medium));
			Assert.Equal("DeleteSource 0 -1 4; NoChange 4 0 2; AddDestination -1 2 4; ",
				spans(source, destination, DiffEngineLevel.FastImperfect));
		}

		[Fact]
		public void AnEmptySideIsOneAddOrDeleteSpan()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// An empty file yields no lines, and "a\nb\n" yields two, so the whole report is one
			// AddDestination or one DeleteSource span of length 2.
			File.WriteAllText(Path.Combine(dir, "empty.txt"), "");
			File.WriteAllText(Path.Combine(dir, "two.txt"), "a\nb\n");
			DiffList_TextFile empty = new DiffList_TextFile(Path.Combine(dir, "empty.txt"));
			DiffList_TextFile two = new DiffList_TextFile(Path.Combine(dir, "two.txt"));

			Assert.Equal("AddDestination -1 0 2; ", spans(empty, two, DiffEngineLevel.SlowPerfect));
			Assert.Equal("DeleteSource 0 -1 2; ", spans(two, empty, DiffEngineLevel.Medium));

			// A file with a 1025-character line is refused with InvalidOperationException as soon
			// as it is read.
			File.WriteAllText(Path.Combine(dir, "long.txt"), "a\n" + new string('x', 1025) + "\n");
			Assert.Throws<InvalidOperationException>(() => new DiffList_TextFile(Path.Combine(dir, "long.txt")));
		}
	}
}

using System.Collections.Generic;

namespace Dorranor
{
	public static class Text
	{
		/// <summary>
		/// Splits text at separator; removeEmpty drops empty terms (so several separators in a row
		/// count as one), trim trims each term first.
		/// </summary>
		public static string[] Split(string text, char separator, bool removeEmpty, bool trim)
		{
			List<string> terms = new List<string>();
			foreach (string raw in text.Split(separator))
			{
				string term = trim ? raw.Trim() : raw;
				if (!removeEmpty || term.Length > 0)
				{
					terms.Add(term);
				}
			}
			return terms.ToArray();
		}
	}
}

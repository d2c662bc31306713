/*
 * Two process-wide string-to-integer count tables, null until assigned.
 */
using System.Collections.Generic;

internal class WordCountTables
{
	internal static Dictionary<string, int> PrimaryWordCounts;

	internal static Dictionary<string, int> SecondaryWordCounts;
}

/*
 * Holds one static string-to-int dictionary, which is null until assigned.
 */
using System.Collections.Generic;

class StringTable
{
   internal static Dictionary<string, int> Entries;
}

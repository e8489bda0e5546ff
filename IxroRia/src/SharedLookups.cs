/*
 * Holds two static string-to-int dictionaries; both stay null until something assigns them.
 */
using System.Collections.Generic;

internal class SharedLookups
{
  internal static Dictionary<string, int> PrimaryMap;

  internal static Dictionary<string, int> SecondaryMap;
}

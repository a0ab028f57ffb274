/*
 * Reads required settings from a string dictionary and converts them to a string, an integer, an
 * integer within a range, or an IP address. Any missing key or unparsable value becomes an
 * ApplicationException naming the caller's type and the key.
 */
namespace AD300A
{
  using System;
  using System.Collections.Generic;
  using System.Net;

  internal class Utils
  {
  public static string GetConfigString(object caller, string key, Dictionary<string, string> dict)
    {
    // Any failure to look up the key, such as a missing key, is caught here and reported as a
    // missing configuration entry.
    try
      {
      return dict[key];
      }
    catch
      {
      throw new ApplicationException(caller.GetType().Name + ": '" + key + "' missing in configuration");
      }
    }

  public static int GetConfigInt(object caller, string key, Dictionary<string, string> dict)
    {
    var str = GetConfigString(caller, key, dict);
    try
     {
     return int.Parse(str);
     }
    catch
      {
      throw new ApplicationException(caller.GetType().Name + ": the value for '" + key + "' must be an integer");
      }
    }

  public static int GetConfigInt(object caller, string key, Dictionary<string, string> dict, int minval, int maxval)
    {
    var str = GetConfigString(caller, key, dict);
    int retVal = 0;
    var gotResult = true;
    try
      {
      retVal = int.Parse(str);
      // Bounds are inclusive: with minval 1 and maxval 10, "10" returns 10 and "11" throws.
      if (retVal < minval || retVal > maxval)
        {
        gotResult = false;
        }
      }
    catch
      {
      gotResult = false;
      }
    // A parse failure and an out-of-range value both give this same message.
    if (!gotResult)
      {
      throw new ApplicationException(string.Format("{0}: the value for {1} must be an integer in the range {2}..{3}",
          caller.GetType().Name, key, minval, maxval));
      }

    return retVal;
    }

  public static IPAddress GetConfigIpAddress(object caller, string key, Dictionary<string, string> dict)
    {
    var str = GetConfigString(caller, key, dict);
    try
      {
      return IPAddress.Parse(str);
      }
    catch
      {
      // The message says tcpAddress whatever key was asked for.
      throw new ApplicationException(caller.GetType().Name + ": invalid tcpAddress '" + str + "'");
      }
    }

}
}

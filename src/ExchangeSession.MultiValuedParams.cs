/*
 * Builds a PowerShell-style " -name value" parameter fragment from a list of values.
 */
using System;

namespace mideDor
{
  public partial class ExchangeSession : IDisposable
  {
    private string getMultiValuedParams(string name, dynamic values)
    {
      // A lone "true" or "false" (any case) for a name containing "Enabled" becomes the $true or
      // $false literal instead of a quoted string.
      if (values.Count == 1 && name.Contains("Enabled") && (values[0].ToString().Equals("false", StringComparison.OrdinalIgnoreCase) || values[0].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)))
      {
        return " -" + name + " " + (values[0].ToString().Equals("false", StringComparison.OrdinalIgnoreCase) ? "$false" : "$true");
      }
      if (values.Count == 1)
      {
        return " -" + name + " " + this.quoteString(values[0]);
      }
      // Two or more values, or none, become an @(...) array of quoteString results joined by ", ",
      // so an empty list gives " -name @()".
      string str = "@(";
      int i = 0;
      while (i < values.Count)
      {
        if (i > 0)
          str += ", ";
        str += this.quoteString(values[i]);
        i++;
      }
      str += ")";
      return " -" + name + " " + str;
    }
  }
}

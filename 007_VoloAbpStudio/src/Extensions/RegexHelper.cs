/*
 * Tells whether a string compiles as a .NET regular expression, returning false on a parse error.
 */
using System.Text.RegularExpressions;

namespace Volo.Abp.Studio.Extensions;

public static class RegexHelper
{
    public static bool IsValidPattern(string pattern)
    {
        try
        {
            _ = new Regex(pattern);
            return true;
        }
        catch (RegexParseException)
        {
            return false;
        }
    }
}

/*
 * Holds regular expressions for HTTP request URLs to ignore; the set is never null.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Volo.Abp.Studio.Solutions;

public class HttpRequestOptionsInfo
{
    public HashSet<Regex> IgnoredUrls { get; } = new();
}

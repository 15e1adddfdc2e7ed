/*
 * Strips accents in three steps. FormD splits each letter into a base and its combining marks, the
 * marks are dropped, and FormC recomposes what remains. The dotless ı has no mark to drop, so it
 * is mapped to i separately.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Volo.Abp.Studio.Helpers;

public static class StringHelper
{
    /// <summary>Drops the accents of letters, e.g. "çağrı" gives "cagri".</summary>
    public static string RemoveDiacritics(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        return new string(decomposed
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .ToArray())
            .Normalize(NormalizationForm.FormC)
            .Replace('ı', 'i');
    }
}

// Stands in for the framework's string extension methods. They sit in namespace Volo.Abp, which the
// callers' enclosing namespaces reach before any using (so NUglify.Helpers' IsNullOrWhiteSpace doesn't clash).
using System.Text;
using System.Text.RegularExpressions;

namespace Volo.Abp;

public static class AbpStringExtensions
{
    public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

    public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

    public static string EnsureEndsWith(this string str, char c)
    {
        return str.EndsWith(c) ? str : str + c;
    }

    public static string EnsureStartsWith(this string str, char c)
    {
        return str.StartsWith(c) ? str : c + str;
    }

    /// <summary>Removes the first of the given postfixes that the string ends with.</summary>
    public static string RemovePostFix(this string str, params string[] postFixes)
    {
        return str.RemovePostFix(StringComparison.Ordinal, postFixes);
    }

    public static string RemovePostFix(this string str, StringComparison comparisonType, params string[] postFixes)
    {
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }

        foreach (var postFix in postFixes)
        {
            if (!string.IsNullOrEmpty(postFix) && str.EndsWith(postFix, comparisonType))
            {
                return str.Substring(0, str.Length - postFix.Length);
            }
        }

        return str;
    }

    /// <summary>Removes the first of the given prefixes that the string starts with.</summary>
    public static string RemovePreFix(this string str, params string[] preFixes)
    {
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }

        foreach (var preFix in preFixes)
        {
            if (!string.IsNullOrEmpty(preFix) && str.StartsWith(preFix, StringComparison.Ordinal))
            {
                return str.Substring(preFix.Length);
            }
        }

        return str;
    }

    public static string Left(this string str, int len)
    {
        // A len longer than the string throws ArgumentOutOfRangeException from Substring here,
        // whereas the framework's version checks the length first and throws ArgumentException.
        return str.Substring(0, len);
    }

    /// <summary>Keeps the last maxLength characters.</summary>
    public static string TruncateFromBeginning(this string str, int maxLength)
    {
        return str == null || str.Length <= maxLength ? str : str.Substring(str.Length - maxLength);
    }

    public static string NormalizeLineEndings(this string str)
    {
        return str.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
    }

    public static string[] SplitToLines(this string str)
    {
        // Splits on any of \r\n, \r and \n, whereas the framework's version splits only on
        // Environment.NewLine; on Linux "a\r\nb" gives "a" and "b" here but "a\r" and "b" there.
        return str.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
    }

    /// <summary>"HelloWorld" -> "helloWorld"; an all-upper string is lowered.</summary>
    public static string ToCamelCase(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            return str;
        }

        if (str.Length == 1)
        {
            return str.ToLowerInvariant();
        }

        return char.ToLowerInvariant(str[0]) + str.Substring(1);
    }

    /// <summary>"HelloWorld" -> "hello_world".</summary>
    public static string ToSnakeCase(this string str)
    {
        return SplitWords(str, '_');
    }

    /// <summary>"HelloWorld" -> "hello-world".</summary>
    public static string ToKebabCase(this string str)
    {
        return SplitWords(str, '-');
    }

    private static string SplitWords(string str, char separator)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            return str;
        }

        var builder = new StringBuilder();
        for (var i = 0; i < str.Length; i++)
        {
            var c = str[i];
            if (char.IsUpper(c) && i > 0 && builder.Length > 0 && builder[^1] != separator &&
                (char.IsLower(str[i - 1]) || char.IsDigit(str[i - 1]) || (i + 1 < str.Length && char.IsLower(str[i + 1]))))
            {
                builder.Append(separator);
            }

            builder.Append(c is ' ' or '_' or '-' ? separator : char.ToLowerInvariant(c));
        }

        return Regex.Replace(builder.ToString(), Regex.Escape(separator.ToString()) + "+", separator.ToString());
    }
}

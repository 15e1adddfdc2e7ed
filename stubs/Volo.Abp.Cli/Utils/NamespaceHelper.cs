// Stands in for the command-line host's name helpers (namespace Volo.Abp.Cli.Utils): turning a typed
// name into a namespace-like name, and checking a project name.
using System.Text;

namespace Volo.Abp.Cli.Utils;

public static class NamespaceHelper
{
    /// <summary>
    /// Null for a blank value; otherwise trimmed, with outer dots dropped and every character other
    /// than a letter, digit, '_' or '.' turned into '_', e.g. "my-app" gives "my_app".
    /// </summary>
    public static string? NormalizeNamespace(this string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var sb = new StringBuilder();
        foreach (var c in value.Trim().Trim('.'))
        {
            sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '.' ? c : '_');
        }

        return sb.ToString();
    }
}

public static class ProjectNameValidator
{
    /// <summary>
    /// Throws CliUsageException unless every dot-separated part of the name is non-empty, starts with
    /// a letter or '_' and holds only letters, digits and '_', e.g. "Acme.Shop" passes and
    /// "Acme..Shop", "1Shop" or "Acme/Shop" do not.
    /// </summary>
    public static void Validate(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName))
        {
            throw new CliUsageException("Project name is missing!");
        }

        foreach (var part in projectName.Split('.'))
        {
            if (part.Length == 0 || !(char.IsLetter(part[0]) || part[0] == '_') || !part.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                throw new CliUsageException($"'{projectName}' is not a valid project name! Each part between dots must start with a letter and hold only letters, digits or '_'.");
            }
        }
    }
}

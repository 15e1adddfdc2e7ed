// Stands in for the command-line host's stream helper (namespace Volo.Abp.Cli.Utils).
using System.Text;

namespace Volo.Abp.Cli.Utils;

public static class StreamHelper
{
    /// <summary>A readable UTF-8 stream of the text, positioned at its start.</summary>
    public static Stream GenerateStreamFromString(string text)
    {
        return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }
}

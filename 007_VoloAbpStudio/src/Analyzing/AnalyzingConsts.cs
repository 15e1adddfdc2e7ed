/*
 * Holds the property names the analyzing feature uses for its option and configuration file.
 */
namespace Volo.Abp.Studio.Analyzing;

public static class AnalyzingConsts
{
    public const string AnalyzingOptionProperty = "analyze";

    public const string ConfigurationFileProperty = "configurationFile";
}

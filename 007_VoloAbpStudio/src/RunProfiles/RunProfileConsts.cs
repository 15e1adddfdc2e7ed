/*
 * Holds the file name suffix that marks run profile files.
 */
namespace Volo.Abp.Studio.RunProfiles;

public class RunProfileConsts
{
    public const string FileExtension = ".abprun.json";
}

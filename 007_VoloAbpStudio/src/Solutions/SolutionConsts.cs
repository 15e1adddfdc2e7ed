/*
 * File extensions for the .abpsln solution file and the standard .NET .sln solution file.
 */
namespace Volo.Abp.Studio.Solutions;

public static class SolutionConsts
{
    public const string FileExtension = ".abpsln";
    public const string DotnetFileExtension = ".sln";
}

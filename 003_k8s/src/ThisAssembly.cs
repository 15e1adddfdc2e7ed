/// <summary>
/// Holds build and source-control metadata for the KubernetesClient assembly as internal constants,
/// so code in the assembly can read its version, configuration and commit identity directly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.10.94.57001")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "21.0.41.53339";
    internal const string AssemblyInformationalVersion = "21.0.41+d05b908e20";
    internal const string AssemblyName = "KubernetesClient";
    internal const string AssemblyTitle = "KubernetesClient";
    /// <summary>
    /// Unlike the file version, this keeps only the major number and sets the rest to zero.
    /// </summary>
    internal const string AssemblyVersion = "21.0.0.0";
    internal const string GitCommitId = "d05b908e209ada65bdff74d69b9524794164e1c9";
    /// <summary>
    /// These are static readonly rather than const because DateTime values cannot be compile-time
    /// constants; both are built from the same tick count in UTC.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639309824570000000L, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639309824570000000L, global::System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = @"k8s";
    internal const string KubernetesSwaggerVersion = @"v1.37.0";
}

using System;
using System.Diagnostics.CodeAnalysis;
/// <summary>
/// Provides compile-time substitutions for various project-related
/// variables that are useful at runtime.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <devdoc>
    /// The Build Configuration.
    /// </devdoc>
    internal const string AssemblyConfiguration = "Release";
    /// <devdoc>
    /// The Assembly File Version.
    /// </devdoc>
    internal const string AssemblyFileVersion = "19.0.2.63804";
    /// <devdoc>
    /// The Assembly Informational Version.
    /// </devdoc>
    internal const string AssemblyInformationalVersion = "19.0.2+f93cab47eb";
    /// <devdoc>
    /// The Assembly Name.
    /// </devdoc>
    internal const string AssemblyName = "KubernetesClient.Classic";
    /// <devdoc>
    /// The Assembly Title.
    /// </devdoc>
    internal const string AssemblyTitle = AssemblyName;
    /// <devdoc>
    /// The Assembly Version.
    /// </devdoc>
    internal const string AssemblyVersion = "19.0.0.0";
    /// <devdoc>
    /// The Git Commit ID.
    /// </devdoc>
    internal const string GitCommitId = "f93cab47eb098242347d6f33752b304fd3bb9302";
    /// <devdoc>
    /// Indicates whether this build is considered a prerelease build.
    /// </devdoc>
    internal const bool IsPrerelease = false;
    /// <devdoc>
    /// Indicates whether this build is considered a public release build.
    /// </devdoc>
    internal const bool IsPublicRelease = true;
    /// <devdoc>
    /// The root namespace of this project.
    /// </devdoc>
    internal const string RootNamespace = "k8s";
    /// <summary>
    /// The Git Commit Author Date.
    /// </summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new DateTime(639067636790000000L, DateTimeKind.Utc);
    /// <summary>
    /// The Git Commit Date.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new DateTime(639067636790000000L, DateTimeKind.Utc);

    /// <summary>
    /// Version of https://github.com/kubernetes/kubernetes which sourced
    /// this version of the library.
    /// </summary>
    internal const string KubernetesSwaggerVersion = "v1.35.0";
}

/*
 * Gathers the text template keys so callers use constants instead of literal names. Nested static
 * classes group the keys. Outside Overriding, each key begins with the names of its enclosing
 * classes joined by dots; for example, Kubernetes.Proxy.ChartYaml holds
 * "Kubernetes.Proxy.Charts.Chart.yaml".
 */
namespace Volo.Abp.Studio.TextTemplates;

public static class StudioTemplateNames
{
    /// <summary>
    /// Three keys that share the Analyze.Analyze prefix: one for a project file, one for a Program
    /// and one for an app settings template.
    /// </summary>
    public static class Analyze
    {
        public const string CsProj = "Analyze.Analyze.csproj";
        public const string ProgramCs = "Analyze.Analyze.Program";
        public const string AppSettings = "Analyze.Analyze.Appsettings";
    }

    public static class Dotnet
    {
        public static class GitIgnore
        {
            public const string EmptyModule = "Dotnet.GitIgnore.EmptyModule.sln";
        }

        public static class Solution
        {
            public const string Empty = "Dotnet.Solution.Empty.sln";
        }
    }

    public static class Kubernetes
    {
        public const string Layout = "Kubernetes.Layout";

        /// <summary>
        /// Intercept and Proxy have the same shape: install and uninstall keys that end in .ps1,
        /// plus chart file keys under a Charts segment. Only the second segment of each key tells
        /// the two sets apart.
        /// </summary>
        public static class Intercept
        {
            public const string Install = "Kubernetes.Intercept.Install.ps1";
            public const string Uninstall = "Kubernetes.Intercept.Unnstall.ps1";

            public const string ValuesYaml = "Kubernetes.Intercept.Charts.Values.yaml";
            public const string ChartYaml = "Kubernetes.Intercept.Charts.Chart.yaml";
            public const string InterceptionYaml = "Kubernetes.Intercept.Charts.Interception.yaml";
            public const string InterceptionServiceYaml = "Kubernetes.Intercept.Charts.InterceptionService.yaml";
            public const string InterceptionFrpsIniYaml = "Kubernetes.Intercept.Charts.InterceptionFrpsIni.yaml";
            /// <summary>
            /// Intercept and Proxy both declare a constant named FrpcIniYaml. The values differ by
            /// prefix, so the enclosing class decides which key is meant.
            /// </summary>
            public const string FrpcIniYaml = "Kubernetes.Intercept.Charts.Frpc.frpc.ini.yaml";
        }

        public static class Proxy
        {
            public const string Install = "Kubernetes.Proxy.Install.ps1";
            public const string Uninstall = "Kubernetes.Proxy.Unnstall.ps1";

            public const string ValuesYaml = "Kubernetes.Proxy.Charts.Values.yaml";
            public const string ChartYaml = "Kubernetes.Proxy.Charts.Chart.yaml";
            public const string ProxyYaml = "Kubernetes.Proxy.Charts.Proxy.yaml";
            public const string ProxyServiceYaml = "Kubernetes.Proxy.Charts.ProxyService.yaml";
            public const string ProxyConfigmapIniYaml = "Kubernetes.Proxy.Charts.ProxyConfigmapIni.yaml";
            public const string FrpcIniYaml = "Kubernetes.Proxy.Charts.Frpc.frpc.ini.yaml";
        }
    }

    /// <summary>
    /// Unlike the other groups, these keys carry no group prefix; each is just a name ending in
    /// .csproj.
    /// </summary>
    public static class Overriding
    {
        public const string MvcPageModal = "MvcPageModal.csproj";
        public const string BlazorComponent = "BlazorComponent.csproj";
    }
}

namespace Volo.Abp.Studio;

public static class AbpStudioConsts
{
    /// <summary>Pass phrase of the encrypted values in the secrets file and the licence model file.</summary>
    public const string SecretsEncryptionKey = "AbpStudioSecrets";

    public const string WireGuardPasswordSecretKey = "WireGuardPassword";

    public const int SolutionCreationHistoryRecordLimit = 20;

    /// <summary>Folders under the temp folder that the analyser, the interception and the proxy steps work in.</summary>
    public const string TemporaryPublishFolderName = "abp-studio-publish";

    public const string TemporaryInterceptionFolderName = "abp-studio-interception";

    public const string TemporaryProxyFolderName = "abp-studio-proxy";

    /// <summary>Path parts of a local studio repository that the analyser project references.</summary>
    public const string StudioName = "studio";

    public const string CommonName = "common";

    public const string StudioIntegration = "/Volo.Abp.Studio.Integration";
}

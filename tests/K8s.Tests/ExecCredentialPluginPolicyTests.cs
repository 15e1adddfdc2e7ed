/*
 * Checks ExecCredentialPluginPolicy, which decides whether a kubeconfig exec credential plugin may
 * run. The tests cover how an allowlist is built and which entries it refuses, and how a command
 * matches an entry as written or through a PATH search. They also cover what Validate returns or
 * refuses, including environment variables such as LD_PRELOAD that change what a process loads.
 * Allows takes the PATH and a file-exists check as arguments, so most tests run on a made-up PATH
 * and file set, while the Validate tests use a real temporary file. A last test checks that
 * V1CSINodeStatus serializes its storage health as storageHealth and reads it back.
 */
using System.Text.Json;
using k8s;
using k8s.Exceptions;
using k8s.KubeConfigModels;
using k8s.Models;
using Xunit;

namespace K8s.Tests;

public class ExecCredentialPluginPolicyTests
{
    // A PATH built here and a fake file system: only /opt/b/kubectl and /opt/a/aws exist.
    private static readonly string FakePath = string.Join(Path.PathSeparator, "/opt/a", "/opt/b");
    private static bool FakeExists(string file) => file is "/opt/b/kubectl" or "/opt/a/aws";

    /// <summary>
    /// Builds an exec entry whose environment lists each name with value x, as the name/value maps
    /// of a kubeconfig env list.
    /// </summary>
    private static ExternalExecution Env(params string[] names) =>
        new() { EnvironmentVariables = names.Select(n => new Dictionary<string, string> { ["name"] = n, ["value"] = "x" }).ToList() };

    [Fact]
    public void Allowlist_BuildsFromBareNamesAndAbsolutePaths_DenyAllAndAllowAllExist()
    {
        var policy = ExecCredentialPluginPolicy.Allowlist("kubectl", "/opt/a/aws");
        // aws matches the /opt/a/aws entry: as a bare name it is looked up along the PATH, /opt/a
        // comes first, and /opt/a/aws exists.
        Assert.True(policy.Allows("aws", FakePath, FakeExists));
        // An empty allowlist is an error rather than a policy that allows nothing; DenyAll is that
        // policy.
        Assert.Throws<ArgumentException>(() => ExecCredentialPluginPolicy.Allowlist());
        Assert.False(ExecCredentialPluginPolicy.DenyAll.Allows("kubectl", FakePath, FakeExists));
#pragma warning disable CS0618
        // AllowAll is obsolete, hence the suppressed warning, and allows a command even when no
        // file exists.
        Assert.True(ExecCredentialPluginPolicy.AllowAll.Allows("anything", FakePath, _ => false));
#pragma warning restore CS0618
    }

    [Theory]
    [InlineData("")]
    [InlineData(" ")]
    [InlineData("kube*")]
    [InlineData("kube?")]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("bin/kubectl")]
    [InlineData("./kubectl")]
    [InlineData("C:tool")]
    [InlineData("kube\"ctl")]
    [InlineData("kube\nctl")]
    [InlineData("kube\rctl")]
    public void Allowlist_RefusesBadEntries(string entry)
    {
        // Each bad entry is paired with a valid one, so a single bad entry fails the whole list:
        // blank names, wildcards, . and .., paths with a relative directory part, a drive-relative
        // name, a quote and line breaks.
        Assert.Throws<ArgumentException>(() => ExecCredentialPluginPolicy.Allowlist("kubectl", entry));
    }

    [Fact]
    public void Allows_ExactEntryAndBareNameResolvingToSameFile()
    {
        // A bare entry matches the same bare command with no lookup, here with no file existing at
        // all.
        Assert.True(ExecCredentialPluginPolicy.Allowlist("kubectl").Allows("kubectl", FakePath, _ => false));
        // The absolute entry matches the bare command because kubectl is missing from /opt/a and
        // found as /opt/b/kubectl; the next line shows the reverse, a bare entry matching the
        // absolute command.
        Assert.True(ExecCredentialPluginPolicy.Allowlist("/opt/b/kubectl").Allows("kubectl", FakePath, FakeExists));
        Assert.True(ExecCredentialPluginPolicy.Allowlist("kubectl").Allows("/opt/b/kubectl", FakePath, FakeExists));
    }

    [Theory]
    [InlineData("./kubectl")]
    [InlineData("bin/kubectl")]
    [InlineData("../b/kubectl")]
    [InlineData("/opt/a/../b/../../kubectl")]
    public void Allows_RefusesRelativeAndUnrelatedPathForms(string command)
    {
        // Even with every file present these forms never match; the last one leads to /kubectl,
        // not to /opt/a/kubectl, where kubectl is found first when every file exists.
        Assert.False(ExecCredentialPluginPolicy.Allowlist("kubectl").Allows(command, FakePath, _ => true));
    }

    [Fact]
    public void Allows_RefusesWhatDoesNotResolveToAnEntry()
    {
        var policy = ExecCredentialPluginPolicy.Allowlist("/opt/b/kubectl");
        // PATH order: /opt/a/kubectl shadows the allowed /opt/b/kubectl.
        Assert.False(policy.Allows("kubectl", FakePath, f => f is "/opt/a/kubectl" or "/opt/b/kubectl"));
        // With /opt/c as the only PATH directory nothing is found, so the bare command reaches no
        // entry.
        Assert.False(policy.Allows("kubectl", "/opt/c", FakeExists));
        // Relative PATH directories are never searched.
        Assert.False(ExecCredentialPluginPolicy.Allowlist("/tmp/bin/kubectl").Allows("kubectl", "bin", _ => true));
        // A quote in the command is refused even though every file exists.
        Assert.False(policy.Allows("kube\"ctl", FakePath, _ => true));
    }

    [Fact]
    public void Validate_ReturnsResolvedFullPath()
    {
        var file = Path.GetTempFileName();
        try
        {
            var policy = ExecCredentialPluginPolicy.Allowlist(file);
            // GetTempFileName gives an existing absolute path, and Validate returns that same path
            // when the environment holds only an ordinary name.
            Assert.Equal(file, policy.Validate(file, Env("KUBE_TOKEN")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("PATH")]
    [InlineData("ld_preload")]
    [InlineData("DYLD_INSERT_LIBRARIES")]
    [InlineData("DOTNET_STARTUP_HOOKS")]
    [InlineData("DOTNET_ROOT_X64")]
    [InlineData("CORECLR_PROFILER_PATH")]
    [InlineData("NODE_OPTIONS")]
    public void Validate_RefusesDangerousEnvironment(string name)
    {
        var file = Path.GetTempFileName();
        try
        {
            var policy = ExecCredentialPluginPolicy.Allowlist(file);
            // SAFE comes first, so one listed name among harmless ones is enough to be refused;
            // ld_preload shows the name check ignores case.
            Assert.Throws<ExecCredentialPluginDeniedException>(() => policy.Validate(file, Env("SAFE", name)));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Validate_RefusesUnresolvedOrUnlistedCommand()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "kubectl");
        // The path sits in a random directory that is never created, so the listed entry does not
        // resolve and is refused; the path with 2 appended is not listed at all.
        var policy = ExecCredentialPluginPolicy.Allowlist(missing);
        Assert.Throws<ExecCredentialPluginDeniedException>(() => policy.Validate(missing, Env()));
        Assert.Throws<ExecCredentialPluginDeniedException>(() => policy.Validate(missing + "2", Env()));
    }

    [Fact]
    public void CSINodeStatus_RoundTripsStorageHealth()
    {
        var status = new V1CSINodeStatus { StorageHealth = [new V1StorageHealth { Name = "csi.a", Abnormal = true, Message = "down" }] };
        // The check on storageHealth fixes the JSON property name, and Assert.Single shows exactly
        // one item came back, which Assert.Equal compares with the original.
        var json = JsonSerializer.Serialize(status);
        Assert.Contains("\"storageHealth\":[", json);
        var back = JsonSerializer.Deserialize<V1CSINodeStatus>(json)!;
        Assert.Equal(status.StorageHealth[0], Assert.Single(back.StorageHealth));
    }
}

// Example: builds a credential-plugin allowlist from the arguments and serializes a V1CSINodeStatus.
using System.Text.Json;
using k8s;
using k8s.Models;

var entries = args.Length > 0 ? args : new[] { "kubectl", "/usr/local/bin/aws", "./kubectl" };
var accepted = new List<string>();
foreach (var entry in entries)
{
    try
    {
        // Each entry is tried on its own first, so a refused one is reported through its
        // ArgumentException without stopping the rest.
        ExecCredentialPluginPolicy.Allowlist(entry);
        accepted.Add(entry);
        Console.WriteLine($"accepted: {entry}");
    }
    catch (ArgumentException e)
    {
        Console.WriteLine($"refused:  {entry} ({e.Message})");
    }
}

if (accepted.Count > 0)
{
    // Only the entries accepted singly go into the combined allowlist.
    ExecCredentialPluginPolicy.Allowlist(accepted.ToArray());
    Console.WriteLine($"allowlist built with {accepted.Count} entries");
}

// StorageHealth is filled with a collection expression, and the status is written to the console
// as JSON.
var status = new V1CSINodeStatus { StorageHealth = [new V1StorageHealth { Name = "csi.example.com", Abnormal = false, Message = "ok" }] };
Console.WriteLine(JsonSerializer.Serialize(status));

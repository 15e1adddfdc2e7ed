/*
 * Implements the hosts file command, which has three modes checked in a fixed order: remove every
 * Studio record, remove the records of one namespace, or add records under a namespace. Each mode
 * is one call to HostsFileManager, followed by a log line naming the file it changed. A missing
 * required value raises a usage exception that carries the help text.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Cli;
using Volo.Abp.Cli.Args;
using Volo.Abp.Studio.Kubernetes.Tuneling;

namespace Volo.Abp.Studio.Cli.Commands;

/// <summary>
/// Adds or removes a tagged block of records in the hosts file. It needs the rights to write that
/// file, so it can be run elevated on its own.
/// </summary>
public class ConfigureHostsFileCommand : StudioConsoleCommandBase
{
    private readonly HostsFileManager _hostsFileManager;

    public ConfigureHostsFileCommand(HostsFileManager hostsFileManager)
    {
        _hostsFileManager = hostsFileManager;
    }

    public override async Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        // Checked before the namespace, so --remove-all needs no other option. It has only a long
        // form, and any other options given with it are ignored.
        if (commandLineArgs.Options.ContainsKey(Options.RemoveAll.Long))
        {
            await _hostsFileManager.RemoveAllRecordsFromHostsFileAsync();
            Logger.LogInformation("All ABP Studio records are removed from {Path}", _hostsFileManager.GetHostsFilePath());
            return;
        }

        var nameSpace = commandLineArgs.Options.GetOrNull(Options.Namespace.Short, Options.Namespace.Long);
        // Both remaining modes need the namespace; whitespace alone counts as missing.
        if (nameSpace.IsNullOrWhiteSpace())
        {
            throw new CliUsageException("--namespace parameter can't be empty!" + GetUsageInfo());
        }

        // Removing takes precedence over adding, so --records given together with --remove is
        // ignored.
        if (commandLineArgs.Options.ContainsKey(Options.Remove.Short) || commandLineArgs.Options.ContainsKey(Options.Remove.Long))
        {
            await _hostsFileManager.RemoveRecordsFromHostsFileAsync(nameSpace!);
            Logger.LogInformation("\"{Namespace}\" records are removed from {Path}", nameSpace, _hostsFileManager.GetHostsFilePath());
            return;
        }

        var records = commandLineArgs.Options.GetOrNull(Options.Records.Short, Options.Records.Long);
        // An empty value is refused here, but the split below can still leave zero entries, for
        // example for ";;", which then reach the manager as an empty array. Entries are not
        // trimmed, so a space after a semicolon stays in the record.
        if (records.IsNullOrWhiteSpace())
        {
            throw new CliUsageException("--records parameter can't be empty!" + GetUsageInfo());
        }

        // "127.0.0.1 a.local;127.0.0.1 b.local" gives two lines.
        await _hostsFileManager.AddRecordsToHostsFileAsync(records!.Split(';', StringSplitOptions.RemoveEmptyEntries), nameSpace!);
        Logger.LogInformation("\"{Namespace}\" records are written to {Path}", nameSpace, _hostsFileManager.GetHostsFilePath());
    }

    public override string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("");
        sb.AppendLine("  abp configure-hosts-file -ns <namespace> -r \"<ip> <host>;<ip> <host>\"");
        sb.AppendLine("  abp configure-hosts-file -ns <namespace> --remove");
        sb.AppendLine("  abp configure-hosts-file --remove-all");
        sb.AppendLine("");
        sb.AppendLine("Examples:");
        sb.AppendLine("");
        sb.AppendLine("  abp configure-hosts-file -ns mycrm -r \"127.0.0.1 mycrm-web;127.0.0.1 mycrm-auth\"");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Adds or removes ABP Studio records in the hosts file.";
    }

    public static class Options
    {
        public static class Namespace
        {
            public const string Short = "ns";
            public const string Long = "namespace";
        }

        public static class Records
        {
            public const string Short = "r";
            public const string Long = "records";
        }

        public static class Remove
        {
            public const string Short = "rm";
            public const string Long = "remove";
        }

        public static class RemoveAll
        {
            public const string Long = "remove-all";
        }
    }
}

/*
 * Drives Angular changes for a solution in two independent ways. One rewrites an environment file
 * in place with a regex. The other builds an npx call to the ABP Angular schematics that creates a
 * library, which the base class then runs and reports on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Cmd;

public class AngularSolutionManager : CommandManagerBase
{
    protected override string CommandName => "npx";

    /// <summary>
    /// Returns a new list on each call, so options one caller adds never carry into the next
    /// command.
    /// </summary>
    private List<string> BaseArgs(string schematicsCommand) => ["ng", "g", $"@abp/ng.schematics:{schematicsCommand}"];

    public async Task AdjustEnvironmentAsync(
        string path,
        [StringSyntax(StringSyntaxAttribute.Regex)] string pattern,
        MatchEvaluator evaluator,
        string environmentFileName = "environment.ts",
        CancellationToken cancellationToken = default)
    {
        if (!FileSystem.Directory.Exists(path))
        {
            return;
        }

        // Searches every subfolder and takes the first matching file the search returns; if none
        // is found the method ends without a change.
        var envFile = FileSystem.Directory.GetFiles(path, environmentFileName, System.IO.SearchOption.AllDirectories).FirstOrDefault();
        
        if (envFile == null)
        {
            return;
        }

        var content = await FileSystem.File.ReadAllTextAsync(envFile, cancellationToken);

        // Every match of pattern is replaced by what evaluator returns, and the file is written
        // back even when nothing matched.
        content = Regex.Replace(content, pattern, evaluator);

        await FileSystem.File.WriteAllTextAsync(envFile, content, cancellationToken);
    }

    public async Task<DetailedCommandResult> CreateLibraryAsync(
        string path,
        string packageName,
        bool isSecondaryEntryPoint = false,
        bool isModuleTemplate = false,
        bool overrideLib = true,
        CancellationToken cancellationToken = default)
    {
        var args = BaseArgs("create-lib");

        args.AddRange(["--package-name", packageName.ToKebabCase()]);

        args.AddRange(["--is-secondary-entrypoint", isSecondaryEntryPoint ? "true" : "false"]);

        args.AddRange(["--template-type", isModuleTemplate ? "module" : "standalone"]);

        args.AddRange(["--override", overrideLib ? "true" : "false"]);

        // With the defaults the arguments read: ng g @abp/ng.schematics:create-lib --package-name
        // <kebab name> --is-secondary-entrypoint false --template-type standalone --override true.
        var command = Create(path)
            .WithArguments(args);

        return await ExecuteAsync(command, cancellationToken);
    }
}

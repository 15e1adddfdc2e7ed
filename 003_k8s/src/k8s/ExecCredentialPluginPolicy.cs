/*
 * Decides whether a kubeconfig exec credential plugin command may run, and turns an allowed
 * command into a full executable path. A policy is built as allow-everything, deny-everything or
 * an explicit allowlist of basenames and absolute paths. Validate first rejects plugin environment
 * entries that could change how programs load or run, then calls Allows, then resolves the command
 * against the process PATH. Allows accepts an exact text match with an entry; otherwise it
 * resolves both the command and each entry to existing files and compares those paths. The class
 * keeps no mutable state, so a policy can be shared once built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using k8s.Exceptions;

namespace k8s
{
    /// <summary>
    /// Immutable policy; instances come only from the static members because the constructor is
    /// private.
    /// </summary>
    public sealed class ExecCredentialPluginPolicy
    {
        /// <summary>
        /// Gets a policy that allows any credential plugin command. Use <see cref="Allowlist"/> instead.
        /// </summary>
        [Obsolete("Use ExecCredentialPluginPolicy.Allowlist(...) to trust specific credential plugin commands.")]
        public static ExecCredentialPluginPolicy AllowAll { get; } = new ExecCredentialPluginPolicy(true, Array.Empty<string>());

        /// <summary>
        /// An empty command list makes Allows return false for every command, so Validate always
        /// throws for this policy.
        /// </summary>
        public static ExecCredentialPluginPolicy DenyAll { get; } = new ExecCredentialPluginPolicy(false, Array.Empty<string>());

        /// <summary>
        /// When set, Allows and Validate skip every check and Validate returns the command
        /// unchanged.
        /// </summary>
        private readonly bool allowAll;
        /// <summary>
        /// Allowlist entries as given, compared either as exact text or after resolution to a full
        /// path.
        /// </summary>
        private readonly string[] commands;

        private ExecCredentialPluginPolicy(bool allowAll, string[] commands)
        {
            this.allowAll = allowAll;
            this.commands = commands;
        }

        /// <summary>
        /// Builds an allowlist policy; an argument error is thrown for null, empty or malformed
        /// input rather than returning a policy that denies everything.
        /// </summary>
        public static ExecCredentialPluginPolicy Allowlist(params string[] commands)
        {
            if (commands == null)
            {
                throw new ArgumentNullException(nameof(commands));
            }

            // Copying the array means later changes to the caller's array cannot alter the policy.
            var entries = (string[])commands.Clone();
            if (entries.Length == 0)
            {
                throw new ArgumentException("Exec allowlists must contain at least one command.", nameof(commands));
            }

            foreach (var entry in entries)
            {
                // Each entry must be a bare name such as "aws" or an absolute path; relative paths
                // like "bin/aws", wildcards and "." or ".." are rejected, so an entry cannot
                // depend on the current directory.
                if (string.IsNullOrWhiteSpace(entry) ||
                    entry == "." ||
                    entry == ".." ||
                    HasInvalidCommandCharacters(entry) ||
                    entry.IndexOfAny(new[] { '*', '?' }) >= 0 ||
                    (!IsBasename(entry) && !IsAbsolutePath(entry)))
                {
                    throw new ArgumentException("Exec allowlist entries must be command basenames or absolute executable paths.", nameof(commands));
                }
            }

            return new ExecCredentialPluginPolicy(false, entries);
        }

        /// <summary>
        /// Uses the process PATH at call time, so a PATH change between calls can change the
        /// answer.
        /// </summary>
        internal bool Allows(string command)
        {
            return Allows(command, System.Environment.GetEnvironmentVariable("PATH"));
        }

        internal bool Allows(string command, string path)
        {
            return Allows(command, path, File.Exists);
        }

        /// <summary>
        /// The fileExists delegate replaces File.Exists for every existence check during
        /// resolution.
        /// </summary>
        internal bool Allows(string command, string path, Func<string, bool> fileExists)
        {
            if (allowAll)
            {
                return true;
            }

            if (commands.Length == 0 || string.IsNullOrWhiteSpace(command) || HasInvalidCommandCharacters(command))
            {
                return false;
            }

            // Exact ordinal text match succeeds without touching the file system, so "aws" matches
            // entry "aws" even when no such file exists.
            if (commands.Any(entry => string.Equals(entry, command, StringComparison.Ordinal)))
            {
                return true;
            }

            if (!TryResolveCommand(command, path, fileExists, out var resolvedCommand))
            {
                return false;
            }

            // Resolution order matters: with entry "aws", PATH "/usr/local/bin:/usr/bin" and both
            // files present, the entry resolves to "/usr/local/bin/aws", so command "/usr/bin/aws"
            // is refused while "/usr/local/bin/aws" is accepted.
            return commands.Any(entry =>
                TryResolveCommand(entry, path, fileExists, out var resolvedEntry) &&
                string.Equals(
                    resolvedEntry,
                    resolvedCommand,
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns the path the caller should run; for an allowlist policy this is always a full
        /// path to an existing file, never the raw command text.
        /// </summary>
        internal string Validate(
            string command,
            KubeConfigModels.ExternalExecution execution)
        {
            if (allowAll)
            {
                return command;
            }

            // The environment check comes first, so a dangerous variable name causes a denial even
            // when the command is allowlisted.
            if (HasDangerousEnvironmentVariable(execution.EnvironmentVariables) ||
                !Allows(command))
            {
                throw new ExecCredentialPluginDeniedException(command);
            }

            // Needed even after Allows succeeds, because an exact text match in Allows does not
            // prove the file exists; a command found nowhere on PATH is denied here.
            if (!TryResolveCommand(command, Environment.GetEnvironmentVariable("PATH"), File.Exists, out var resolvedCommand))
            {
                throw new ExecCredentialPluginDeniedException(command);
            }

            return resolvedCommand;
        }

        /// <summary>
        /// Each list item is a dictionary whose "name" key holds a variable name; a null list, null
        /// items and items without "name" are ignored.
        /// </summary>
        private static bool HasDangerousEnvironmentVariable(IList<Dictionary<string, string>> environmentVariables)
        {
            if (environmentVariables == null)
            {
                return false;
            }

            return environmentVariables.Any(variable => variable != null && variable.ContainsKey("name") && IsDangerousEnvironmentVariable(variable["name"]));
        }

        /// <summary>
        /// Matching ignores case, and prefixes such as "LD_" or "DYLD_" cover whole families, so
        /// "ld_preload" is also caught.
        /// </summary>
        private static bool IsDangerousEnvironmentVariable(string name)
        {
            return name != null &&
                   (string.Equals(name, "HOME", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PATH", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PATHEXT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "COMSPEC", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "LIBPATH", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "SHLIB_PATH", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("LD_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("DYLD_", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PYTHONPATH", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PYTHONHOME", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PYTHONSTARTUP", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PYTHONINSPECT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PERL5LIB", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PERL5OPT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "RUBYOPT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "RUBYLIB", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "NODE_OPTIONS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "NODE_PATH", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "JAVA_TOOL_OPTIONS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "_JAVA_OPTIONS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "JDK_JAVA_OPTIONS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "CLASSPATH", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("DOTNET_ROOT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "CORECLR_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("CORECLR_PROFILER", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "COR_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("COR_PROFILER", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "BASH_ENV", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("BASH_FUNC_", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "PYTHONUSERBASE", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A path-style command is approved only if one of its full-path candidates equals a
        /// full-path candidate of some entry; a basename entry contributes one candidate per rooted
        /// PATH directory, so "./aws" run from "/usr/bin" matches entry "aws" when "/usr/bin" is on
        /// PATH.
        /// </summary>
        private bool IsApprovedPathCandidate(string command, string path)
        {
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var candidate in GetCommandCandidates(command, path))
            {
                if (!TryGetFullPath(candidate, out var full))
                {
                    continue;
                }

                foreach (var entry in commands)
                {
                    foreach (var entryCandidate in GetCommandCandidates(entry, path))
                    {
                        if (TryGetFullPath(entryCandidate, out var entryFull) && string.Equals(full, entryFull, comparison))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lists possible file paths without checking that they exist; a path-style command yields
        /// itself plus each extension, and a bare name yields one path per PATH directory and
        /// extension, in PATH order.
        /// </summary>
        private static IEnumerable<string> GetCommandCandidates(string command, string path)
        {
            if (IsPathCommand(command))
            {
                foreach (var extension in GetExecutableExtensions(command))
                {
                    yield return command + extension;
                }

                yield break;
            }

            if (string.IsNullOrEmpty(path))
            {
                yield break;
            }

            foreach (var directory in path.Split(Path.PathSeparator))
            {
                // Relative PATH entries such as "." are skipped, so a bare name never resolves
                // into the current directory.
                if (string.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory))
                {
                    continue;
                }

                foreach (var extension in GetExecutableExtensions(command))
                {
                    yield return Path.Combine(directory, command + extension);
                }
            }
        }

        /// <summary>
        /// Returns the first candidate that exists as a full path; the same method resolves
        /// allowlist entries, where a path-style entry trivially passes the approval check because
        /// its candidates match its own.
        /// </summary>
        private bool TryResolveCommand(string command, string path, Func<string, bool> fileExists, out string resolvedCommand)
        {
            resolvedCommand = null;

            if (string.IsNullOrWhiteSpace(command) || HasInvalidCommandCharacters(command))
            {
                return false;
            }

            // Path-style commands must map onto an allowlist entry before the file system is
            // consulted, so an unlisted absolute path fails here even if the file exists.
            if (IsPathCommand(command) && !IsApprovedPathCandidate(command, path))
            {
                return false;
            }

            if (IsPathCommand(command))
            {
                foreach (var candidate in GetCommandCandidates(command, path))
                {
                    if (TryGetFullExistingPath(candidate, fileExists, out resolvedCommand))
                    {
                        return true;
                    }
                }

                return false;
            }

            // A bare name with no PATH has nowhere to be looked up and cannot resolve.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            foreach (var candidate in GetCommandCandidates(command, path))
            {
                if (TryGetFullExistingPath(candidate, fileExists, out resolvedCommand))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetFullExistingPath(string command, Func<string, bool> fileExists, out string resolvedCommand)
        {
            resolvedCommand = null;
            if (TryGetFullPath(command, out var full) && fileExists(full))
            {
                resolvedCommand = full;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any path GetFullPath rejects with the exceptions caught here becomes a skipped candidate
        /// instead of an error.
        /// </summary>
        private static bool TryGetFullPath(string command, out string fullPath)
        {
            fullPath = null;
            try
            {
                fullPath = Path.GetFullPath(command);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Anything rooted or containing a directory separator is treated as a path; everything
        /// else is a bare name looked up on PATH.
        /// </summary>
        private static bool IsPathCommand(string command)
        {
            return Path.IsPathRooted(command) || command.IndexOf(Path.DirectorySeparatorChar) >= 0 || command.IndexOf(Path.AltDirectorySeparatorChar) >= 0;
        }

        /// <summary>
        /// Outside Windows, or when the command already has an extension, yields only the empty
        /// string, so the command is used as written.
        /// </summary>
        private static IEnumerable<string> GetExecutableExtensions(string command)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || Path.HasExtension(command))
            {
                yield return string.Empty;
                yield break;
            }

            var pathExt = Environment.GetEnvironmentVariable("PATHEXT");
            if (string.IsNullOrEmpty(pathExt))
            {
                // Used when PATHEXT is unset or empty; on Windows "aws" then yields candidates
                // "aws.COM", "aws.EXE", "aws.BAT" and "aws.CMD" in that order.
                pathExt = ".COM;.EXE;.BAT;.CMD";
            }

            foreach (var extension in pathExt.Split(';'))
            {
                if (!string.IsNullOrEmpty(extension))
                {
                    yield return extension;
                }
            }
        }

        /// <summary>
        /// The colon is excluded too, so a drive-qualified name like "C:aws" is not accepted as a
        /// basename.
        /// </summary>
        private static bool IsBasename(string command)
        {
            return command.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':' }) < 0;
        }

        /// <summary>
        /// The quote, NUL and line-break characters are checked explicitly in addition to whatever
        /// the platform reports as invalid path characters.
        /// </summary>
        private static bool HasInvalidCommandCharacters(string command)
        {
            return command.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                   command.IndexOfAny(new[] { '"', '\0', '\r', '\n' }) >= 0;
        }

        private static bool IsAbsolutePath(string command)
        {
            if (!Path.IsPathRooted(command))
            {
                return false;
            }

            var root = Path.GetPathRoot(command);
            // On Windows only UNC roots or a drive letter followed by a separator count, so
            // "C:\tools\aws.exe" passes while "\tools\aws.exe" (root "\") and "C:tools" (root
            // "C:") are rejected.
            return !RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                   root.StartsWith("\\\\", StringComparison.Ordinal) ||
                   root.StartsWith("//", StringComparison.Ordinal) ||
                   (root.Length >= 3 && root[1] == ':' && (root[2] == '\\' || root[2] == '/'));
        }
    }
}

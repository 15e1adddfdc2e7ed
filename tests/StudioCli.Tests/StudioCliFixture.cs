using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;
using Volo.Abp;
using Volo.Abp.Studio.Cli;
using Volo.Abp.Studio.Extensions;
using Xunit;

namespace StudioCli.Tests;

/// <summary>The one application of the test run: every test class of the CLI joins this collection.</summary>
[CollectionDefinition(Name)]
public sealed class StudioCliCollection : ICollectionFixture<StudioCliFixture>
{
    public const string Name = "StudioCli";
}

/// <summary>
/// Builds the application once, as Program does, in a temp home and temp folder, with the console
/// (plain, log and Spectre output) written into one buffer.
/// </summary>
public sealed class StudioCliFixture : IDisposable
{
    private readonly StringBuilder _output = new();

    // Synchronized writers lock on themselves, so reading and clearing lock on the writer too.
    private readonly TextWriter _writer;

    public string Root { get; } = Directory.CreateTempSubdirectory("studio-cli-tests-").FullName;

    public string TempFolder => Path.Combine(Root, "tmp");

    public IAbpApplication Application { get; }

    public StudioCliFixture()
    {
        var home = Path.Combine(Root, "home");
        Directory.CreateDirectory(TempFolder);
        Directory.CreateDirectory(Path.Combine(home, ".nuget", "NuGet"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("USERPROFILE", home);
        Environment.SetEnvironmentVariable("TMPDIR", TempFolder);

        // No package source: the start-up version check fails as offline. The maker's feed that the
        // code adds by itself goes to a proxy on a closed loopback port, so it is never reached.
        File.WriteAllText(Path.Combine(home, ".nuget", "NuGet", "NuGet.Config"),
            "<configuration><packageSources><clear /></packageSources><config>" +
            "<add key=\"http_proxy\" value=\"http://127.0.0.1:9\" /><add key=\"no_proxy\" value=\"127.0.0.1,localhost\" />" +
            "</config></configuration>");
        SetExtensions("");

        _writer = TextWriter.Synchronized(new StringWriter(_output));
        Console.SetOut(_writer);
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Out = new AnsiConsoleOutput(_writer)
        });

        Application = Program.CreateApplicationAsync().GetAwaiter().GetResult();
    }

    /// <summary>The extension list the start-up extension check downloads from.</summary>
    public void SetExtensions(string extensions)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ExtensionConsts.FilePath)!);
        File.WriteAllText(ExtensionConsts.FilePath, "{ \"extensions\": [" + extensions + "] }");
    }

    public async Task RunAsync(params string[] args)
    {
        lock (_writer)
        {
            _output.Clear();
        }

        await Application.ServiceProvider.GetRequiredService<StudioCliService>().RunAsync(args);
    }

    /// <summary>For commands that work on the current folder.</summary>
    public async Task RunInAsync(string folder, params string[] args)
    {
        var current = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(folder);
        try
        {
            await RunAsync(args);
        }
        finally
        {
            Directory.SetCurrentDirectory(current);
        }
    }

    /// <summary>Log lines are written by the logger's own thread, so they are waited for.</summary>
    public async Task<string> WaitForOutputAsync(string text)
    {
        for (var i = 0; i < 200 && !Output.Contains(text); i++)
        {
            await Task.Delay(100);
        }

        return Output;
    }

    public string Output
    {
        get
        {
            lock (_writer)
            {
                return _output.ToString();
            }
        }
    }

    public void Dispose()
    {
        Application.Dispose();
        Directory.Delete(Root, true);
    }
}

// Stands in for the command-line host's "login" command (namespace Volo.Abp.Cli.Commands). The
// account server's sign-in is not rebuilt: this plain stand-in takes the user name and password and
// writes a locally made access token to CliPaths.AccessToken. It grants no licence: the licence
// check still asks IApiKeyService, which always refuses.
using System.Security.Cryptography;
using System.Text;
using Volo.Abp.Cli.Args;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Cli.Commands;

public class LoginCommand : IConsoleCommand, ITransientDependency
{
    public Task ExecuteAsync(CommandLineArgs commandLineArgs)
    {
        var userName = commandLineArgs.Target ?? Read("User name: ", hidden: false);
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new CliUsageException("User name is missing!");
        }

        var password = commandLineArgs.Options.GetOrNull("p", "password") ?? Read("Password: ", hidden: true);
        if (string.IsNullOrEmpty(password))
        {
            throw new CliUsageException("Password is missing!");
        }

        Directory.CreateDirectory(CliPaths.Root);
        File.WriteAllText(CliPaths.AccessToken, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));

        Console.WriteLine($"Successfully logged in as '{userName}'");
        return Task.CompletedTask;
    }

    public string GetUsageInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine("");
        sb.AppendLine("Usage:");
        sb.AppendLine("  abp login <username> -p <password>");
        sb.AppendLine("");
        sb.AppendLine("Options:");
        sb.AppendLine("  -p|--password <password>               (asked when not given)");
        return sb.ToString();
    }

    public static string GetShortDescription()
    {
        return "Sign in to your account.";
    }

    private static string? Read(string prompt, bool hidden)
    {
        Console.Write(prompt);
        if (!hidden || Console.IsInputRedirected)
        {
            return Console.ReadLine();
        }

        var text = new StringBuilder();
        for (var key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
        {
            if (key.Key == ConsoleKey.Backspace && text.Length > 0)
            {
                text.Length--;
            }
            else if (!char.IsControl(key.KeyChar))
            {
                text.Append(key.KeyChar);
            }
        }

        Console.WriteLine();
        return text.ToString();
    }
}

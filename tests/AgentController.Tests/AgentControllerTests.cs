using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Stubs.Platform;
using Syteto.AgentController.Business.Services.DebugMode.Interfaces;
using Syteto.AgentController.Services.Logging;
using Syteto.AgentController.Services.Logging.Interfaces;
using Xunit;

namespace AgentController.Tests;

public sealed class AgentControllerTests : IAsyncLifetime
{
    private readonly string store = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Not handed to the app here, yet the tests expect its Level to be the base level and its
    /// CurrentLevel to follow the level the running service logs at.
    /// </summary>
    private readonly EnvironmentLoggerFactory logging = EnvironmentLoggerFactory.Default();
    private PlatformStandIn platform = null!;
    private WebApplicationFactory<Syteto.AgentController.Program> app = null!;
    private HttpClient client = null!;

    public async Task InitializeAsync()
    {
        this.platform = await PlatformStandIn.StartAsync(0);
        // The platform's token URL and the storage path are the two settings the tests steer the
        // service through.
        this.app = new WebApplicationFactory<Syteto.AgentController.Program>().WithWebHostBuilder(b => b
            .UseSetting("Platform:TokenUrl", this.platform.TokenUrl).UseSetting("Storage:Path", this.store));
        this.client = this.app.CreateClient();
    }

    public async Task DisposeAsync()
    {
        await this.app.DisposeAsync();
        await this.platform.DisposeAsync();
        Directory.Delete(this.store, true);
    }

    [Fact]
    public async Task Token_ComesFromPlatform_AndIsCounted()
    {
        // Registration is an id and a secret in storage; the id has to be ac-1 because Count only
        // reads the counter series labelled with that id.
        this.Store("agent_controller_id", "ac-1");
        this.Store("agent_controller_secret", "secret");
        // Read before the call, since earlier tests are not the only source of a value; a series
        // not exported yet counts as 0.
        var before = await this.Count("success");

        var response = await this.RequestToken();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var token = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Bearer", token.GetProperty("token_type").GetString());
        Assert.NotEmpty(token.GetProperty("access_token").GetString()!);
        Assert.Equal(before + 1, await this.Count("success"));
    }

    [Fact]
    public async Task Token_ErrorPaths_PassStatusAndMessage()
    {
        // Nothing is stored yet, so this shows the missing X-Syteto-AgentProxy header is answered
        // with 400 ahead of the unregistered case.
        Assert.Equal(HttpStatusCode.BadRequest, (await this.RequestToken(header: false)).StatusCode);

        // With the header but no stored id and secret, the answer is 503 with a message saying the
        // controller is not registered.
        var unregistered = await this.RequestToken();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unregistered.StatusCode);
        Assert.Contains("not registered", await unregistered.Content.ReadAsStringAsync());

        this.Store("agent_controller_id", "ac-1");
        this.Store("agent_controller_secret", "secret");
        this.platform.ErrorStatus = HttpStatusCode.TooManyRequests;
        var before = await this.Count("failure");
        var failed = await this.RequestToken();
        Assert.Equal(HttpStatusCode.TooManyRequests, failed.StatusCode);
        var body = await failed.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("Platform answered 429.", body.GetProperty("message").GetString());
        Assert.Equal(before + 1, await this.Count("failure"));
    }

    [Fact]
    public async Task Attestation_NeedsPlatformToken_ThenDocument()
    {
        // No bearer token at all gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await this.client.GetAsync("/api/v1/attested-document/kerberos")).StatusCode);

        this.Store("agent_controller_id", "ac-1");
        this.Store("agent_controller_secret", "secret");
        var token = await (await this.RequestToken()).Content.ReadFromJsonAsync<JsonElement>();
        // The token the service handed out is the one it accepts for the attested document.
        this.client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("access_token").GetString());

        // Authenticated but with no kerberos_attestation file stored, the answer is 503 with
        // success false.
        var notReady = await this.client.GetAsync("/api/v1/attested-document/kerberos");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, notReady.StatusCode);
        Assert.False((await notReady.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // Once that file exists the endpoint returns its JSON, so the same request now gives 200
        // and the stored principal.
        this.Store("kerberos_attestation", "{\"principal\":\"host/ac-1\"}");
        var ready = await this.client.GetAsync("/api/v1/attested-document/kerberos");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        Assert.Equal("host/ac-1", (await ready.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("principal").GetString());
    }

    [Fact]
    public async Task DebugMode_RaisesLevelForItsPeriod()
    {
        var debug = this.app.Services.GetRequiredService<IDebugModeController>();
        // A zero period is refused, and at the base level no debug lines ( DBG]) appear while a
        // request is served.
        Assert.Throws<ArgumentOutOfRangeException>(() => debug.EnableDebugFor(TimeSpan.Zero));
        Assert.DoesNotContain(" DBG] ", await this.Logged());

        // Two seconds of debug mode: debug lines appear at once, and WaitUntil allows about ten
        // seconds for the period to run out before the level is checked against the base one.
        debug.EnableDebugFor(TimeSpan.FromSeconds(2));
        Assert.Contains(" DBG] ", await this.Logged());
        await WaitUntil(() => !debug.IsDebugModeEnabled);
        Assert.Equal(this.logging.Level, this.logging.CurrentLevel);

        // A repeated call replaces the period: the first, shorter one no longer ends debug mode.
        debug.EnableDebugFor(TimeSpan.FromMilliseconds(100));
        debug.EnableDebugFor(TimeSpan.FromHours(1));
        // 500 ms is well past the first 100 ms period, so the level still being Debug shows the
        // hour-long call replaced it.
        await Task.Delay(500);
        Assert.Equal(LogEventLevel.Debug, this.logging.CurrentLevel);

        ((IDisposable)debug).Dispose();
        // Disposing the controller ends debug mode at once and restores the base level, with most
        // of the hour still left.
        Assert.Equal(this.logging.Level, this.logging.CurrentLevel);
    }

    [Fact]
    public async Task RuntimeLevel_SetsAndResetsWhatIsLogged()
    {
        var runtime = this.app.Services.GetRequiredService<ILogLevelRuntimeController>();

        // At Warning the Information lines ( INF]) written while serving a request disappear;
        // ResetToBaseLevel brings them back and sets CurrentLevel to the base level.
        runtime.SetLevel(LogEventLevel.Warning);
        Assert.DoesNotContain(" INF] ", await this.Logged());

        runtime.ResetToBaseLevel();
        Assert.Equal(this.logging.Level, runtime.CurrentLevel);
        Assert.Contains(" INF] ", await this.Logged());
    }

    /// <summary>
    /// Each key is a file in the storage directory holding the value, e.g.
    /// Store("agent_controller_id", "ac-1") writes ac-1 to &lt;store&gt;/agent_controller_id.
    /// </summary>
    private void Store(string key, string value) => File.WriteAllText(Path.Combine(this.store, key), value);

    /// <summary>
    /// The header is sent by default; header: false exercises the 400 path.
    /// </summary>
    private Task<HttpResponseMessage> RequestToken(bool header = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/token");
        if (header)
        {
            request.Headers.Add("X-Syteto-AgentProxy", "proxy-1");
        }

        return this.client.SendAsync(request);
    }

    private async Task<double> Count(string result)
    {
        var metrics = await this.client.GetStringAsync("/metrics");
        // The escapes give the regex
        // selrara_proxy_token_requests_total\{AgentControllerId="ac-1",Result="success"\} (\S+),
        // which takes the sample value after the labels; the invariant culture reads a decimal
        // point the same everywhere.
        var match = Regex.Match(metrics, $"selrara_proxy_token_requests_total\\{{AgentControllerId=\"ac-1\",Result=\"{result}\"\\}} (\\S+)");
        return match.Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// What the service writes to the console while it answers one request.
    /// </summary>
    private async Task<string> Logged()
    {
        // Console.Out is swapped only for one /metrics request and put back in finally even if it
        // throws, so this captures what the service writes while serving it, provided the service
        // writes to whatever Console.Out is at that moment.
        var output = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try
        {
            await this.client.GetAsync("/metrics");
        }
        finally
        {
            Console.SetOut(output);
        }

        return captured.ToString();
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 100 ms up to 100 times, about ten seconds, then asserts the condition once
        // more so a timeout fails the test.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }
}

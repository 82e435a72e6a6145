using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Corrade.Helpers.Cryptography;
using Corrade.Commands;
using Corrade.Logging;
using Corrade.Servers.Nucleus;
using log4net;
using Xunit;

namespace Corrade.Tests;

/// <summary>
/// A running program, logged in to its own stand-in grid, with Nucleus on a loopback port: the
/// Nucleus tests call its routes with the code word of Start.Directory.
/// </summary>
public sealed class RunningNucleus : IAsyncLifetime
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly HttpClient _http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None });
    private int _nucleusPort;
    private Task<int> _run;

    public async Task InitializeAsync()
    {
        System.IO.Directory.SetCurrentDirectory(Start.Directory("secret", out _, out _, out _nucleusPort));
        _run = Program.Run(_cancellation.Token);
        Assert.True(await Start.Until(() =>
            Start.Lines("OpenMetaverseSlidingAppender").Any(l => l.Contains("Logged in Corrade Resident"))));
    }

    public async Task DisposeAsync()
    {
        _cancellation.Cancel();
        await _run;
    }

    /// <summary>
    /// Sends a request to Nucleus as the user "admin" with the given code word.
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpMethod verb, string path, string codeWord = "codeword",
        string acceptEncoding = null, HttpContent content = null, string session = null)
    {
        var request = new HttpRequestMessage(verb, $"http://127.0.0.1:{_nucleusPort}/{path}") { Content = content };
        if (codeWord is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"admin:{codeWord}")));
        if (acceptEncoding is not null)
            request.Headers.TryAddWithoutValidation("Accept-Encoding", acceptEncoding);
        if (session is not null)
            request.Headers.Add("Cookie", $"Session={session}");
        return await _http.SendAsync(request);
    }
}

[CollectionDefinition("Nucleus")]
public class NucleusCollection : ICollectionFixture<RunningNucleus>
{
}

[Collection("Nucleus")]
public class NucleusTests(RunningNucleus nucleus)
{
    [Fact]
    public async Task VersionIsTheProgramsVersion()
    {
        using var response = await nucleus.Send(HttpMethod.Get, "version");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(Constants.Corrade.CorradeVersion, await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("log/Corrade.log", "Corrade")]
    [InlineData("log/OpenMetaverse.log", "OpenMetaverse")]
    public async Task ALogRouteHoldsTheLatestLinesOfItsLog(string path, string logger)
    {
        var line = $"a line for {path}";
        LogManager.GetLogger(typeof(Program).Assembly, logger).Info(line);
        using var response = await nucleus.Send(HttpMethod.Get, path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.EndsWith(line, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GroupPermissionsListsThePermissionsTheCommandsUse()
    {
        using var response = await nucleus.Send(HttpMethod.Get, "cfg/groupPermissions");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var permissions = XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!
            .Elements("Permissions").Select(element => element.Value);
        var used = typeof(Command).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)))
            .SelectMany(type => ((Command)Activator.CreateInstance(type)).Permissions).Distinct();
        Assert.Equal(used.Order(), permissions.Order());
    }

    [Fact]
    public async Task AnUploadedConfigurationIsWrittenAndPickedUp()
    {
        var xml = (await File.ReadAllTextAsync("CorradeConfiguration.xml"))
            .Replace("<Password>mypassword</Password>", "<Password>uploadedpassword</Password>");
        const string session = "a-session";
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(session))).ToLowerInvariant();
        var body = Convert.ToBase64String(AES.Encrypt(Encoding.UTF8.GetBytes(xml), key));

        using var response = await nucleus.Send(HttpMethod.Post, "cfg/CorradeConfiguration.xml",
            content: new StringContent(body), session: session);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var (loaded, configuration) = await Serialization.CorradeConfiguration.Extensions.LoadConfigurationFile(
            "CorradeConfiguration.xml", new Log(LogManager.GetLogger(typeof(Program).Assembly, "Tests")));
        Assert.True(loaded);
        Assert.Equal("uploadedpassword", configuration.Groups.Group.Single(group => group.Name == "MyGroup").Password);
    }

    [Fact]
    public async Task AnUploadWithoutASessionIsRefused()
    {
        var before = await File.ReadAllTextAsync("CorradeConfiguration.xml");
        using var response = await nucleus.Send(HttpMethod.Post, "cfg/CorradeConfiguration.xml",
            content: new StringContent("AAAA"));
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal(before, await File.ReadAllTextAsync("CorradeConfiguration.xml"));
    }

    [Fact]
    public async Task RequestsWithoutOrWithAWrongCodeWordAreRefused()
    {
        using var anonymous = await nucleus.Send(HttpMethod.Get, "version", codeWord: null);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
        using var wrong = await nucleus.Send(HttpMethod.Get, "version", codeWord: "nucleus");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("Basic", wrong.Headers.WwwAuthenticate.Single().Scheme);
    }

    [Fact]
    public async Task UnknownPathsAndVerbsAreRefused()
    {
        using var unknown = await nucleus.Send(HttpMethod.Get, "cfg/commands");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        using var wrongVerb = await nucleus.Send(HttpMethod.Post, "version");
        Assert.Equal(HttpStatusCode.MethodNotAllowed, wrongVerb.StatusCode);
    }

    [Theory]
    [InlineData("gzip", "gzip")]
    [InlineData("gzip;q=0.5, br;q=0.8, deflate;q=0.2", "br")]
    [InlineData("deflate, gzip", "deflate")]
    [InlineData("identity, gzip;q=0.9", null)]
    [InlineData("gzip;q=0, compress", null)]
    public async Task TheReplyIsCompressedWithTheHighestWeighedAcceptedCoding(string acceptEncoding, string coding)
    {
        using var response = await nucleus.Send(HttpMethod.Get, "version", acceptEncoding: acceptEncoding);
        Assert.Equal(coding, response.Content.Headers.ContentEncoding.SingleOrDefault());
        var body = await response.Content.ReadAsStreamAsync();
        await using Stream decoded = coding switch
        {
            "gzip" => new GZipStream(body, CompressionMode.Decompress),
            "deflate" => new ZLibStream(body, CompressionMode.Decompress),
            "br" => new BrotliStream(body, CompressionMode.Decompress),
            _ => body
        };
        Assert.Equal(Constants.Corrade.CorradeVersion, await new StreamReader(decoded).ReadToEndAsync());
    }

    [Fact]
    public void ABusyPortIsLogged()
    {
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            var configuration = new NucleusConfiguration.Configuration
                { Prefix = $"http://127.0.0.1:{((IPEndPoint)busy.LocalEndpoint).Port}/", CodeWord = "codeword" };
            using var server = new NucleusServer(configuration,
                new Log(LogManager.GetLogger(typeof(Program).Assembly, Constants.Corrade.corradeLogger)),
                CancellationToken.None);
            Assert.Contains(Start.Lines("CorradeSlidingAppender"), l => l.Contains("The Nucleus port is already in use"));
        }
        finally
        {
            busy.Stop();
        }
    }
}

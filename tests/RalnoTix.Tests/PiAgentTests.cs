/*
 * Tests that PiAgent gets its reply from the configured OpenAI-style model. The first test starts
 * a one-request HTTP endpoint on a free loopback port. That endpoint echoes the request path, the
 * Authorization header and the first two message contents as a `choices` reply. The test then
 * checks that ReplyAsync returns exactly that echo. The second test checks that an empty API key
 * makes ReplyAsync throw InvalidOperationException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RalnoTix.Windows.Services;
using Xunit;

namespace RalnoTix.Tests;

public class PiAgentTests
{
    // The job: a bot or watch asks the AI model through the Pi daemon (here the stand-in under
    // stubs/Pi, run by this machine's Node.js) and gets the model's reply. The model is a local
    // OpenAI-compatible endpoint that answers with what it was sent.
    [Fact]
    public async Task ReplyComesFromTheConfiguredModelThroughTheDaemon()
    {
        var pi = Path.Combine(AppContext.BaseDirectory, "Pi");
        // Links node.exe in the Pi folder to the first `node` on PATH, splitting PATH on ':' as on
        // Unix. First throws if no entry holds it. The File.Exists guard makes the link only on
        // the first run.
        if (!File.Exists(Path.Combine(pi, "node.exe"))) File.CreateSymbolicLink(Path.Combine(pi, "node.exe"),
            Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists));
        // Binding to port 0 lets the system pick a free port. The port is read and the listener
        // stopped so HttpListener can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://localhost:{port}/");
        http.Start();
        var served = Task.Run(async () =>
        {
            // Only the first request is handled, so the agent is expected to make exactly one
            // call.
            var context = await http.GetContextAsync();
            using var request = JsonDocument.Parse(context.Request.InputStream);
            var messages = request.RootElement.GetProperty("messages");
            // With base URL ".../v1", key "sk-test" and the two prompts, this gives the string
            // asserted below. messages[0] holds the first ReplyAsync argument and messages[1] the
            // second.
            var echo = $"{context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]} {messages[0].GetProperty("content")} | {messages[1].GetProperty("content")}";
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = echo } } } }));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var agent = new PiAgent(new PiModel("openai", $"http://localhost:{port}/v1", "test-model"), "sk-test");
        var reply = await agent.ReplyAsync("只读观察。", "窗口：终端", 100, CancellationToken.None);
        // Awaiting the server task makes any exception thrown while parsing or answering fail the
        // test.
        await served;
        Assert.Equal("/v1/chat/completions Bearer sk-test 只读观察。 | 窗口：终端", reply);
    }

    [Fact]
    public async Task MissingKeyIsRefusedBeforeTheDaemonStarts()
    {
        // The ".invalid" host cannot resolve, so the expected exception must come from the key
        // check rather than from a connection attempt.
        var agent = new PiAgent(new PiModel("openai", "https://models.invalid/v1", "m"), "");
        await Assert.ThrowsAsync<InvalidOperationException>(() => agent.ReplyAsync("s", "p", 10, CancellationToken.None));
    }
}

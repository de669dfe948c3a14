// Stand-in for the miner (xmrig): reads its config file, hashes for real (SHA-256 over a
// counter, one thread at about half of one core) and serves the HTTP API the client and the
// local service use: GET /2/summary and POST /json_rpc {"method":"pause"|"resume"}.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralvedor.Stubs.Miner;

internal static class Program
{
    // xmrig --config=<file> --http-host=127.0.0.1 --http-port=<port>
    private static int Main(string[] args)
    {
        string Option(string name) => args.FirstOrDefault(arg => arg.StartsWith(name + "=", StringComparison.Ordinal))?[(name.Length + 1)..] ?? "";
        var config = Option("--config");
        if (!File.Exists(config) || !int.TryParse(Option("--http-port"), out var port))
        {
            Console.Error.WriteLine("Uso: xmrig --config=<archivo> --http-host=127.0.0.1 --http-port=<puerto>");
            return 1;
        }
        using var document = JsonDocument.Parse(File.ReadAllText(config));
        var pool = document.RootElement.GetProperty("pools")[0].GetProperty("url").GetString();
        var host = Option("--http-host") is { Length: > 0 } given ? given : "127.0.0.1";
        using var miner = MinerStub.Start(host, port);
        Console.WriteLine($"API en http://{host}:{port}/2/summary (pool: {pool})");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

public sealed class MinerStub : IDisposable
{
    private const double BurstSeconds = 0.05;
    private readonly WebApplication _app;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // (seconds since start, hashes so far), one a second, kept for the longest window.
    private readonly List<(double Time, long Hashes)> _marks = [(0, 0)];
    private long _hashes;
    private volatile bool _paused;
    private volatile bool _stopped;

    private MinerStub(string host, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, ProcessLifetime>();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Parse(host), port));
        _app = builder.Build();
        _app.Run(AnswerAsync);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public static MinerStub Start(string host, int port)
    {
        var miner = new MinerStub(host, port);
        new Thread(miner.Hash) { IsBackground = true, Name = "hash" }.Start();
        return miner;
    }

    public void Dispose()
    {
        _stopped = true;
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    private void Hash()
    {
        Span<byte> input = stackalloc byte[8];
        Span<byte> output = stackalloc byte[32];
        var counter = 0L;
        var nextMark = 1.0;
        while (!_stopped)
        {
            if (!_paused)
            {
                // Hash for a burst, then rest as long: about half of one core.
                var end = _clock.Elapsed.TotalSeconds + BurstSeconds;
                var done = 0L;
                while (_clock.Elapsed.TotalSeconds < end)
                {
                    BinaryPrimitives.WriteInt64LittleEndian(input, counter++);
                    SHA256.HashData(input, output);
                    done++;
                }
                Interlocked.Add(ref _hashes, done);
            }
            Thread.Sleep(TimeSpan.FromSeconds(BurstSeconds));
            var now = _clock.Elapsed.TotalSeconds;
            if (now >= nextMark)
            {
                lock (_marks)
                {
                    _marks.Add((now, Interlocked.Read(ref _hashes)));
                    // Keep one mark at least 15 min old.
                    while (_marks.Count > 1 && _marks[1].Time <= now - 900)
                    {
                        _marks.RemoveAt(0);
                    }
                }
                nextMark = now + 1;
            }
        }
    }

    /// <summary>Hashes per second over the last window, or null before a whole window was measured.</summary>
    private double? Rate(double window)
    {
        var now = _clock.Elapsed.TotalSeconds;
        var hashes = Interlocked.Read(ref _hashes);
        lock (_marks)
        {
            var index = _marks.FindLastIndex(mark => mark.Time <= now - window);
            if (index < 0)
            {
                return null;
            }
            var (time, before) = _marks[index];
            return Math.Round((hashes - before) / (now - time), 1);
        }
    }

    private async Task AnswerAsync(HttpContext context)
    {
        var request = context.Request;
        object body;
        if (request.Method == "GET" && request.Path == "/2/summary")
        {
            body = new { hashrate = new { total = new[] { Rate(10), Rate(60), Rate(900) } }, paused = _paused };
        }
        else if (request.Method == "POST" && request.Path == "/json_rpc")
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(request.Body);
                _paused = document.RootElement.GetProperty("method").GetString() switch
                {
                    "pause" => true,
                    "resume" => false,
                    var other => throw new InvalidOperationException("unknown method " + other)
                };
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                context.Response.StatusCode = 400;
                return;
            }
            body = new { result = "OK" };
        }
        else
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = "application/json";
        await context.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
    }
}

/// <summary>Leaves Ctrl+C and SIGTERM to the process: the host's console lifetime would take them and keep the process.</summary>
internal sealed class ProcessLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

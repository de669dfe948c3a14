// Stand-in for the local service that runs the miner: answers the client's UDP commands
// ("orden~a~b~c") on 127.0.0.1, starts the miner stand-in, forwards pause/resume to its API
// and ends its process.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Ralvedor.Stubs.LocalService;

public sealed class LocalServiceStub : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly UdpClient _udp;
    private readonly string _minerExecutable;
    private Process? _miner;
    private int _apiPort;
    private volatile bool _disposed;

    private LocalServiceStub(int controlPort, string minerExecutable)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, controlPort));
        _minerExecutable = minerExecutable;
    }

    /// <summary>Listens on 127.0.0.1:controlPort; iniciar starts minerExecutable (the miner stand-in).</summary>
    public static LocalServiceStub Start(int controlPort, string minerExecutable)
    {
        var service = new LocalServiceStub(controlPort, minerExecutable);
        _ = service.ServeAsync();
        return service;
    }

    public void Dispose()
    {
        _disposed = true;
        _udp.Dispose();
        StopMiner();
    }

    private async Task ServeAsync()
    {
        while (!_disposed)
        {
            UdpReceiveResult received;
            try
            {
                received = await _udp.ReceiveAsync();
            }
            catch (Exception) when (_disposed)
            {
                return;
            }
            catch (SocketException)
            {
                // Windows reports an unreachable sender on the next receive.
                continue;
            }
            var fields = Encoding.UTF8.GetString(received.Buffer).Split('~');
            string answer;
            try
            {
                await HandleAsync(fields);
                answer = $"ok~{fields[0]}~~";
            }
            catch (Exception ex)
            {
                answer = $"error~{ex.Message.Replace('~', '-')}~~";
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            try
            {
                await _udp.SendAsync(bytes, bytes.Length, received.RemoteEndPoint);
            }
            catch (Exception) when (_disposed)
            {
                return;
            }
            catch (SocketException)
            {
            }
        }
    }

    private async Task HandleAsync(string[] fields)
    {
        string Field(int index) => index < fields.Length ? fields[index] : "";
        switch (fields[0])
        {
            case "iniciar":
                StartMiner(Field(1), Field(2), Field(3));
                break;
            case "pause":
            case "resume":
                RunningMiner();
                try
                {
                    using var response = await Http.PostAsync($"http://127.0.0.1:{_apiPort}/json_rpc",
                        new StringContent($"{{\"method\":\"{fields[0]}\"}}", Encoding.UTF8, "application/json"));
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    throw new InvalidOperationException("El minero no respondió a la orden.");
                }
                break;
            case "eliminar":
                RunningMiner();
                StopMiner();
                break;
            default:
                throw new InvalidOperationException("Orden desconocida: " + fields[0]);
        }
    }

    private void StartMiner(string minerFile, string configFile, string apiPort)
    {
        if (!File.Exists(minerFile))
        {
            throw new InvalidOperationException("No existe el archivo del minero: " + minerFile);
        }
        if (!int.TryParse(apiPort, out var port) || port is < 1 or > 65535)
        {
            throw new InvalidOperationException("Puerto de la API del minero no válido: " + apiPort);
        }
        if (_miner is { HasExited: false })
        {
            throw new InvalidOperationException("El minero ya está en ejecución.");
        }
        var start = new ProcessStartInfo(_minerExecutable) { UseShellExecute = false };
        start.ArgumentList.Add("--config=" + configFile);
        start.ArgumentList.Add("--http-host=127.0.0.1");
        start.ArgumentList.Add("--http-port=" + port);
        _miner?.Dispose();
        _miner = Process.Start(start);
        _apiPort = port;
    }

    private Process RunningMiner()
        => _miner is { HasExited: false } miner ? miner : throw new InvalidOperationException("No hay ningún minero en ejecución.");

    private void StopMiner()
    {
        if (_miner is not { } miner)
        {
            return;
        }
        _miner = null;
        if (!miner.HasExited)
        {
            miner.Kill(entireProcessTree: true);
            miner.WaitForExit(5000);
        }
        miner.Dispose();
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Ralvedor.UI.Next.Services;

/// <summary>
/// Órdenes al servicio local por UDP: "orden~a~b~c" se envía desde el puerto de escucha
/// del cliente al puerto de control, y la respuesta ("ok~orden~~" o "error~mensaje~~")
/// llega al puerto de escucha.
/// </summary>
public sealed class ServiceIpcClient
{
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);

    // The listen port can be bound by one socket only, so sends go one at a time.
    private static readonly SemaphoreSlim SendGate = new(1, 1);

    private readonly int _controlPort;
    private readonly int _listenPort;

    public ServiceIpcClient(int controlPort, int listenPort)
    {
        _controlPort = controlPort;
        _listenPort = listenPort;
    }

    public async Task<string> SendAsync(string command)
    {
        await SendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, _listenPort));
            var bytes = Encoding.UTF8.GetBytes(command);
            await udp.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, _controlPort)).ConfigureAwait(false);

            using var timeout = new CancellationTokenSource(AnswerTimeout);
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException("El servicio local no respondió. Comprueba que esté en ejecución.");
            }
            catch (SocketException)
            {
                // Windows reports an unreachable port on the next receive.
                throw new TimeoutException("El servicio local no respondió. Comprueba que esté en ejecución.");
            }

            var answer = Encoding.UTF8.GetString(received.Buffer);
            var fields = answer.Split('~');
            if (string.Equals(fields[0], "ok", StringComparison.OrdinalIgnoreCase))
            {
                return answer;
            }
            var reason = fields.Length > 1 && !string.IsNullOrWhiteSpace(fields[1]) ? fields[1] : answer;
            throw new InvalidOperationException("El servicio local rechazó la orden: " + reason);
        }
        finally
        {
            SendGate.Release();
        }
    }
}

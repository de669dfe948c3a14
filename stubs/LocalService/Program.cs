// Stand-in for the local service: dotnet run --project stubs/LocalService -- --port 45870 --miner <miner stand-in executable>
using Ralvedor.Stubs.LocalService;

string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault() ?? "";

var port = int.TryParse(Option("--port"), out var given) ? given : 45870;
var miner = Option("--miner");
if (!File.Exists(miner))
{
    Console.Error.WriteLine("Uso: --port <puerto de control> --miner <ejecutable del minero de prueba>");
    return 1;
}
using var service = LocalServiceStub.Start(port, Path.GetFullPath(miner));
Console.WriteLine($"Servicio local de prueba en 127.0.0.1:{port} (UDP). Ctrl+C para salir.");
var exit = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    exit.TrySetResult();
};
await exit.Task;
return 0;

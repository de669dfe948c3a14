// Stand-in for the Ralvedor backend, as a console program:
//   dotnet run --project stubs/Backend -- [--port 5080] [--projects <projects.json>] --miner <file>
// Serves on http://localhost:<port>/ (127.0.0.1 and ::1) until Enter or Ctrl+C.
using Ralvedor.Stubs.Backend;

string Option(string name, string fallback)
{
    var index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}

var port = int.Parse(Option("--port", "5080"));
var projects = Option("--projects", Path.Combine(AppContext.BaseDirectory, "projects.json"));
var miner = Option("--miner", "");
if (miner.Length == 0 || !File.Exists(miner))
{
    Console.Error.WriteLine("Usage: --port 5080 --projects <projects.json> --miner <miner file to serve>");
    return 1;
}

using var stub = BackendStub.Start(port, projects, miner);
Console.WriteLine($"Backend stand-in on {stub.BaseUrl}, serving {miner}. Enter or Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
_ = Task.Run(() =>
{
    // Without a console (end of input) only Ctrl+C stops it.
    if (Console.ReadLine() is not null)
    {
        stop.TrySetResult();
    }
});
await stop.Task;
return 0;

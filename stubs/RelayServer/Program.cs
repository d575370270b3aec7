// Stand-in for the rendezvous relay: runs RelayServer on 127.0.0.1 at the port given.
// Usage: dotnet run --project stubs/RelayServer -- 8788
// Then point RelayClient at http://127.0.0.1:8788
using GarleZa.Stubs;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8788;
using var server = new RelayServer(port);
server.Start();
Console.WriteLine($"Relay stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();

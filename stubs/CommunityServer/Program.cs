// Stand-in for the Community Hangar server: runs CommunityServer on 127.0.0.1 at the port given.
// Usage: dotnet run --project stubs/CommunityServer -- 8787
// Then point the game at it with GARLEZA_API_URL=http://127.0.0.1:8787
using GarleZa.Stubs;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
using var server = new CommunityServer(port);
server.Start();
Console.WriteLine($"Community stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();

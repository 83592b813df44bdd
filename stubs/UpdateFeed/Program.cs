// Stand-in for the Lorrotia update server (see FeedServer.cs), for tries by hand:
//   dotnet run --project stubs/UpdateFeed -- <folder> [port]
//   LORROTIA_UPDATE_URL=http://127.0.0.1:<port>/<manifest>.json
using Lorrotia.Stubs.UpdateFeed;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: UpdateFeed <folder> [port]");
    return 2;
}
using var feed = new FeedServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {feed.BaseUrl} (Ctrl+C stops)");
await Task.Delay(Timeout.Infinite);
return 0;

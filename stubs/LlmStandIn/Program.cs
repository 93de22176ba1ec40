// Starts the LLM stand-in by hand: dotnet run --project stubs/LlmStandIn -- [port]
var port = args.Length > 0 ? int.Parse(args[0]) : 5055;
using var server = LlmStandIn.StandInServer.Start(port);
Console.WriteLine($"LLM stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);

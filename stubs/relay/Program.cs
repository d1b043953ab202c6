using ZalnoNo.RelayStub;

var server = await RelayServer.StartAsync(args.Length > 0 ? args[0] : "http://127.0.0.1:8765");
Console.WriteLine($"ZalnoNo relay stand-in listening on {server.WebSocketUri}");
Console.WriteLine($"Point ZalnoNo at it: set ZALNONO_SUPPORT_SERVER={server.WebSocketUri}");
Console.WriteLine($"Telemetry endpoint: {server.TelemetryEndpoint}");
await server.WaitAsync();

// Stand-in for BrivoZo's web service: start it with --urls http://127.0.0.1:PORT.
await using var service = await BrivoZo.Server.ServiceStandIn.StartAsync(args);
Console.WriteLine("BrivoZo service stand-in listening on " + string.Join(", ", service.Urls));
await service.WaitForShutdownAsync();

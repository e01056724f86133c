// A stand-in for X on this machine: dotnet run --project stubs/XSite -- <port> <data file> <certificate file>
await using var site = XSite.Site.Start(int.Parse(args[0]), args[1], args[2]);
Console.WriteLine($"X stand-in on https://127.0.0.1:{args[0]}; certificate in {args[2]}");
await site.App.WaitForShutdownAsync();

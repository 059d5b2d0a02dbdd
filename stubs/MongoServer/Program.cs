// Stand-in for a MongoDB server (see Server.cs): listens on 127.0.0.1 at the port of the first argument,
// 27017 by default, 0 for any free port.
var server = new MongoServer.Server(args.Length > 0 ? int.Parse(args[0]) : 27017);
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Start()}");
await Task.Delay(Timeout.Infinite);

// Stand-in Telepo server: start with `dotnet run --project stubs/TelepoServer -- --urls http://127.0.0.1:PORT`.
new TelepoServer.StandIn(args).App.Run();

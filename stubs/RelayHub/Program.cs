// Stand-in for the TalneNex relay server (not the project's code). Run with:
// dotnet run --project stubs/RelayHub -- --urls http://127.0.0.1:5000
await (await TalneNex.RelayHub.RelayServer.StartAsync(args)).WaitForShutdownAsync();

// Stand-in servers for the outside services the library talks to (AI APIs, licence server).
// Start: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:5080
StandIns.StandInApp.Create(args).Run();

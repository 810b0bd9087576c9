// Stand-in for the Supabase backend: `dotnet run --project stubs/SupabaseStandIn -- --urls http://127.0.0.1:54321`
SupabaseStandIn.StandInServer.Create(args).Run();

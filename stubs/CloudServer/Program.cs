// Stand-in for the cloud sync service, started on its own: see CloudService.cs.
DalveDex.CloudServer.CloudService.Build(args).Run();

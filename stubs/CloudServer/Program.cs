// Stand-in for BRIDADEX Cloud, started on its own: see CloudService.cs.
DalveDex.CloudServer.CloudService.Build(args).Run();

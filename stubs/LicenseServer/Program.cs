// Stand-in for the licence server, started on its own: see RefusingLicenseServer.cs.
DalveDex.LicenseServer.RefusingLicenseServer.Build(args).Run();

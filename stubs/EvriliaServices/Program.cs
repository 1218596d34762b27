// Stand-in for the web services the launcher talks to and that cannot be had here: the store service
// (StoreClient), the launcher's update manifest and installers (UpdateChecker) and the Evrilia OS
// release files (OsImages). It serves a data folder. Its "store" folder is the catalog: the .gzl
// packages of each repository in a folder named as the repository (store/github.com/owner/name), and
// store/featured.json for the start page. Every other path is a file of the data folder as it is.
//
//   dotnet run --project stubs/EvriliaServices -- DATA-FOLDER [http://127.0.0.1:5080]
using Evrilia.Services;

await StandIn.Create(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080").RunAsync();

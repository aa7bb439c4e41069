// The host's start: `dotnet run --project stubs/Host [-- --fusion] < commands.txt`.
using System;
using System.Linq;

var host = new Host.GameHost(args.Contains("--fusion"));
string line;
while ((line = Console.ReadLine()) != null && host.Run(line)) { }

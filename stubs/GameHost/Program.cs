// Stand-in for the Kairos Online host: dotnet run --project stubs/GameHost -- <folder> [httpPort] [udpPort]
using System;
using System.Threading;

using GameHost host = new GameHost(args[0], args.Length > 1 ? int.Parse(args[1]) : 8080, args.Length > 2 ? int.Parse(args[2]) : 7777);
Console.WriteLine("Hôte des fichiers : " + host.baseUrl + " ; serveur de jeu : UDP 127.0.0.1:" + host.udpPort);
Thread.Sleep(Timeout.Infinite);

/*
 * Stand-in for the WiLauncher game server, not the real one: a plain in-memory program for local
 * runs and tests, bound to 127.0.0.1 only. Every size and hash it serves is computed at start-up
 * from the folders given on its command line.
 */
using WiLauncher.StandIn;

var app = StandInServer.Create(args);
app.Run();

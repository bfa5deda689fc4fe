// Part of the headless platform stand-in: the program's start. It starts the app with no screen and
// reads one command a line from standard input (help lists them), printing what the screen shows.
using BrireLor;
using BrireLor.Host;

var driver = new HostDriver(HeadlessHost.Start(MauiProgram.CreateMauiApp));
Console.Write(driver.Execute("show"));
while (!driver.Stopped && Console.ReadLine() is { } line)
    Console.Write(driver.Execute(line));
return 0;

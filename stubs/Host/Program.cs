// Part of the headless platform stand-in: the program's start. It starts the app with no screen and
// reads one command a line from standard input (help lists them), printing what the screen shows.
using BrireLor.Host;

var createApp = typeof(BrireLor.Services.ApiConfiguration).Assembly.GetType("BrireLor.MauiProgram")?.GetMethod("CreateMauiApp");
if (createApp is null)
{
    Console.Error.WriteLine("BrireLor.MauiProgram.CreateMauiApp не найден");
    return 1;
}
var driver = new HostDriver(HeadlessHost.Start(() => (MauiApp)createApp.Invoke(null, null)!));
Console.Write(driver.Execute("show"));
while (!driver.Stopped && Console.ReadLine() is { } line)
    Console.Write(driver.Execute(line));
return 0;

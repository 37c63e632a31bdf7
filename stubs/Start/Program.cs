/*
 * Stand-in for the Godot engine: the start program. It does Godot's part and no more: makes the
 * scene tree and its root window, adds BelveTo's Boot node, passes its own command-line arguments
 * on as the user arguments (--home=DIR, --dev, --page=ID, --size=WxH, --cards=SHAPE), and runs
 * frames at Engine.MaxFps until the tree quits; the exit code is the one the tree quit with.
 *
 * The user's input comes as lines on standard input, read on a background thread and carried out
 * on the frame thread, each once the one before has settled (see Driver.Run for the lines:
 * click, type, key, pick, wait, show, close). At the end of the input the window gets a close
 * request, as if its close button were pressed; if it is still open ten seconds later (a question
 * on screen), it gets another, and after three the program gives up with exit code 1.
 *
 *   dotnet run --project stubs/Start -- --home=DIR [--dev]
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BelveTo.Start;

var driver = new Driver(args);
driver.Start(new BelveTo.Boot());

var lines = new ConcurrentQueue<string>();
bool ended = false;
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) is not null;) lines.Enqueue(line);
    Volatile.Write(ref ended, true);
}) { IsBackground = true, Name = "stdin" }.Start();

int closes = 0;
var sinceClose = new Stopwatch();
while (driver.ExitCode is null)
{
    if (lines.TryDequeue(out string line))
    {
        if (line.Trim() == "close") { closes++; sinceClose.Restart(); }
        driver.Run(line);
        continue;
    }
    if (Volatile.Read(ref ended) && lines.IsEmpty && (closes == 0 || sinceClose.Elapsed.TotalSeconds > 10))
    {
        if (closes == 3) { Console.Error.WriteLine("[start] the window is still open after three close requests; giving up."); driver.Finish(); return 1; }
        Console.WriteLine("[start] end of input");
        driver.Run("close");
        closes++;
        sinceClose.Restart();
        continue;
    }
    driver.Frame();
}
return driver.Finish();

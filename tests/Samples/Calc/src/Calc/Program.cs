using System;
using System.IO;
using System.Threading;

// Prints a line, then ticks twice a second until a file named "stop" appears beside it.
Console.WriteLine("Calc started");
for (int i = 1; !File.Exists("stop"); i++)
{
    Thread.Sleep(500);
    Console.WriteLine("tick " + i);
}
Console.WriteLine("Calc done");

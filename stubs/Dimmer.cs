// A plain stand-in for the Dimmer player, which the updater starts: it says that it started, with its own product version, and exits.
using System;
using System.Diagnostics;
using System.Reflection;

[assembly: AssemblyInformationalVersion("2.4.1")]

class Dimmer
{
    static void Main()
    {
        Console.WriteLine("Dimmer {0} started", FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion);
    }
}

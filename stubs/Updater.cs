// Stand-in for the Cobol compiler's updater: it installs nothing. It prints the arguments the
// starter hands it and writes them, one a line, to updater-args.txt in its working directory.
using System;
using System.IO;

internal static class Updater
{
    private static void Main(string[] args)
    {
        Console.WriteLine(string.Join(" ", args));
        File.WriteAllLines("updater-args.txt", args);
    }
}

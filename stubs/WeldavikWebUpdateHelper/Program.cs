// Plain stand-in of the maker's helper program WeldavikWebUpdateHelper.exe, which the updater starts
// with /startupdownload, /checkNewUpdateFiles or /browse: it only records each call, one line of
// arguments in %TEMP%\WeldavikWebUpdateHelper.log.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string log = Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath(), "WeldavikWebUpdateHelper.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
    }
}

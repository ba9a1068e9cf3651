// Stand-in for the Discovery Agent (BrowserAgent.exe) and for its setup program, which is the same
// exe served by the update server. Its product version is set when signing.sh builds it. Run as the
// setup, it appends the switches it was given to installs.log in the temp folder.
using System;
using System.IO;

namespace BrowserAgent
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "installs.log"), "setup " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}

/*
 * Polls every 250 ms for a file to appear and gives up silently after 1200 tries, about five
 * minutes.
 */
using System.Threading;
using System.IO;

namespace PelteNia
{
    class Common
    {
        internal static void WaitForFile(string path)
        {
            int count = 0;
            while (!File.Exists(path) && count < 1200)
            {
                Thread.Sleep(250);
                count++;
            }
        }
    }
}

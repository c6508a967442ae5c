// A plain stand-in for the 3CX phone and the Popups app, which can't be had here.
// Built under each program's name, it opens no window and sleeps until it is killed.
using System.Threading;

namespace StandIn
{
    public class Program
    {
        public static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

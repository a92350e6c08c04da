// Stand-in for the display software's two services, ACMON.exe and ColorUService.exe, which are
// not rebuilt here. Copied under both names, it does nothing but run until it is killed.
using System.Threading;

Thread.Sleep(Timeout.Infinite);

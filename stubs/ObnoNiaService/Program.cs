// Starts the working replacement of the ObnoNia points service at the BaseAddress of src/App.config.
using System;
using System.Configuration;
using System.Threading;

namespace ObnoNia.PointsServiceReplacement
{
    static class Program
    {
        static void Main()
        {
            var baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            using (new PointsService(baseAddress))
            {
                Console.WriteLine("ObnoNia points service replacement listening on " + baseAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

/*
 * Hosts Service in a console process on the endpoints from configuration, prints each endpoint's
 * address, and keeps serving until Enter is pressed.
 */
using System;

namespace AsyncHandlerService
{
    public static class Program
    {
        public static void Main()
        {
            using (var host = new System.ServiceModel.ServiceHost(typeof(Service)))
            {
                host.Open();
                foreach (var endpoint in host.Description.Endpoints)
                    Console.WriteLine("Listening at " + endpoint.Address);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}

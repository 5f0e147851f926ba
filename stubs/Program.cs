// Stand-in start: runs the cloud stand-in and the FHEM stand-in on 127.0.0.1 until stopped.
// dotnet run --project stubs -- [user] [password] [cloudPort] [fhemPort]
using System;

namespace Stubs
{
    class Program
    {
        static void Main(string[] args)
        {
            string user = args.Length > 0 ? args[0] : "indego";
            string password = args.Length > 1 ? args[1] : "secret";
            int cloudPort = args.Length > 2 ? int.Parse(args[2]) : 7080;
            int fhemPort = args.Length > 3 ? int.Parse(args[3]) : 7072;

            new CloudStub(user, password, cloudPort).Start();
            new FhemStub(fhemPort).Start();
            Console.WriteLine(string.Format("Cloud stand-in on http://127.0.0.1:{0}/api/v1/ (user {1}), FHEM stand-in on 127.0.0.1:{2}", cloudPort, user, fhemPort));
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}

// The cloud stand-in for tests and local runs: runs it alone
// (dotnet run --project stubs/cloud -- <port>) until Enter (or, without a console, until ended).
// Alone it knows one user, the OS user running it, who can sign in at /oauth/authorize?user=.
using System;
using System.Threading;

namespace CloudStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? Int32.Parse(args[0]) : 0;
            CloudStandIn cloud = new CloudStandIn();
            cloud.Users.Add(new User { Id = "user1", Name = Environment.UserName, Email = Environment.UserName + "@standin.example" });
            cloud.Start(port);
            Console.WriteLine("Cloud stand-in on {0}, tenant {1} ({2})", cloud.BaseUrl, cloud.Tenant.Id, cloud.TenantUrl);
            if (Console.IsInputRedirected)
            {
                // No console to wait on (started in the background): run until ended.
                Thread.Sleep(Timeout.Infinite);
            }
            Console.ReadLine();
            cloud.Stop();
        }
    }
}

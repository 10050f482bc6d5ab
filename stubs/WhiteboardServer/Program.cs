// Stand-in for the Norritec Whiteboard's session servers: starts SessionServer.
// Usage: WhiteboardServer [port [worker-host]]  (or WB_PORT, WB_HOST; default 443 and whiteboard-server.example).
// WB_FREE_SUBSCRIPTION: the SubscriptionID free sessions get (default 2, which shows ads).
// The certificate comes from WB_CERT_DIR, by default the cert folder that setup-host.sh fills beside this project.
using System;
using System.IO;
using System.Threading;

namespace WhiteboardServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WB_PORT") ?? "443");
            string host = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("WB_HOST") ?? "whiteboard-server.example";
            string certDir = Environment.GetEnvironmentVariable("WB_CERT_DIR") ?? Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "cert");

            using (SessionServer server = new SessionServer(port, SessionServer.LoadCertificate(certDir), host)
                { FreeSubscriptionID = int.Parse(Environment.GetEnvironmentVariable("WB_FREE_SUBSCRIPTION") ?? "2") })
            {
                Console.WriteLine("WhiteboardServer listening on port " + server.Port + ", worker " + host + ":" + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

// Stand-in for the client app that ClientApp.zip ships: when started, it appends a line
// saying so to ClientApp.log beside its own exe. Built and packed by stubs/serve.
using System;
using System.IO;
using System.Reflection;

static class ClientApp
{
    static void Main()
    {
        string log = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ClientApp.log");
        File.AppendAllText(log, "ClientApp started " + DateTime.Now.ToString("s") + Environment.NewLine);
    }
}

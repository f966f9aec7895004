// Stand-in for the DeepL and MyMemory web translation services: starts the server of Server.cs on
// 127.0.0.1 at the port given (`dotnet run --project stubs/TranslationServer -- PORT`) and runs until ended.
using System;
using System.Threading;

namespace TranslationServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5005;
            using Server server = new Server(port);
            Console.WriteLine("[Translation stand-in] listening on http://127.0.0.1:" + port + "/ (DeepL POST /v2/translate, MyMemory GET /get)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

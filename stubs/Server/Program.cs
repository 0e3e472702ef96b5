// Stand-in server: dotnet run --project stubs/Server -- ROOT PORT --main NAME
using System;
using System.Threading;

public static class ServerProgram
{
    public static int Main(string[] args)
    {
        int mainIndex = Array.IndexOf(args, "--main");
        if (args.Length < 2 || !int.TryParse(args[1], out int port) || mainIndex < 0 || mainIndex + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: Server ROOT PORT --main NAME");
            return 2;
        }
        string main = args[mainIndex + 1];
        using (var server = new StubServer(args[0], port, main))
        {
            Console.WriteLine("listening on " + server.Url + " (root " + server.Root + ", main " + main + ")");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }
}

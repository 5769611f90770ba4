using System;
using WDTransport.Factories;

namespace TransportExample
{
    /// <summary>
    /// TransportExample &lt;path&gt; &lt;configDir&gt; &lt;command&gt; [args]: opens the session for
    /// path through the plugins in Plugins/ and runs one command on it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: TransportExample <path> <configDir> <command> [args]");
                return 2;
            }
            try
            {
                ISession session = SessionFactory.GetSession(args[0], args[1]);
                if (session == null)
                {
                    Console.Error.WriteLine("no session");
                    return 1;
                }
                return Run(session, args[2]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
        }

        private static int Run(ISession session, string command)
        {
            switch (command)
            {
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    return 2;
            }
        }
    }
}

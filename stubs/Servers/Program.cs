// Stand-in servers for what the add-in talks to and can't be had here: Oracle EPM Cloud (with its IDCS
// sign-in), the Captain backend, and the LLM providers. Loopback only; ports from the command line:
//   Servers --epm 5101 --backend 5102 --llm 5103
using System;
using System.Collections.Generic;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var ports = new Dictionary<string, int>();
            for (int i = 0; i + 1 < args.Length; i += 2) ports[args[i].TrimStart('-')] = int.Parse(args[i + 1]);
            var started = new List<StubServer>();
            foreach (var kv in ports)
            {
                StubServer s = Create(kv.Key);
                if (s == null) { Console.Error.WriteLine("unknown server: " + kv.Key); return 2; }
                s.Start(kv.Value);
                started.Add(s);
                Console.WriteLine(kv.Key + " stand-in on " + s.BaseUrl);
            }
            if (started.Count == 0) { Console.Error.WriteLine("usage: Servers --epm PORT --backend PORT --llm PORT"); return 2; }
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (o, e) => { e.Cancel = true; done.Set(); };
            done.WaitOne();
            started.ForEach(s => s.Stop());
            return 0;
        }

        public static StubServer Create(string name)
        {
            switch (name)
            {
                case "epm": return new EpmServer();
                case "backend": return new BackendServer();
                case "llm": return new LlmServer();
                default: return null;
            }
        }
    }
}

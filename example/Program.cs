using System;
using System.Threading;
using HomeLibrary.Json;

namespace Example
{
    /// <summary>
    /// Opens a ShareMemory on NAME, sends the key=value pairs as one stringJson through its Message
    /// queue, receives it back and prints it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe NAME key=value ...");
                return 1;
            }
            HomeLibrary.ShareMemory.ShareMemory memory = new HomeLibrary.ShareMemory.ShareMemory(new Mutex());
            int result = memory.Init(args[0], 4096);
            if (result != 0)
            {
                Console.Error.WriteLine("Init failed: " + result);
                return 1;
            }
            stringJson json = new stringJson();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                json.AddNameValume(pair[0], pair.Length > 1 ? pair[1] : "");
            }
            memory.AddMessage(json);
            Console.Write(memory.GetMessage());
            memory.Close();
            return 0;
        }
    }
}

// Stand-in for a local Ollama LLM server, used because none can be had here. It understands no
// language: it only copies JSON objects found on numbered lines of the prompt into a plan.
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace OllamaStandIn
{
    internal static class Program
    {
        /// <summary>
        /// Usage: OllamaStandIn [--url http://localhost:11434/] [--models qwen3:8b,other]
        /// </summary>
        private static int Main(string[] args)
        {
            string url = "http://localhost:11434/";
            string models = "qwen3:8b";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--url" && i + 1 < args.Length)
                    url = args[++i];
                else if (args[i] == "--models" && i + 1 < args.Length)
                    models = args[++i];
                else
                {
                    Console.Error.WriteLine("Usage: OllamaStandIn [--url http://localhost:11434/] [--models qwen3:8b,other]");
                    return 2;
                }
            }

            var names = models.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
            try
            {
                var server = new OllamaServer(url, names);
                server.Start();
                Console.WriteLine($"Ollama stand-in listening on {url} serving {string.Join(", ", names)}");
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is HttpListenerException)
            {
                Console.Error.WriteLine("Ollama stand-in could not start: " + exception.Message);
                return 1;
            }
        }
    }
}

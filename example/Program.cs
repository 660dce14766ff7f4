using System;
using evrelia.Logic.Verbrauchszaehler.Nodes;
using LogicModule.ObjectModel;

namespace Example
{
    /// <summary>
    /// Does the server's part for one node: reads <c>Name=Value</c> lines, sets that input or
    /// parameter and prints the outputs each input's run set, as <c>Name = Value</c>.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string store = args.Length > 0 ? args[0] : "verbrauchszaehler.store";
            var runner = new NodeRunner(new Node(new NodeContext(store)));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int split = line.IndexOf('=');
                try
                {
                    if (split < 0) throw new FormatException("expected Name=Value");
                    foreach (var output in runner.Send(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()))
                        Console.WriteLine($"{output.Key} = {output.Value}");
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    Console.WriteLine($"Ignored \"{line}\": {e.Message}");
                }
            }
        }
    }
}

using System;
using System.Linq;
using JALMENO.MCP.Service.Beckhoff;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads OPCService with the settings file given, prints every dispatch,
    /// and takes "read NAME" and "write NAME VALUE..." from standard input until it ends.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var service = new OPCService { Name = "OPCService" };
            service.OnStateDispatched += (itemName, states) => Console.WriteLine(itemName + ": " + string.Join(",", states));
            service.Initialize(args[0]);
            service.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case "read":
                            object value = service.Read(words[1]);
                            Console.WriteLine(value is Array ? string.Join(",", ((Array)value).Cast<object>()) : value);
                            break;
                        case "write":
                            Console.WriteLine(service.Write(words[1], words.Length == 3 ? (object)words[2] : words[2..]));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            service.Stop();
            service.Release();
        }
    }
}

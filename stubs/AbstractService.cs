// Stand-in for the host program that loads the service: its base class AbstractService and its
// Logger. The host sets Name, calls the abstract members and receives states via OnStateDispatched.
using System;
using System.Collections.Generic;

namespace JALMENO.MCP.Service
{
    public abstract class AbstractService
    {
        public string Name { get; set; }

        public event Action<string, object[]> OnStateDispatched;

        protected void DispatchState(string itemName, object[] states)
        {
            this.OnStateDispatched?.Invoke(itemName, states);
        }

        public abstract void Initialize(string file);

        public abstract void Start();

        public abstract void Stop();

        public abstract void Release();

        public abstract object Read(string itemName);

        public abstract bool Write(string itemName, object state);

        public abstract object[] ReadMultibleVars(string[] itemNames);

        public abstract bool WriteMultibleVars(Dictionary<string, object> keyValues);
    }

    public static class Logger
    {
        public static void Info(string message)
        {
            Console.WriteLine(message);
        }
    }
}

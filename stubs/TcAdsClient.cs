// Stand-in for TwinCAT.Ads.TcAdsClient, Beckhoff's ADS client, and for the PLC behind it: one
// in-memory device for each NetId and port, shared by every client in the process. A symbol never
// written reads as the zero value of the type asked for, kept from that first read on; arrays are
// copied on read and on write, as a device's memory would.
using System;
using System.Collections.Generic;

namespace TwinCAT.Ads
{
    public class TcAdsClient : IDisposable
    {
        private static readonly Dictionary<string, Dictionary<string, object>> devices = new Dictionary<string, Dictionary<string, object>>();

        private Dictionary<string, object> device;

        private readonly List<string> handles = new List<string>();

        public void Connect(string netId, int port)
        {
            lock (devices)
            {
                string address = netId + ":" + port;
                if (!devices.TryGetValue(address, out this.device))
                {
                    this.device = new Dictionary<string, object>();
                    devices.Add(address, this.device);
                }
            }
        }

        public int CreateVariableHandle(string variableName)
        {
            this.handles.Add(variableName);
            return this.handles.Count - 1;
        }

        public object ReadAny(int variableHandle, Type type, int[] args)
        {
            lock (this.device)
            {
                string symbol = this.handles[variableHandle];
                object value;
                if (!this.device.TryGetValue(symbol, out value))
                {
                    value = type.IsArray ? Array.CreateInstance(type.GetElementType(), args[0])
                        : type == typeof(string) ? string.Empty : Activator.CreateInstance(type);
                    this.device.Add(symbol, value);
                }
                return value is Array ? ((Array)value).Clone() : value;
            }
        }

        public void WriteAny(int variableHandle, object value, int[] args)
        {
            lock (this.device)
            {
                this.device[this.handles[variableHandle]] = value is Array ? ((Array)value).Clone() : value;
            }
        }

        public void Dispose()
        {
            this.handles.Clear();
        }
    }
}

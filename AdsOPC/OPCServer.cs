using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.Ads;

namespace JALMENO.AdsOPC
{
    /// <summary>
    /// Reads and writes the configured items over ADS and, between Connect and Stop, polls them
    /// every updateRate milliseconds, raising OnDataChanged for each item whose value changed.
    /// </summary>
    public class OPCServer
    {
        /// <summary>
        /// Poll cycle in milliseconds when updateRate is 0.
        /// </summary>
        public const int DefaultUpdateRate = 100;

        public event EventHandler<DataChangedEventArgs> OnDataChanged;

        public List<OpcItem> OpcItems { get; private set; }

        private readonly string name;

        private readonly string netId;

        private readonly int port;

        private readonly int updateRate;

        private TcAdsClient client;

        private Dictionary<OpcItem, int> handles;

        private readonly Dictionary<OpcItem, object[]> lastStates = new Dictionary<OpcItem, object[]>();

        private Thread pollThread;

        private CancellationTokenSource cancel;

        public OPCServer(string name, string netId, int port, int updateRate, List<OpcItem> items)
        {
            this.name = name;
            this.netId = netId;
            this.port = port;
            this.updateRate = updateRate > 0 ? updateRate : DefaultUpdateRate;
            this.OpcItems = items;
        }

        /// <summary>
        /// Opens the connection unless it is open already, takes the handles and reports every
        /// item's value before monitoring goes on in the background.
        /// </summary>
        public void Connect()
        {
            if (this.client == null)
            {
                this.client = new TcAdsClient();
                this.client.Connect(this.netId, this.port);
            }
            this.handles = this.OpcItems.ToDictionary(item => item, item => this.client.CreateVariableHandle(item.OpcSymbol));
            this.lastStates.Clear();
            Poll();

            this.cancel = new CancellationTokenSource();
            this.pollThread = new Thread(() =>
            {
                while (!this.cancel.IsCancellationRequested)
                {
                    this.cancel.Token.WaitHandle.WaitOne(this.updateRate);
                    Poll();
                }
            });
            this.pollThread.Name = this.name;
            this.pollThread.IsBackground = true;
            this.pollThread.Start();
        }

        private void Poll()
        {
            foreach (var item in this.OpcItems)
            {
                object value = Read(item);
                object[] states = value is Array ? ((Array)value).Cast<object>().ToArray() : new object[] { value };
                object[] last;
                if (!this.lastStates.TryGetValue(item, out last) || !last.SequenceEqual(states))
                {
                    this.lastStates[item] = states;
                    this.OnDataChanged?.Invoke(this, new DataChangedEventArgs { ItemName = item.ItemName, States = states });
                }
            }
        }

        public object Read(OpcItem item)
        {
            return this.client.ReadAny(this.handles[item], item.OpcSymbolType, GetArgs(item));
        }

        /// <summary>
        /// Writes nothing and returns false for a READ item; a value of another type is converted
        /// to the item's type first.
        /// </summary>
        public bool Write(OpcItem item, object value)
        {
            if (item.ItemType == ItemType.READ)
            {
                return false;
            }
            Type type = item.OpcSymbolType;
            if (value.GetType() != type)
            {
                if (type.IsArray)
                {
                    var source = (Array)value;
                    var target = Array.CreateInstance(type.GetElementType(), source.Length);
                    for (int i = 0; i < source.Length; i++)
                    {
                        target.SetValue(Convert.ChangeType(source.GetValue(i), type.GetElementType()), i);
                    }
                    value = target;
                }
                else
                {
                    value = Convert.ChangeType(value, type);
                }
            }
            this.client.WriteAny(this.handles[item], value, GetArgs(item));
            return true;
        }

        private static int[] GetArgs(OpcItem item)
        {
            return item.OpcSymbolType == typeof(string) || item.OpcSymbolType.IsArray ? new int[] { item.OpcSymbolSize } : null;
        }

        /// <summary>
        /// Ends monitoring after one last poll, so that no change made before Stop is missed; the
        /// connection stays open.
        /// </summary>
        public void Stop()
        {
            if (this.pollThread != null)
            {
                this.cancel.Cancel();
                this.pollThread.Join();
                this.pollThread = null;
            }
        }

        public void Release()
        {
            Stop();
            if (this.client != null)
            {
                this.client.Dispose();
                this.client = null;
            }
        }
    }
}

/*
 * Exposes the configured PLC items through the AbstractService contract by delegating to one
 * OPCServer. Initialize must run first: it builds the Configuration, creates the server and
 * subscribes to its change event, which forwards item states to DispatchState. The other members
 * all use that server.
 */
using JALMENO.AdsOPC;
using JALMENO.MCP.Service;
using JALMENO.MCP.Service.Beckhoff.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMENO.MCP.Service.Beckhoff
{
    public class OPCService : AbstractService
    {
        private OPCServer opcServer;

        public override void Initialize(string file)
        {
            try
            {
                var config = new Configuration(file, Name);

                this.opcServer = new OPCServer(Name, config.NetId, config.Port, config.UpdateRate, config.Items);
                this.opcServer.OnDataChanged += OnDataChanged;

                Logger.Info(string.Format("【{0}】添加项成功，共{1}项。", Name, config.Items.Count()));
            }
            catch (Exception ex)
            {
                // The rethrown exception carries only the message text; the original exception and
                // its stack trace are not kept.
                throw new Exception("【" + Name + "】初始化Service失败," + ex.Message);
            }
        }

        void OnDataChanged(object sender, DataChangedEventArgs e)
        {
            DispatchState(e.ItemName, (object[])e.States);
        }

        public override void Release()
        {
            opcServer.Release();
        }

        public override void Start()
        {
            this.opcServer.Connect();
        }
        public override void Stop()
        {
            this.opcServer.Stop();
        }

        public override object Read(string itemName)
        {
            var item = GetItem(itemName);
            return this.opcServer.Read(item);
        }

        public override bool Write(string itemName, object state)
        {
            var item = GetItem(itemName);
            return this.opcServer.Write(item, state);
        }
        private OpcItem GetItem(string itemName)
        {
            // Linear search by ItemName. With duplicate names the first configured item wins, and
            // an unknown name throws instead of returning null.
            var item = this.opcServer.OpcItems.FirstOrDefault(r => r.ItemName == itemName);
            if (item == null)
            {
                throw new Exception("【" + Name + "】未能找到名称为'" + itemName + "'的OPC项");
            }
            return item;
        }

        public override object[] ReadMultibleVars(string[] itemNames)
        {
            // Results keep the order of itemNames, and a single unknown name throws.
            return itemNames.Select(Read).ToArray();

        }

        public override bool WriteMultibleVars(Dictionary<string, object> keyValues)
        {
            // Write comes before the && so every pair is written even after one fails. The result
            // is true only if all writes succeed, and true for an empty dictionary. An unknown
            // name throws midway and leaves earlier writes done.
            return keyValues.Aggregate(true, (result, pair) => Write(pair.Key, pair.Value) && result);
        }
    }
}

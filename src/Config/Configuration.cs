/*
 * Loads an XML configuration file and turns it into connection settings plus a list of parsed
 * items. The constructor loads the document and calls Initialize at once, so a Configuration
 * either comes out fully populated or its constructor throws.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JALMENO.AdsOPC;
using TwinCAT.Ads;

namespace JALMENO.MCP.Service.Beckhoff.Config
{
    public class Configuration
    {
        public string NetId { get; private set; }

        public int Port { get; private set; }

        public int UpdateRate { get; private set; }

        public List<OpcItem> Items { get; private set; }

        private XmlDocument doc;

        private string configFileName;

        public Configuration(string configFile, string serviceName)
        {
            this.configFileName = configFile;
            doc = new XmlDocument();
            doc.Load(configFile);
            Initialize(serviceName);
        }

        private void Initialize(string serviceName)
        {
            //OPCServer
            XmlNode serverNode = doc.SelectSingleNode("Config/OPCServer");

            if (serverNode != null)
            {
                this.NetId = serverNode.Attributes["NetId"].Value;
                // Port falls back to 851 and UpdateRate to 0 when their attributes are missing;
                // NetId has no default.
                this.Port = serverNode.Attributes["Port"] == null ? 851 : Convert.ToInt32(serverNode.Attributes["Port"].Value);

                this.UpdateRate = serverNode.Attributes["UpdateRate"] == null ? 0 : Convert.ToInt32(serverNode.Attributes["UpdateRate"].Value);
            }
            else
            {
                throw new Exception(serviceName + "在配置文件中找不到关于OPCServer的信息");
            }
            //OPCItems
            XmlNodeList itemNodeList = doc.SelectNodes("Config/OPCServer/OPCItem");
            // This path matches OPCItem elements under every OPCServer element, not only the first
            // one read above. Finding no items at all is an error.
            if (itemNodeList != null && itemNodeList.Count > 0)
            {
                List<OpcItem> opcItemList = new List<OpcItem>();
                for (int i = 0; i < itemNodeList.Count; i++)
                {
                    XmlNode itemNode = itemNodeList[i];
                    var opcAddress = itemNode.Attributes["OPCItemName"].Value;
                    try
                    {
                        // StructType is optional here; an empty value only fails later, and only
                        // if the address uses the STRUCT type code.
                        string structType = itemNode.Attributes["StructType"] == null ? string.Empty : itemNode.Attributes["StructType"].Value;
                        OpcItem plcItem = AddressParser.Parse(opcAddress, structType);
                        plcItem.ItemName = itemNode.Attributes["ItemName"].Value;
                        // Only an ItemType equal to RW, in any case, gives a writable item; any
                        // other value becomes READ.
                        plcItem.ItemType = itemNode.Attributes["ItemType"].Value.ToUpper() == ItemType.RW.ToString().ToUpper() ? ItemType.RW : ItemType.READ;
                        plcItem.MarkPlcAddress = opcAddress;
                        opcItemList.Add(plcItem);
                    }
                    catch (Exception ex)
                    {
                        // Any parse failure stops the whole load. The new message adds the service
                        // name, file and address, and the original is kept as the inner exception.
                        throw new Exception(serviceName + "解析配置文件【" + configFileName + "】项地址【" + opcAddress + "】时发生错误：" + ex.Message, ex);
                    }
                }
                // Items is assigned only after every node has parsed, so a failure leaves it
                // unassigned.
                Items = opcItemList;
            }
            else
            {
                throw new Exception(serviceName + "在配置文件中找不到关于OPCItem的信息");
            }
        }
    }
}

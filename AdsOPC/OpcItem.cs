using System;
using TwinCAT.Ads;

namespace JALMENO.AdsOPC
{
    /// <summary>
    /// One configured PLC variable: the name the host uses, the PLC symbol and the .NET type it is
    /// read and written as.
    /// </summary>
    public class OpcItem
    {
        public string ItemName { get; set; }

        public ItemType ItemType { get; set; }

        public string OpcSymbol { get; set; }

        public int OpcSymbolSize { get; set; }

        public Type OpcSymbolType { get; set; }

        public AdsDatatypeId OpcSymbolTypeId { get; set; }

        public string MarkPlcAddress { get; set; }
    }

    public enum ItemType
    {
        RW,
        READ
    }
}

/*
 * Turns one item's address string, plus an optional struct-type setting, into an OpcItem holding
 * the PLC symbol name, element count, the .NET type used to read and write it and the matching ADS
 * data type id. Parse splits and checks the address, then passes the type code to ParseVarType,
 * which picks a scalar or array type from the element count. Struct items go on to GetStructType,
 * which loads the named type from an assembly file. No method keeps state, and malformed input
 * ends in an exception rather than a partial item.
 */
using System;
using System.Reflection;
using JALMENO.AdsOPC;
using TwinCAT.Ads;

namespace JALMENO.MCP.Service.Beckhoff.Config
{
    public class AddressParser
    {
        public static OpcItem Parse(string opcAddress, string structType)
        {
            OpcItem item = new OpcItem();

            // Splits on commas and drops empty pieces, so "MAIN.counter,INT,4" yields symbol
            // "MAIN.counter", type code "INT" and length "4"; a doubled comma adds no extra part.
            string[] splitedItems = opcAddress.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (splitedItems.Length != 3)
                throw new Exception("OPCItemName=" + opcAddress + "配置信息不正确，格式必须为:名称.数据类型.长度 。");

            item.OpcSymbol = splitedItems[0].Trim();

            // Convert.ToInt32 throws on a non-numeric length, and zero or negative lengths are
            // rejected just below.
            item.OpcSymbolSize = Convert.ToInt32(splitedItems[2]);
            if (item.OpcSymbolSize < 1)
                throw new Exception(string.Format("OPCItemName={0}配置信息不正确，数据长度必须大于0，当前长度={1}。", opcAddress, item.OpcSymbolSize));

            AdsDatatypeId adsDatatypeId;
            Type rwType;

            ParseVarType(splitedItems[1], item.OpcSymbolSize, structType, opcAddress, out adsDatatypeId, out rwType);

            item.OpcSymbolType = rwType;
            item.OpcSymbolTypeId = adsDatatypeId;

            return item;
        }

        private static void ParseVarType(string varType, int len, string structType, string opcAddress,
            out AdsDatatypeId adsDatatypeId, out Type rwType)
        {
            // The code is upper-cased but not trimmed, so "int" matches INT while " INT" falls
            // through to the default error. A length above 1 selects the array form: INT with
            // length 4 gives short[], and length 1 gives short.
            switch (varType.ToUpper())
            {
                case "X":
                    rwType = (len > 1 ? typeof(bool[]) : typeof(bool));
                    adsDatatypeId = AdsDatatypeId.ADST_BIT;
                    break;

                case "B":
                    rwType = (len > 1 ? typeof(byte[]) : typeof(byte));
                    adsDatatypeId = AdsDatatypeId.ADST_INT8;
                    break;

                case "INT":
                    rwType = (len > 1 ? typeof(short[]) : typeof(short));
                    adsDatatypeId = AdsDatatypeId.ADST_INT16;
                    break;

                case "DINT":
                    rwType = (len > 1 ? typeof(int[]) : typeof(int));
                    adsDatatypeId = AdsDatatypeId.ADST_INT32;
                    break;

                case "W":
                    rwType = (len > 1 ? typeof(ushort[]) : typeof(ushort));
                    adsDatatypeId = AdsDatatypeId.ADST_UINT16;
                    break;

                case "DW":
                    rwType = (len > 1 ? typeof(uint[]) : typeof(uint));
                    adsDatatypeId = AdsDatatypeId.ADST_UINT32;
                    break;

                case "BD":
                    rwType = (len > 1 ? typeof(long[]) : typeof(long));
                    adsDatatypeId = AdsDatatypeId.ADST_INT64;
                    break;

                case "BW":
                    rwType = (len > 1 ? typeof(ulong[]) : typeof(ulong));
                    adsDatatypeId = AdsDatatypeId.ADST_UINT64;
                    break;

                case "R":
                    rwType = (len > 1 ? typeof(float[]) : typeof(float));
                    adsDatatypeId = AdsDatatypeId.ADST_REAL32;
                    break;

                case "LR":
                    rwType = (len > 1 ? typeof(double[]) : typeof(double));
                    adsDatatypeId = AdsDatatypeId.ADST_REAL64;
                    break;

                // Both string codes give a plain string whatever the length.
                case "S":
                    rwType = typeof(string);
                    adsDatatypeId = AdsDatatypeId.ADST_STRING;
                    break;

                case "WS":
                    rwType = typeof(string);
                    adsDatatypeId = AdsDatatypeId.ADST_WSTRING;
                    break;

                case "STRUCT":
                    rwType = GetStructType(len, opcAddress, structType);
                    adsDatatypeId = AdsDatatypeId.ADST_BIGTYPE;
                    break;

                default:
                    throw new Exception("无效数据类型:" + varType);
            }
        }

        private static Type GetStructType(int len, string opcAddress, string assembly)
        {
            if (string.IsNullOrWhiteSpace(assembly))
            {
                throw new Exception("项【" + opcAddress + "】必须配置StructType字段。");
            }

            // Expects "file.dll, Namespace.Class"; both parts are trimmed before use.
            string[] assInfos = assembly.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            if (assInfos.Length != 2)
            {
                throw new Exception("项【" + opcAddress + "】的StructType字段配置有误，格式为：xxx.dll, xxx.className");
            }

            // Loads the assembly from the given path and creates an instance only to read its
            // runtime type, so the class must have a parameterless constructor that can run here.
            Type type = Assembly.LoadFrom(assInfos[0].Trim()).CreateInstance(assInfos[1].Trim()).GetType();

            // As with the primitive codes, a length above 1 turns the struct type into a
            // one-dimensional array of it.
            return (len > 1 ? type.MakeArrayType() : type);
        }
    }
}

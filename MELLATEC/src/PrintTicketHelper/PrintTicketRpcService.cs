using System.Windows;

using JBusType;
using System.Printing;
using System.Windows.Markup;
using System.Windows.Xps;
using System.IO.Packaging;
using System.Management;
using RenneRa;

namespace PrintTicketHelper
{
    /// <summary>
    /// RPC 通讯
    /// </summary>
    public class PrintTicketRpcService : JsonRpcService
    {
        /// <summary>
        /// One ticket object per service instance; every RPC method reads or changes this same
        /// ticket, so changes made by one call are seen by later calls in the session.
        /// </summary>
        private PrintTicket printerTicket;
        private Handler handler;

        /// <summary>
        /// JSON RPC服务，按需家参数
        /// </summary>
        /// <param name="a_printTicket">打印票据对象</param>
        /// <param name="a_sessionID">会话ID</param>
        /// <param name="a_ns">命名空间</param>
        public PrintTicketRpcService(PrintTicket a_printTicket,  string a_sessionID, string a_ns="PRINTTICKET")
            :
            base(a_sessionID, a_ns, true, false)
        {
            printerTicket = a_printTicket;
            // The handler is looked up once per service instance by session ID, so every call on
            // this service uses the handler of the session it was created for.
            handler = Handler.GetSessionHandler(a_sessionID);
        }

        /// <summary>
        /// 设置选定值
        /// </summary>
        /// <param name="feature">节点</param>
        /// <param name="option">选定值</param>
        /// <returns>true</returns>
        [JsonRpcMethod]
        public bool setSelectedOption(string feature,string option)
        {
            // The setter methods return true whenever the ticket call returns; a failure surfaces
            // only as an exception thrown by the ticket, never as false.
            printerTicket.SetSelectedOption(feature, option);
            return true;
        }

        /// <summary>
        /// 获取选定值
        /// </summary>
        /// <param name="feature">节点</param>
        /// <returns>选定值</returns>
        [JsonRpcMethod]
        public string getSelectedOption(string feature)
        {
            return printerTicket.GetSelectedOption(feature);
        }

        /// <summary>
        /// 设置某个选项的值 嵌套节点
        /// </summary>
        /// <param name="feature">父节点</param>
        /// <param name="option">选项</param>
        /// <returns>true</returns>
        [JsonRpcMethod]
        public bool setSelectedOptionNested(JsonValue feature, string option)
        {
            // The JsonValue path is passed straight through to the PrintTicket overload that walks
            // nested features; its shape is not checked here.
            printerTicket.SetSelectedOption(feature, option);

            return true;
        }

        /// <summary>
        /// 设置属性的值 嵌套节点
        /// </summary>
        /// <param name="features">父节点</param>
        /// <param name="property">属性</param>
        /// <param name="value">值</param>
        /// <returns>true</returns>
        [JsonRpcMethod]
        public bool setNestedPropertyValue(JsonValue features, string property, string value)
        {
            printerTicket.SetNestedPropertyValue(features, property, value);

            return true;
        }

        /// <summary>
        /// 设置打印参数
        /// </summary>
        /// <param name="feature">节点</param>
        /// <param name="scoredProperty">参数类型</param>
        /// <param name="value">参数值</param>
        /// <returns>true</returns>
        [JsonRpcMethod]
        public bool setOptionByScoredProperty(string feature, string scoredProperty, string value)
        {
            printerTicket.setOptionByScoredProperty(feature, scoredProperty, value);

            return true;
        }

        /// <summary>
        /// 设置某个特性属性值
        /// </summary>
        /// <param name="feature">节点</param>
        /// <param name="property">特性名称</param>
        /// <param name="value">特性值</param>
        [JsonRpcMethod]
        public bool setPropertyValue(string feature, string property, string value)
        {
            printerTicket.SetPropertyValue(feature, property, value);

            return true;
        }

        /// <summary>
        /// 设置打印机参数
        /// </summary>
        /// <param name="param">参数名称</param>
        /// <param name="value">参数值</param>
        [JsonRpcMethod]
        public bool setParameterValue(string param, string value)
        {
            printerTicket.SetParameterValue(param, value);

            return true;
        }

        /// <summary>
        /// 获取打印机参数
        /// </summary>
        /// <returns>参数内容</returns>
        [JsonRpcMethod]
        public string getPrintTicketJSON()
        {
            // The ticket is serialized to XML text first and handed to the session handler's
            // "JBToXML" call with the "json" argument; the cast to string assumes that call
            // returns a string, and any other result type throws InvalidCastException here.
            return (string)handler.JCall("JBToXML", printerTicket.GetPrintTicketAsXNode().ToString(),"json");
        }

        /// <summary>
        /// 更新能力
        /// </summary>
        /// <returns>是否成功</returns>
        [JsonRpcMethod]
        public bool updateCapability()
        {
            // Refreshes the printer's capabilities on the shared ticket, so queries made after
            // this call see the refreshed data.
            printerTicket.updateCapability();

            return true;
        }

        /// <summary>
        /// 获取打印机其他参数
        /// </summary>
        /// <returns>参数值</returns>
        [JsonRpcMethod]
        public string getExtra()
        {
            return printerTicket.getExtra();
        }

    }
}

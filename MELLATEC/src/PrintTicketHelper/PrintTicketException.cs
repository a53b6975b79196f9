using System;

namespace PrintTicketHelper
{
    /// <summary>
    /// 打印票据异常类
    /// </summary>
    public class PrintTicketException : Exception
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="msg">消息内容</param>
        public PrintTicketException(string msg)
            : base(msg)
        {
        }
    }
}

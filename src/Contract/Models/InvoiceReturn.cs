/*
 * Row model for a return message; the tests select these by Status and update Status by Fpqqlsh
 * while MqMessage is kept.
 */
using System;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 回传状态消息，对应 Invoice_ReturnMsg 表
    /// </summary>
    public class InvoiceReturn
    {
        public long Id { get; set; }
        public string Fpqqlsh { get; set; }
        public string MqMessage { get; set; }
        public string Status { get; set; }
        public DateTime Ts { get; set; }
    }
}

/*
 * Row model for an invoice request, matched by Fpqqlsh in the tests; Status decides the
 * ProcessDbBeforeInvoice outcome, and Ts the 300-second stalled queries.
 */
using System;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 开票申请，对应 Invoice_Apply 表
    /// </summary>
    public class InvoiceApply
    {
        public long Id { get; set; }
        public string Fpqqlsh { get; set; }
        public string Fpjz { get; set; }
        public string Fplx { get; set; }
        public string Status { get; set; }
        public string ErrorMsg { get; set; }
        public string Data { get; set; }
        public DateTime Ts { get; set; }
    }
}

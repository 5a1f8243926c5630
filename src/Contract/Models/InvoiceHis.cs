/*
 * Row model for invoice history, read and updated by Fpqqlsh. The Table attribute names
 * Invoice_His, so Dapper.Contrib's Insert writes to that table, with every readable public
 * property except Id as a column; a new property therefore needs a matching column.
 */
using System;
using Dapper.Contrib.Extensions;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 开票历史，对应 Invoice_His 表
    /// </summary>
    [Table("Invoice_His")]
    public class InvoiceHis
    {
        public long Id { get; set; }
        public string Fpqqlsh { get; set; }
        public string Fpjz { get; set; }
        public string Fplx { get; set; }
        public string Status { get; set; }
        public string ErrorMsg { get; set; }
        public string Fpdm { get; set; }
        public string Fphm { get; set; }
        public string Kprq { get; set; }
        public string Data { get; set; }
        public DateTime Ts { get; set; }
    }
}

/*
 * DeleteInvoiceApply raises a static event to every attached handler; with none attached, the
 * null-conditional call does nothing. Handlers stay attached for the life of the process unless
 * removed.
 */
using System;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Common
{
    /// <summary>
    /// 通知程序其他部分的事件
    /// </summary>
    public static class NoticeEventClass
    {
        /// <summary>
        /// 开票失败的申请被删除时触发
        /// </summary>
        public static event Action<InvoiceApply> DeleteInvoiceApplyEvent;

        public static void DeleteInvoiceApply(InvoiceApply apply)
        {
            DeleteInvoiceApplyEvent?.Invoke(apply);
        }
    }
}

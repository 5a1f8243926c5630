/*
 * Row model for a stock warning; the tests select rows by Nsrsbh and EquipmentCode and remove them
 * by WarningTime age.
 */
using System;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 发票余量预警条目，对应 Invoice_WarningItem 表
    /// </summary>
    public class FPRemainWarningItem
    {
        public long Id { get; set; }
        public string Nsrsbh { get; set; }
        public string EquipmentCode { get; set; }
        public int WarningNumber { get; set; }
        public string WaringItem { get; set; }
        public DateTime WarningTime { get; set; }
        public int FPNumber { get; set; }
    }
}

/*
 * Runs the whole life of one invoice request per serial number given as an argument, through
 * Db.GetInstance(), and prints what each call gives back.
 * Usage: dotnet run --project examples/DbExample -- LSH001 LSH002
 */
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;

// Walks each serial number given on the command line through the request store: it inserts
// requests, reads them back, changes their status, deletes them, moves them to history, records a
// red information upload and a return message, then adds and cleans up stock warnings for a
// taxpayer number built from the first serial. Each result is printed through Print and Serials,
// so the output shows the effect of every step in order. With no argument it prints usage and
// exits with 1; otherwise it exits with 0.
if (args.Length == 0)
{
    Console.WriteLine("usage: DbExample FPQQLSH [FPQQLSH ...]");
    return 1;
}

var db = Db.GetInstance();
// The tests show ProcessDbBeforeInvoice raising this event when it clears a failed request, so the
// failed-status check below prints through this handler.
NoticeEventClass.DeleteInvoiceApplyEvent += a => Console.WriteLine($"  NoticeEventClass.DeleteInvoiceApply: {a.Fpqqlsh} {a.Status}");
void Print(string call, object result) => Console.WriteLine($"{call}: {result}");
// A null collection prints as "null", which is how a null result from GetFPRemainWarningItem
// shows; rows "a" and "b" print as "[a, b]".
string Serials<T>(IEnumerable<T> rows, Func<T, string> lsh) => rows == null ? "null" : "[" + string.Join(", ", rows.Select(lsh)) + "]";

// Requests stored ten minutes ago and still issuing, so the 300-second queries find them.
db.InsertInvoiceApply(null);
db.InsertInvoiceApply(args.Select(lsh => new InvoiceApply { Fpqqlsh = lsh, Fpjz = "0", Fplx = "1", Status = "开票中", Data = "{}", Ts = DateTime.Now.AddMinutes(-10) }).ToArray());
Print("InsertInvoiceApply, GetAllInvoiceApplys", Serials(db.GetAllInvoiceApplys(), a => a.Fpqqlsh + " " + a.Status));
Print("GetAllInvoiceApplysInprocess", Serials(db.GetAllInvoiceApplysInprocess(), a => a.Fpqqlsh));

foreach (var lsh in args)
{
    Console.WriteLine("== " + lsh);
    var apply = db.GetInvoiceApplyByFpqqlsh(lsh);
    Print("GetInvoiceApplyByFpqqlsh", apply.Fpqqlsh + " " + apply.Status + " " + apply.Ts);
    Print("GetInvoiceApplyByFpqqlshLimitTime", db.GetInvoiceApplyByFpqqlshLimitTime(lsh)?.Status ?? "null");
    // The stored request is still issuing, and the tests expect False for that case.
    Print("ProcessDbBeforeInvoice (开票中)", db.ProcessDbBeforeInvoice(apply));

    apply.Status = "开票失败";
    apply.ErrorMsg = "税控设备未连接";
    apply.Ts = DateTime.Now;
    db.UpdateInvoiceApply(apply);
    Print("UpdateInvoiceApply", db.GetInvoiceApplyByFpqqlsh(lsh).Status);
    // The tests expect True for a stored failed request, together with its deletion and the event,
    // so the next line prints "null".
    Print("ProcessDbBeforeInvoice (开票失败)", db.ProcessDbBeforeInvoice(apply));
    Print("  request after check", db.GetInvoiceApplyByFpqqlsh(lsh)?.Status ?? "null");

    apply.Status = "开票中";
    apply.ErrorMsg = null;
    // The check above deleted the row, so it is inserted again, back in the issuing status, before
    // DeleteApply can show its own effect.
    db.InsertInvoiceApply(new[] { apply });
    db.DeleteApply(apply);
    Print("DeleteApply", db.GetInvoiceApplyByFpqqlsh(lsh)?.Status ?? "null");

    // Inserted once more because DeleteApply removed it; MoveApplyToHis then removes it again and
    // writes the history row.
    db.InsertInvoiceApply(new[] { apply });
    var his = new InvoiceHis { Fpqqlsh = lsh, Fpjz = apply.Fpjz, Fplx = apply.Fplx, Status = "正在生成版式文件", Fpdm = "011001900111", Fphm = "12345678", Kprq = DateTime.Now.ToString("yyyyMMddHHmmss"), Data = apply.Data, Ts = DateTime.Now };
    db.MoveApplyToHis(apply, his);
    Print("MoveApplyToHis, request", db.GetInvoiceApplyByFpqqlsh(lsh)?.Status ?? "null");
    Print("GetInvoiceHisByFpqqlsh", db.GetInvoiceHisByFpqqlsh(lsh).Status);
    // Filtered to this serial because the in-process history holds rows from other serials and
    // earlier runs.
    Print("GetInprocessHisData", Serials(db.GetInprocessHisData().Where(h => h.Fpqqlsh == lsh), h => h.Fpqqlsh));
    his.Status = "开票成功";
    // The true or false result is printed together with the status read back after the update.
    Print("UpdateInvoiceHisStatus", db.UpdateInvoiceHisStatus(his) + " " + db.GetInvoiceHisByFpqqlsh(lsh).Status);
    Print("ProcessDbBeforeInvoice (in history)", db.ProcessDbBeforeInvoice(apply));

    // The "-HZ" suffix gives a serial of its own; according to the tests, the first call inserts a
    // history row and later calls update it.
    db.UpdateRedInfoUpload(new InvoiceHis { Fpqqlsh = lsh + "-HZ", Fplx = "0", Status = "红字信息表已上传", Ts = DateTime.Now });
    Print("UpdateRedInfoUpload", db.GetInvoiceHisByFpqqlsh(lsh + "-HZ").Status);

    db.InsertReturnMsg(new InvoiceReturn { Fpqqlsh = lsh, MqMessage = "{\"fpqqlsh\":\"" + lsh + "\"}", Status = "待回传", Ts = DateTime.Now });
    Print("InsertReturnMsg, GetAllInvoiceReturnMsg(待回传)", Serials(db.GetAllInvoiceReturnMsg("待回传"), r => r.Fpqqlsh));
    db.UpdateInvoiceReturnMsg(new InvoiceReturn { Fpqqlsh = lsh, Status = "已回传", Ts = DateTime.Now });
    // Filtered because rows in the returned status build up across runs.
    Print("UpdateInvoiceReturnMsg, GetAllInvoiceReturnMsg(已回传)", Serials(db.GetAllInvoiceReturnMsg("已回传").Where(r => r.Fpqqlsh == lsh), r => r.Fpqqlsh + " " + r.Status));
}

Print("GetAllInvoiceHises", Serials(db.GetAllInvoiceHises(), h => h.Fpqqlsh + " " + h.Status));

// Stock warnings: one from today and one eight days old, which the cleanup removes.
var nsrsbh = "91110000" + args[0];
db.InsertFPWarning(null);
db.InsertFPWarning(new[]
{
    new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "SK01", WarningNumber = 10, FPNumber = 3, WaringItem = "增值税普通发票余量不足", WarningTime = DateTime.Now },
    new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "SK02", WarningNumber = 10, FPNumber = 1, WaringItem = "增值税专用发票余量不足", WarningTime = DateTime.Now.AddDays(-8) }
});
var equipments = new List<string> { "SK01", "SK02" };
Print("InsertFPWarning, GetFPRemainWarningItem", Serials(db.GetFPRemainWarningItem(nsrsbh, equipments), w => w.EquipmentCode + " " + w.WaringItem + " " + w.FPNumber));
Print("GetFPRemainWarningItem (null list)", Serials(db.GetFPRemainWarningItem(nsrsbh, null), w => w.EquipmentCode));
// Removes warnings older than seven days, so SK02, dated eight days back, drops out and SK01
// stays.
db.DeleteFPWarningItem();
Print("DeleteFPWarningItem", Serials(db.GetFPRemainWarningItem(nsrsbh, equipments), w => w.EquipmentCode));
return 0;

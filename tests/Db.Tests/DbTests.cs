/*
 * xUnit tests that drive the singleton Db against its database file and check results only through
 * Db calls, apart from one direct SQLite look at the schema. Every test makes GUID serials, so
 * rows left by other tests or earlier runs never match its assertions, which filter by those
 * serials or compare positions. Rows are mostly left in place, so whole-table reads such as
 * GetAllInvoiceApplys grow with every run.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using Xunit;

namespace peldavik.windows.dzfp.DB.Tests
{
    /// <summary>
    /// One class, so the tests run one after another on the one shared database file. Each test
    /// uses serial numbers of its own.
    /// </summary>
    public class DbTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, but GetInstance hands back one shared object,
        /// as the first test asserts.
        /// </summary>
        private readonly Db db = Db.GetInstance();

        private static string NewSerial()
        {
            // The "N" format gives 32 hex digits without hyphens, a serial that no other test or
            // run will reuse.
            return Guid.NewGuid().ToString("N");
        }

        private static InvoiceApply Apply(string lsh, string status, DateTime ts)
        {
            return new InvoiceApply { Fpqqlsh = lsh, Fpjz = "0", Fplx = "1", Status = status, Data = "{}", Ts = ts };
        }

        private static InvoiceHis His(string lsh, string status)
        {
            // Fphm "12345678" is the value the history tests later expect to survive an update.
            return new InvoiceHis { Fpqqlsh = lsh, Fpjz = "0", Fplx = "1", Status = status, Fpdm = "011001900111", Fphm = "12345678", Kprq = "20261224120000", Data = "{}", Ts = DateTime.Now };
        }

        [Fact]
        public void GetInstanceCreatesStoreWithTablesAndIndexes()
        {
            Assert.Same(db, Db.GetInstance());
            // The store is opened here as a plain SQLite file, bypassing Db, to inspect its
            // schema.
            var file = Path.Combine(ConfigFileHelper.ConfigFolder(), "clientdb.dll");
            Assert.True(File.Exists(file));
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // Only names are checked, not columns or index definitions.
                var names = conn.Query<string>("select name from sqlite_master where type in ('table', 'index')").ToList();
                foreach (var name in new[] { "Invoice_Apply", "Invoice_His", "Invoice_ReturnMsg", "Invoice_WarningItem",
                                             "apply_fpqqlsh", "his_fpqqlsh", "his_hm_dm", "his_kprq", "fpqqlsh" })
                {
                    Assert.Contains(name, names);
                }
            }
        }

        [Fact]
        public void InvoiceApplyInsertQueryUpdateDelete()
        {
            string first = NewSerial(), second = NewSerial();
            db.InsertInvoiceApply(new[] { Apply(first, "开票中", DateTime.Now), Apply(second, "开票中", DateTime.Now) });

            var all = db.GetAllInvoiceApplys().Select(a => a.Fpqqlsh).ToList();
            // The later-inserted second is expected before first, that is, newest first; for
            // example, positions 3 and 4 pass. The ">= 0" guards against second being absent.
            Assert.True(all.IndexOf(second) < all.IndexOf(first) && all.IndexOf(second) >= 0);

            // A fixed time with whole seconds lets the read-back Ts be compared exactly.
            var ts = new DateTime(2026, 12, 1, 8, 30, 0);
            // Only Fpqqlsh, Status, ErrorMsg and Ts are set; the test expects Data to stay "{}",
            // so the update is matched by serial and leaves Data alone.
            db.UpdateInvoiceApply(new InvoiceApply { Fpqqlsh = first, Status = "开票失败", ErrorMsg = "设备离线", Ts = ts });
            var updated = db.GetInvoiceApplyByFpqqlsh(first);
            Assert.Equal(("开票失败", "设备离线", ts, "{}"), (updated.Status, updated.ErrorMsg, updated.Ts, updated.Data));

            db.DeleteApply(updated);
            Assert.Null(db.GetInvoiceApplyByFpqqlsh(first));
            // Only the matching serial is deleted.
            Assert.NotNull(db.GetInvoiceApplyByFpqqlsh(second));
        }

        [Fact]
        public void InsertInvoiceApplyOfNullStoresNothing()
        {
            // The counts are compared across the whole table, which relies on the tests running
            // one after another.
            var before = db.GetAllInvoiceApplys().Count();
            db.InsertInvoiceApply(null);
            Assert.Equal(before, db.GetAllInvoiceApplys().Count());
            // The lock was released: a writer still gets through.
            var lsh = NewSerial();
            db.InsertInvoiceApply(new[] { Apply(lsh, "开票中", DateTime.Now) });
            Assert.NotNull(db.GetInvoiceApplyByFpqqlsh(lsh));
        }

        // The 300-second rule
        [Fact]
        public void StalledQueriesReturnOnlyRequestsOlderThanFiveMinutes()
        {
            // 400 seconds is past the 300-second limit and 200 is within it, so both sides of the
            // limit are tested.
            string old = NewSerial(), fresh = NewSerial(), oldDone = NewSerial();
            db.InsertInvoiceApply(new[]
            {
                Apply(old, "开票中", DateTime.Now.AddSeconds(-400)),
                Apply(fresh, "开票中", DateTime.Now.AddSeconds(-200)),
                Apply(oldDone, "开票成功", DateTime.Now.AddSeconds(-400))
            });

            var stalled = db.GetAllInvoiceApplysInprocess().Select(a => a.Fpqqlsh).ToList();
            Assert.Contains(old, stalled);
            Assert.DoesNotContain(fresh, stalled);
            // Age alone is not enough here: a finished old request is left out.
            Assert.DoesNotContain(oldDone, stalled);

            Assert.Equal(old, db.GetInvoiceApplyByFpqqlshLimitTime(old).Fpqqlsh);
            Assert.Null(db.GetInvoiceApplyByFpqqlshLimitTime(fresh));
            // The time-limited lookup ignores status, so the old finished request is found, while
            // the fresh one gives null.
            Assert.NotNull(db.GetInvoiceApplyByFpqqlshLimitTime(oldDone));
        }

        [Fact]
        public void ProcessDbBeforeInvoiceAllowsNewAndOtherStatus()
        {
            var lsh = NewSerial();
            // With no stored row, the check allows issuing.
            Assert.True(db.ProcessDbBeforeInvoice(Apply(lsh, "开票中", DateTime.Now)));

            db.InsertInvoiceApply(new[] { Apply(lsh, "开票成功", DateTime.Now) });
            // A stored status that is neither issuing nor failed also allows it, and the row is
            // kept.
            Assert.True(db.ProcessDbBeforeInvoice(Apply(lsh, "开票中", DateTime.Now)));
            Assert.NotNull(db.GetInvoiceApplyByFpqqlsh(lsh));
        }

        [Fact]
        public void ProcessDbBeforeInvoiceRefusesIssuedAndClearsFailed()
        {
            string inHis = NewSerial(), issuing = NewSerial(), failed = NewSerial();
            // The move also works without an earlier insert and writes the history row.
            db.MoveApplyToHis(Apply(inHis, "开票成功", DateTime.Now), His(inHis, "开票成功"));
            // A serial already in history is refused.
            Assert.False(db.ProcessDbBeforeInvoice(Apply(inHis, "开票中", DateTime.Now)));

            db.InsertInvoiceApply(new[] { Apply(issuing, "开票中", DateTime.Now) });
            Assert.False(db.ProcessDbBeforeInvoice(Apply(issuing, "开票中", DateTime.Now)));
            Assert.NotNull(db.GetInvoiceApplyByFpqqlsh(issuing));

            db.InsertInvoiceApply(new[] { Apply(failed, "开票失败", DateTime.Now) });
            var raised = new List<InvoiceApply>();
            Action<InvoiceApply> handler = a => raised.Add(a);
            // The handler is removed in finally, so it does not leak into later tests, even when
            // the assertion throws.
            NoticeEventClass.DeleteInvoiceApplyEvent += handler;
            try
            {
                Assert.True(db.ProcessDbBeforeInvoice(Apply(failed, "开票中", DateTime.Now)));
            }
            finally
            {
                NoticeEventClass.DeleteInvoiceApplyEvent -= handler;
            }
            // The event fires once and carries the failed status of the stored row, not the
            // issuing status of the argument.
            Assert.Equal(("开票失败", failed), (raised.Single().Status, raised.Single().Fpqqlsh));
            Assert.Null(db.GetInvoiceApplyByFpqqlsh(failed));
        }

        [Fact]
        public void MoveApplyToHisAndHistoryQueries()
        {
            var lsh = NewSerial();
            var apply = Apply(lsh, "开票成功", DateTime.Now);
            db.InsertInvoiceApply(new[] { apply });
            db.MoveApplyToHis(apply, His(lsh, "正在生成版式文件"));

            Assert.Null(db.GetInvoiceApplyByFpqqlsh(lsh));
            var his = db.GetInvoiceHisByFpqqlsh(lsh);
            Assert.Equal(("正在生成版式文件", "12345678"), (his.Status, his.Fphm));
            // The new row comes first, so history is read newest first.
            Assert.Equal(lsh, db.GetAllInvoiceHises().First().Fpqqlsh);
            // The layout-file status counts as in process; once changed to 已完成, the row drops out.
            Assert.Contains(db.GetInprocessHisData(), h => h.Fpqqlsh == lsh);

            his.Status = "已完成";
            // True means a history row with this serial was updated.
            Assert.True(db.UpdateInvoiceHisStatus(his));
            Assert.Equal("已完成", db.GetInvoiceHisByFpqqlsh(lsh).Status);
            Assert.DoesNotContain(db.GetInprocessHisData(), h => h.Fpqqlsh == lsh);
        }

        [Fact]
        public void MoveApplyToHisUpdatesExistingHistoryRow()
        {
            var lsh = NewSerial();
            db.MoveApplyToHis(Apply(lsh, "开票成功", DateTime.Now), His(lsh, "正在生成版式文件"));
            var again = new InvoiceHis { Fpqqlsh = lsh, Status = "开票失败", ErrorMsg = "重复", Fphm = "99999999", Ts = DateTime.Now };
            db.MoveApplyToHis(Apply(lsh, "开票失败", DateTime.Now), again);

            var rows = db.GetAllInvoiceHises().Where(h => h.Fpqqlsh == lsh).ToList();
            // One row remains: the existing history row is updated, not duplicated. Status and
            // ErrorMsg are overwritten, but Fphm keeps 12345678, although the second move passed
            // 99999999.
            Assert.Equal(("开票失败", "重复", "12345678"), (rows.Single().Status, rows.Single().ErrorMsg, rows.Single().Fphm));
        }

        [Fact]
        public void UpdateInvoiceHisStatusOfMissingSerialIsFalse()
        {
            // No row with this serial exists, so the update reports false.
            Assert.False(db.UpdateInvoiceHisStatus(His(NewSerial(), "已完成")));
        }

        [Fact]
        public void UpdateRedInfoUploadInsertsThenUpdates()
        {
            var lsh = NewSerial();
            // No row exists yet, so the first call inserts.
            db.UpdateRedInfoUpload(new InvoiceHis { Fpqqlsh = lsh, Fplx = "0", Status = "待上传", Data = "{}", Ts = DateTime.Now });
            Assert.Equal("待上传", db.GetInvoiceHisByFpqqlsh(lsh).Status);

            // The second call updates the same row; Data stays "{}" though it is null in the
            // argument.
            db.UpdateRedInfoUpload(new InvoiceHis { Fpqqlsh = lsh, Status = "已上传", ErrorMsg = "ok", Ts = DateTime.Now });
            var rows = db.GetAllInvoiceHises().Where(h => h.Fpqqlsh == lsh).ToList();
            Assert.Equal(("已上传", "ok", "{}"), (rows.Single().Status, rows.Single().ErrorMsg, rows.Single().Data));

            var before = db.GetAllInvoiceHises().Count();
            // A null argument adds no row and throws nothing.
            db.UpdateRedInfoUpload(null);
            Assert.Equal(before, db.GetAllInvoiceHises().Count());
        }

        [Fact]
        public void ReturnMsgInsertQueryUpdate()
        {
            // The status gets a GUID appended, so only this test's messages match it.
            string status = "待回传" + NewSerial(), first = NewSerial(), second = NewSerial();
            db.InsertReturnMsg(new InvoiceReturn { Fpqqlsh = first, MqMessage = "1", Status = status, Ts = DateTime.Now });
            db.InsertReturnMsg(new InvoiceReturn { Fpqqlsh = second, MqMessage = "2", Status = status, Ts = DateTime.Now });
            db.InsertReturnMsg(null);
            // Sequence equality fixes the order: messages come back in insertion order, oldest
            // first, which is the reverse of the history and request reads.
            Assert.Equal(new[] { first, second }, db.GetAllInvoiceReturnMsg(status).Select(r => r.Fpqqlsh));

            db.UpdateInvoiceReturnMsg(new InvoiceReturn { Fpqqlsh = first, Status = "已回传", Ts = DateTime.Now });
            Assert.Equal(new[] { second }, db.GetAllInvoiceReturnMsg(status).Select(r => r.Fpqqlsh));
            // The message text survives the status change.
            Assert.Contains(db.GetAllInvoiceReturnMsg("已回传"), r => r.Fpqqlsh == first && r.MqMessage == "1");
        }

        [Fact]
        public void WarningItemsInsertQueryAndNullList()
        {
            var nsrsbh = NewSerial();
            db.InsertFPWarning(null);
            db.InsertFPWarning(new[]
            {
                new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "A", WarningNumber = 10, FPNumber = 2, WaringItem = "旧", WarningTime = DateTime.Now.AddHours(-1) },
                new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "B", WarningNumber = 10, FPNumber = 1, WaringItem = "新", WarningTime = DateTime.Now },
                new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "C", WarningNumber = 10, FPNumber = 0, WaringItem = "其他", WarningTime = DateTime.Now }
            });

            // C is outside the equipment list, and the rest come newest WarningTime first: 新, then
            // 旧, an hour older.
            var items = db.GetFPRemainWarningItem(nsrsbh, new List<string> { "A", "B" }).ToList();
            Assert.Equal(new[] { "新", "旧" }, items.Select(w => w.WaringItem));
            Assert.Equal(1, items[0].FPNumber);
            // A null equipment list gives null, not an empty sequence.
            Assert.Null(db.GetFPRemainWarningItem(nsrsbh, null));
        }

        [Fact]
        public void DeleteFPWarningItemRemovesItemsSevenDaysOld()
        {
            var nsrsbh = NewSerial();
            db.InsertFPWarning(new[]
            {
                new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "old", WarningTime = DateTime.Now.AddDays(-7).AddMinutes(-1) },
                new FPRemainWarningItem { Nsrsbh = nsrsbh, EquipmentCode = "recent", WarningTime = DateTime.Now.AddDays(-6).AddHours(-23) }
            });
            db.DeleteFPWarningItem();
            Assert.Equal(new[] { "recent" }, db.GetFPRemainWarningItem(nsrsbh, new List<string> { "old", "recent" }).Select(w => w.EquipmentCode));
        }
    }
}

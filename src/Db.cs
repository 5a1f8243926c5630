/*
 * Keeps the client's invoice data in a local SQLite file, reached through one shared Db object
 * that builds the schema on first use. Most public methods follow the same pattern. They take the
 * static reader/writer lock, reader for selects and writer for changes, and open a new connection
 * for the call. Changes run inside a transaction. Exceptions are logged and swallowed, so callers
 * get null, false or nothing back instead of an error. A request is checked with
 * ProcessDbBeforeInvoice before issuing, stored with InsertInvoiceApply, given its status with
 * UpdateInvoiceApply, and finally moved into history by MoveApplyToHis. Upload-status messages and
 * stock-warning rows have their own insert, query, update and cleanup methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NLog;
using System.IO;
using System.Data.SQLite;
using Dapper;
using Dapper.Contrib.Extensions;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.DB
{
    /// <summary>
    /// Singleton: the constructor is private, so every caller goes through GetInstance and shares
    /// the one instance and the one static lock.
    /// </summary>
    public sealed class Db
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built by the static initializer the first time the type is used, so the schema creation
        /// in the constructor runs once per AppDomain, before any query method can run.
        /// </summary>
        private static readonly Db Instance = new Db();
        private const string InvoiceApplyField = " Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts ";
        private const string InvoiceHisField = " Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts ";
        /// <summary>
        /// Shared by DeleteApply, MoveApplyToHis and ProcessDbBeforeInvoice. The Fpqqlsh index is
        /// not unique, so this removes every request row carrying that serial, not just one.
        /// </summary>
        private const string DeleteApplyOfLsh = "delete from Invoice_Apply where Fpqqlsh = @lsh";
        /// <summary>
        /// Used only by GetFPRemainWarningItem. The list leaves out Id, so warning items read back
        /// through it never have their Id filled.
        /// </summary>
        private const string InvoiceWarningItemField = " Nsrsbh,EquipmentCode,WarningNumber,WaringItem,WarningTime,FPNumber";
        private const string InvoiceReturnMsgField = " Id, Fpqqlsh, MqMessage, Status, ts ";
        /// <summary>
        /// Static and shared by all methods. Any number of readers may hold it at once, but a
        /// writer waits until all readers are gone and then blocks everyone else.
        /// </summary>
        static ReaderWriterLock _rwlock = new ReaderWriterLock();
        /// <summary>
        /// In milliseconds, so 60 seconds. When a lock cannot be taken in that time,
        /// AcquireReaderLock or AcquireWriterLock throws. The catch block logs it, and the finally
        /// block sees no lock held and logs the timeout message.
        /// </summary>
        private const int iTimeOut = 60000;
        /// <summary>
        /// 默认
        /// </summary>
        private Db()
        {
            // Any failure here is only logged, and the instance is still created. Missing tables
            // then surface later as query errors inside the other methods, which log them too.
            try
            {
                using (var conn = GetSqliteConnection(true))
                {
                    // Id INTEGER PRIMARY KEY makes Id the rowid, so SQLite assigns it on insert.
                    // The Id-ordered queries below use it as insertion order.
                    var sql1 = "CREATE TABLE IF NOT EXISTS Invoice_Apply(" +
                               "Id INTEGER PRIMARY KEY ASC, " +
                               "Fpqqlsh varchar(64), " +
                               "Fpjz varchar(1)," +
                                "Fplx varchar(1)," +
                               "Status varchar(20), " +
                               "ErrorMsg varchar(512), " +
                                "Data text, " +
                               "ts DATETIME DEFAULT CURRENT_TIMESTAMP )";

                    // Not unique, so several rows with the same Fpqqlsh can exist. The lookups
                    // below handle this by taking the first row returned.
                    var sql1a = "CREATE INDEX IF NOT EXISTS apply_fpqqlsh ON Invoice_Apply (Fpqqlsh)";

                    var sql2 = "CREATE TABLE IF NOT EXISTS Invoice_His(" +
                               "Id INTEGER PRIMARY KEY ASC, " +
                               "Fpqqlsh varchar(64), " +
                               "Fpjz varchar(1)," +
                                "Fplx varchar(1)," +
                                "Status varchar(20)," +
                                "ErrorMsg varchar(512), " +
                               "Fpdm varchar(12), " +
                               "Fphm varchar(8), " +
                                "Kprq varchar(14), " +
                               "Data text, " +
                               "ts DATETIME DEFAULT CURRENT_TIMESTAMP )";
                    var sql3 = "CREATE TABLE IF NOT EXISTS Invoice_ReturnMsg(" +
                               "Id INTEGER PRIMARY KEY ASC, " +
                               "Fpqqlsh varchar(64)," +
                                "Status varchar(20)," +
                                "MqMessage text, " +
                               "ts DATETIME DEFAULT CURRENT_TIMESTAMP )";
                    // WarningTime falls back to CURRENT_TIMESTAMP only when an insert leaves the
                    // column out. InsertFPWarning always supplies it, so that value is the one the
                    // seven-day cleanup measures.
                    var sql4 = "CREATE TABLE IF NOT EXISTS Invoice_WarningItem(" +
                               "Id INTEGER PRIMARY KEY ASC, " +
                               "Nsrsbh varchar(64)," +
                               "EquipmentCode varchar(64)," +
                               "WaringItem varchar(512)," +
                               "WarningNumber INTEGER," +
                               "FPNumber INTEGER," +
                                "WarningTime DATETIME DEFAULT CURRENT_TIMESTAMP) ";
                    var sql2a = "CREATE INDEX IF NOT EXISTS his_fpqqlsh ON Invoice_His (Fpqqlsh)";
                    var sql2b = "CREATE INDEX IF NOT EXISTS his_hm_dm ON Invoice_His (Fpdm, Fphm)";
                    var sql2c = "CREATE INDEX IF NOT EXISTS his_kprq ON Invoice_His (Kprq)";
                    var sql3a = "CREATE INDEX IF NOT EXISTS fpqqlsh ON Invoice_ReturnMsg (Fpqqlsh)";




                    // Tables come before indexes in this list because CREATE INDEX needs its table
                    // to exist. IF NOT EXISTS makes a rerun on an existing file harmless, but it
                    // never changes the columns of a table that is already there.
                    List<string> sqls = new List<string>()
                    {
                        sql1,
                        sql2,
                        sql3,
                        sql4,
                        sql1a,
                        sql2a,
                        sql2b,
                        sql2c,
                        sql3a
                    };
                    // One command object is reused for every statement. An exception from any
                    // statement ends the loop, so the statements after it are skipped.
                    SQLiteCommand cmd = new SQLiteCommand(conn);
                    foreach (var sql in sqls)
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("DB Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// Takes no lock and does no work. The instance already exists by the time this returns.
        /// </summary>
        public static Db GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; every method here
        /// wraps it in a using block. The configuration folder is created first, because SQLite can
        /// create a missing file but not a missing directory.
        /// </summary>
        private static SQLiteConnection GetSqliteConnection(bool open = true)
        {
            try
            {
                string path = ConfigFileHelper.ConfigFolder();
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The file lives in the configuration folder under a fixed name. Every connection
                // in the process opens that same file.
                SQLiteConnection dbConnection =
                    new SQLiteConnection("Data Source=" + path + "/clientdb.dll;Version=3;PRAGMA journal_mode=WAL");
                if (dbConnection.State != System.Data.ConnectionState.Open)
                    dbConnection.Open();
                return dbConnection;
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            // Reached only after the catch above has logged the real cause. The exception thrown
            // here carries a fixed message and does not wrap the original, so the log is the only
            // place the cause can be found.
            throw new Exception("创建数据库出错");
        }

        /// <summary>
        /// 获取最近的开票申请
        /// </summary>
        public IEnumerable<InvoiceApply> GetAllInvoiceApplys()
        {
            try
            {
                // Takes the reader lock inside the try, so a timeout is handled by the catch and
                // finally below like any other error.
                _rwlock.AcquireReaderLock(iTimeOut);
                // Newest first by Id, capped at 1000 rows, so older requests are left out once the
                // table grows past that.
                string sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts " +
                             " from Invoice_Apply order by id desc Limit 1000";
                using (var conn = GetSqliteConnection(true))
                {
                    // Dapper buffers the rows into a list by default, so the result stays usable
                    // after the connection is disposed when the using block ends.
                    return conn.Query<InvoiceApply>(sql);
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                // Releases only if this thread got the lock. When the acquire timed out there is
                // nothing to release, and the else branch logs the timeout instead.
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            // Reached only after an exception. An empty table gives an empty sequence instead, so
            // callers can tell a failure from no rows.
            return null;
        }

        /// <summary>
        /// 检查还在开票中的，时间超过5min的，条数
        /// </summary>
        public IEnumerable<InvoiceApply> GetAllInvoiceApplysInprocess()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // Selects requests still marked '开票中' whose ts is more than 300 seconds older than
                // SQLite's current local time. Example: a ts of 10:00:00 read at 10:06:00 gives
                // 360 > 300, so the row is returned; read at 10:04:00 it gives 240 and is not.
                string sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts " +
                             " from Invoice_Apply where Status = '开票中' " +
                             "and strftime('%s', datetime('now', 'localtime')) - strftime('%s', ts) > 300 " +
                             "order by id desc Limit 1000 ";
                using (var conn = GetSqliteConnection(true))
                {
                    return conn.Query<InvoiceApply>(sql);
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            return null;
        }

        /// <summary>
        /// 获取开票申请
        /// </summary>
        public InvoiceApply GetInvoiceApplyByFpqqlsh(string fpqqlsh)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                var sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts " +
                             " from Invoice_Apply where Fpqqlsh = @lsh";
                using (var conn = GetSqliteConnection(true))
                {
                    // With default buffering, Dapper already returns a list, so the cast on the
                    // next line normally succeeds and ToList is only a fallback.
                    var query = conn.Query<InvoiceApply>(sql, new { lsh = fpqqlsh });
                    var invoiceApplies = query as IList<InvoiceApply> ?? query.ToList();
                    if (invoiceApplies.Any())
                    {
                        // There is no ORDER BY, so when duplicate serials exist, which row comes
                        // first is up to SQLite.
                        return invoiceApplies.First();
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }


        public void UpdateInvoiceApply(InvoiceApply param)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Changes every request row with this serial, including duplicates, and
                        // overwrites ts with the caller's value. A serial that matches nothing
                        // updates zero rows, which is only logged.
                        var cnt = conn.Execute("update Invoice_Apply set Status = @status, ErrorMsg = @msg, Ts = @ts where Fpqqlsh = @lsh ",
                            new { status = param.Status, msg = param.ErrorMsg, lsh = param.Fpqqlsh, ts = param.Ts }, transaction);
                        logger.Info("更新开票数量：" + cnt);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// The lock is taken before the null check, so a null array still passes through the
        /// finally block and releases the lock.
        /// </summary>
        public void InsertInvoiceApply(InvoiceApply[] invoiceApply)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                if (invoiceApply == null)
                {
                    return;
                }
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Given an array, Dapper runs the insert once per element, binding
                        // parameters by property name, and cnt is the sum of rows. For example,
                        // three elements give cnt = 3. All of them commit together, so a failure
                        // in any element leaves none stored.
                        var cnt = conn.Execute("insert into Invoice_Apply(Fpqqlsh, Fpjz,Fplx,Status, ErrorMsg, Data, ts) " +
                                               "values(@Fpqqlsh, @Fpjz,@Fplx,@Status, @ErrorMsg, @Data, @Ts)", invoiceApply, transaction);
                        logger.Info("插入开票数量：" + cnt);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        public void DeleteApply(InvoiceApply apply)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Removes every request row for the serial. The transaction is committed
                        // even when nothing matched.
                        var cnt = conn.Execute(DeleteApplyOfLsh, new { lsh = apply.Fpqqlsh }, transaction);
                        if (cnt >= 1)
                        {
                            logger.Info("成功删除开票申请：" + apply.Fpqqlsh);
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        public IEnumerable<InvoiceHis> GetAllInvoiceHises()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // Same newest-first, 1000-row cap as the request list, applied to the history
                // table.
                string sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts " +
                             " from Invoice_His order by id desc Limit 1000";
                using (var conn = GetSqliteConnection(true))
                {
                    return conn.Query<InvoiceHis>(sql);
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }

        public bool UpdateInvoiceHisStatus(InvoiceHis param)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Changes only Status and ts. ErrorMsg and the invoice code, number and
                        // date columns keep their values.
                        var cnt = conn.Execute("update Invoice_His set Status = @status, Ts=@ts where Fpqqlsh=@lsh",
                            new { status = param.Status, ts = param.Ts, lsh = param.Fpqqlsh }, transaction);
                        logger.Info("更新历史数量：" + cnt);
                        transaction.Commit();
                        // True when at least one history row matched. A serial with no history row
                        // commits nothing and returns false.
                        return cnt >= 1;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException + "更新回传失败！");
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            // Also the result after an exception or a lock timeout, so false does not tell "no
            // such row" apart from a failure.
            return false;
        }

        public InvoiceHis GetInvoiceHisByFpqqlsh(string fpqqlsh)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // Reads history by serial. With duplicates, the row returned is the first SQLite
                // yields, as in GetInvoiceApplyByFpqqlsh.
                var sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts " +
                          " from Invoice_His where Fpqqlsh = @lsh ";
                using (var conn = GetSqliteConnection(true))
                {
                    var query = conn.Query<InvoiceHis>(sql, new { lsh = fpqqlsh });

                    var invoiceHises = query as IList<InvoiceHis> ?? query.ToList();
                    if (invoiceHises.Any())
                    {
                        return invoiceHises.First();
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }

        /// <summary>
        /// Moves a finished request into history in a single transaction. If any step throws, the
        /// transaction is disposed without a commit, so the request is not deleted and history is
        /// not touched.
        /// </summary>
        public void MoveApplyToHis(InvoiceApply apply, InvoiceHis his)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // The request is deleted using apply's serial, while the history steps
                        // below use his's serial. Callers pass the same serial in both to move one
                        // request.
                        var cnt = conn.Execute(DeleteApplyOfLsh, new { lsh = apply.Fpqqlsh }, transaction);
                        if (cnt >= 1)
                        {
                            logger.Info("成功删除开票申请：" + apply.Fpqqlsh);
                        }

                        // Update first: if history already holds this serial, only Status,
                        // ErrorMsg and ts are refreshed, and the row keeps its Fpdm, Fphm, Kprq
                        // and Data.
                        long effects = conn.Execute("update Invoice_His set Status = @status, ErrorMsg = @msg, ts=@ts where Fpqqlsh = @lsh",
                            new { status = his.Status, msg = his.ErrorMsg, lsh = his.Fpqqlsh, ts = his.Ts }, transaction);
                        logger.Info("更新历史数量：" + effects);
                        // Zero rows updated means no history row yet, so the whole object is
                        // inserted. Dapper.Contrib's Insert returns the new row's id, which
                        // replaces the update count in effects.
                        if (effects < 1)
                        {
                            effects = conn.Insert(his, transaction);
                            logger.Info("插入历史编号：" + effects);
                        }
                        // One commit covers both the delete and the history write, so a request
                        // can never be gone without a matching history row.
                        transaction.Commit();
                    }

                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 开票前检查历史表和申请表，已开具或开票中的不再开票，开票失败的申请先删除
        /// </summary>
        public bool ProcessDbBeforeInvoice(InvoiceApply apply)
        {
            // Takes the writer lock because it may delete a failed request, and it holds the lock
            // for both checks. Another thread therefore cannot insert the same serial between the
            // checks and the decision.
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        string fpqqlsh = apply.Fpqqlsh;
                        //------------------------------------------------
                        //检查his 表是否有数据
                        //------------------------------------------------
                        var sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts " +
                                      " from Invoice_His where Fpqqlsh = @lsh";
                        // Any history row for the serial means the invoice was already handled,
                        // and the method returns false so it is not issued twice.
                        var queryHis = conn.Query<InvoiceHis>(sql, new { lsh = fpqqlsh });

                        var queryHisList = queryHis as IList<InvoiceHis> ?? queryHis.ToList();
                        if (queryHisList.Count > 0)
                        {
                            // Returning here disposes the transaction without committing. Nothing
                            // has been written yet, so nothing is lost.
                            return false;
                        }
                        //------------------------------------------------
                        //检查申请表是否有数据
                        //------------------------------------------------
                        var sqlApply = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts " +
                                   "from Invoice_Apply where Fpqqlsh = @lsh";
                        var query = conn.Query<InvoiceApply>(sqlApply, new { lsh = fpqqlsh });
                        var invoiceApplies = query as IList<InvoiceApply> ?? query.ToList();
                        // Only the first request row for the serial is examined. Statuses other
                        // than the two below fall through and the method returns true.
                        if (invoiceApplies.Any())
                        {
                            var firstInvoiceApply = invoiceApplies.First();
                            //------------------------------------------------
                            //数据库中已经有此流水号且开票中
                            //------------------------------------------------
                            if (firstInvoiceApply != null && firstInvoiceApply.Status.Equals("开票中"))
                            {
                                return false;                               
                            }
                            //------------------------------------------------
                            //处理开票失败的数据
                            //------------------------------------------------
                            if (firstInvoiceApply != null && firstInvoiceApply.Status.Equals("开票失败"))
                            {
                                // A failed earlier attempt is cleared so the new request can be
                                // stored under the same serial. Every row with that serial is
                                // removed.
                                var cnt = conn.Execute(DeleteApplyOfLsh, new { lsh = apply.Fpqqlsh }, transaction);
                                if (cnt >= 1)
                                {
                                    logger.Info("成功删除开票申请：" + fpqqlsh);
                                }
                                // The notification is sent before the commit below, so it has
                                // already happened even if the commit later fails.
                                NoticeEventClass.DeleteInvoiceApply(firstInvoiceApply);
                            }
                        }
                       
                        // True means the caller may go on and issue the invoice: there is no
                        // history row, and any request that remains is neither issuing nor failed.
                        transaction.Commit();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
                // Any error, including a lock timeout, returns true, so issuing goes ahead when
                // the checks themselves could not run.
                return true;
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        /// <summary>
        /// GetInvoiceApplyByFpqqlshLimitTime
        /// </summary>
        public InvoiceApply GetInvoiceApplyByFpqqlshLimitTime(string fpqqlsh)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // Same 300-second rule as GetAllInvoiceApplysInprocess, but for one serial and
                // with no status filter. A request newer than five minutes gives null, just as a
                // missing one does.
                var sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Data, ts " +
                             " from Invoice_Apply where Fpqqlsh = @lsh " +
                             "and strftime('%s', datetime('now', 'localtime')) - strftime('%s', ts) > 300";
                using (var conn = GetSqliteConnection(true))
                {
                    var query = conn.Query<InvoiceApply>(sql, new { lsh = fpqqlsh });

                    var invoiceApplies = query as IList<InvoiceApply> ?? query.ToList();
                    if (invoiceApplies.Any())
                    {
                        return invoiceApplies.First();
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }

            return null;
        }

        /// <summary>
        /// GetInprocessHisData
        /// </summary>
        public IEnumerable<InvoiceHis> GetInprocessHisData()
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // History rows whose status is '正在生成版式文件', capped at 1000. There is no ORDER BY,
                // so which rows fall under the cap is not fixed.
                var sql = "select  Id, Fpqqlsh, Fpjz, Fplx, Status, ErrorMsg, Fpdm, Fphm, Kprq, Data, ts" +
                           " from Invoice_His where Status = '正在生成版式文件' Limit 1000";
                using (var conn = GetSqliteConnection(true))
                {
                    return conn.Query<InvoiceHis>(sql);
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }
        public IEnumerable<InvoiceReturn> GetAllInvoiceReturnMsg(string status)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // Ordered by Id ascending, oldest first, so messages come back in the order they
                // were stored, at most 1000 per call.
                var sql = "select  Id, Fpqqlsh, MqMessage, Status, ts " +
                          " from Invoice_ReturnMsg where  Status = @sta " +
                          " order by id asc Limit 1000";
                using (var conn = GetSqliteConnection(true))
                {
                    return conn.Query<InvoiceReturn>(sql, new { sta = status });
                }
            }
            catch (Exception e)
            {
                logger.Error("GetAllInvoiceReturnMsg Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }

        public void UpdateInvoiceReturnMsg(InvoiceReturn param)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Sets Status and ts on every message row with this serial. The affected
                        // count is not checked, so a serial that matches nothing still logs as
                        // updated.
                        conn.Execute("update Invoice_ReturnMsg set Status = @status ,Ts = @ts where Fpqqlsh = @lsh ",
                            new { status = param.Status, lsh = param.Fpqqlsh, ts = param.Ts }, transaction);
                        logger.Info("更新回传状态 fpqqlsh:" + param.Fpqqlsh + ",status:" + param.Status);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("UpdateInvoiceReturnMsg Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        public void InsertReturnMsg(InvoiceReturn invoiceReturn)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                // The null check comes after the lock is taken, so the finally block still
                // releases the lock on this early return.
                if (invoiceReturn == null)
                {
                    return;
                }
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        logger.Info("插入回传数据fpqqlsh:" + invoiceReturn.Fpqqlsh + ",status:" + invoiceReturn.Status);
                        // One row per call, with Dapper binding Fpqqlsh, Status, MqMessage and Ts
                        // from the object's properties of the same names.
                        conn.Execute("insert into Invoice_ReturnMsg(Fpqqlsh,Status,  MqMessage, ts) " +
                                     "values(@Fpqqlsh, @Status, @MqMessage, @Ts)", invoiceReturn, transaction);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("InsertReturnMsg Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
        /// <summary>
        /// 获取纳税人指定设备编号的预警条目
        /// </summary>
        public IEnumerable<FPRemainWarningItem> GetFPRemainWarningItem(string nsrsbh, List<string> equipments)
        {
            try
            {
                _rwlock.AcquireReaderLock(iTimeOut);
                // Dapper expands the array bound to @equipments into one parameter per element, so
                // the IN list grows with the number of device codes given.
                var wherestr = "EquipmentCode in @equipments";
                var sql = "select " + InvoiceWarningItemField + $" from Invoice_WarningItem where  Nsrsbh = @nsrsbh and  {wherestr} order by WarningTime desc Limit 1000";
                using (var conn = GetSqliteConnection(true))
                {
                    // A null equipments list throws at ToArray inside the try, so it is logged and
                    // the method returns null. The warning rows are newest first, capped at 1000.
                    return conn.Query<FPRemainWarningItem>(sql, new { nsrsbh, equipments = equipments.ToArray() });
                }
            }
            catch (Exception e)
            {
                logger.Error("GetFPRemainWarningItem Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsReaderLockHeld)
                {
                    _rwlock.ReleaseReaderLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
            return null;
        }

        public void InsertFPWarning(FPRemainWarningItem[] fpwarn)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                if (fpwarn == null)
                {
                    return;
                }
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Runs once per array element, and cnt is the total number inserted. All
                        // elements commit in one transaction, so either every warning is stored or
                        // none is.
                        var cnt =
                            conn.Execute(
                                "insert into Invoice_WarningItem(Nsrsbh,EquipmentCode,WarningNumber,FPNumber,WaringItem,WarningTime) " +
                                "values(@Nsrsbh,@EquipmentCode,@WarningNumber,@FPNumber,@WaringItem,@WarningTime)", fpwarn, transaction);
                        logger.Info("插入预警条目数量：" + cnt);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        public void DeleteFPWarningItem()
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // julianday gives days as a fraction, so a row qualifies once its
                        // WarningTime is at least seven full days older than the local clock.
                        // Example: a warning stored at 08:00 is deleted by a run at or after 08:00
                        // seven days later, but not by one at 07:59.
                        var cnt =
                            conn.Execute("delete from Invoice_WarningItem where julianday(datetime(CURRENT_TIMESTAMP,'localtime'))- julianday(WarningTime) >= 7 ; ", transaction);
                        if (cnt >= 1)
                        {
                            logger.Info("成功删除超过七天的预警数据:" + cnt + "条");
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }

        /// <summary>
        /// 专票红字发票信息单上传 插入或者更新
        /// </summary>
        public void UpdateRedInfoUpload(InvoiceHis his)
        {
            try
            {
                _rwlock.AcquireWriterLock(iTimeOut);
                // A null argument returns before any connection is opened.
                if (his == null)
                {
                    return;
                }
                using (var conn = GetSqliteConnection(true))
                {
                    using (var transaction = conn.BeginTransaction())
                    {
                        // Same update-then-insert as MoveApplyToHis, but it deletes no request
                        // row. An existing history row for the serial gets new Status, ErrorMsg
                        // and ts.
                        long effects = conn.Execute("update Invoice_His set Status = @status, ErrorMsg = @msg, ts=@ts where Fpqqlsh = @lsh",
                                                                                                                    new { status = his.Status, msg = his.ErrorMsg, lsh = his.Fpqqlsh, ts = his.Ts }, transaction);
                        logger.Info("更新历史数量：" + effects);
                        // No matching history row, so the full object is inserted through
                        // Dapper.Contrib, and its new id is logged.
                        if (effects < 1)
                        {
                            effects = conn.Insert(his, transaction);
                            logger.Info("插入红字申请表上传请求：" + effects);
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + System.Environment.NewLine + "StackTrace: " + e.StackTrace + System.Environment.NewLine + "InnerException: " + e.InnerException);
            }
            finally
            {
                if (_rwlock.IsWriterLockHeld)
                {
                    _rwlock.ReleaseWriterLock();
                }
                else
                {
                    logger.Error("获取数据库访问权限超时");
                }
            }
        }
    }
}

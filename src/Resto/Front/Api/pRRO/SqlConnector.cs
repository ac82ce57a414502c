/*
 * Owns the plugin's SQLite database file. It moves legacy database files from the old plugin data
 * folder to the new one, keeping a backup copy behind, then creates or upgrades the schema and
 * seeds or resets the offline timer row. After that it is the gateway for Database_Context work.
 * The static constructor migrates files once per process before first use. InitilizeConection must
 * run before SetChangesToDb or GetEntityFromDb, because it sets the dbFullPath both of them open.
 * All context work goes through the lock object handed in at construction.
 */
using pRRO.Database.Models;
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Web;

namespace Resto.Front.Api.pRRO
{
    public class SqlConnector
    {
        /// <summary>
        /// This lock object is shared with the caller, so every SqlConnector built with the same
        /// object serializes its database access with the others. The ref parameter only passes the
        /// current reference, and reassigning the caller's variable later has no effect here.
        /// </summary>
        private object locker;
        public SqlConnector(ref object _locker)
        {
            locker = _locker;
        }

        /// <summary>
        /// These paths stay null until InitilizeConection builds them from the database name, and
        /// both SetChangesToDb and GetEntityFromDb rely on dbFullPath.
        /// </summary>
        public string dbFullPath;
        public string oldDbFullPath;
        public string backupDbFullPath;
        /// <summary>
        /// The suffix is appended to the name without its extension, so a file "shop.db" is backed
        /// up in the old folder as "shop_backup_on_move.db".
        /// </summary>
        public static string backupSufix = "_backup_on_move.db";
        /// <summary>
        /// This becomes true only after every CREATE statement has run without an exception; if one
        /// throws, it stays false.
        /// </summary>
        public bool Db_exist { get; private set; }

        /// <summary>
        /// Runs once, before the first instance or static member is used. Directory.GetFiles needs
        /// the old folder to exist. Any exception thrown here surfaces as a
        /// TypeInitializationException, and after that the class cannot be used for the rest of the
        /// process.
        /// </summary>
        static SqlConnector()
        {
            string[] files = Directory.GetFiles(PrroPlugin.oldPathToPluginData);
            foreach (string file in files)
            {
                string filename = Path.GetFileName(file);
                if (filename.IsPrroDb())
                {
                    string filenamewithoutformat = Path.GetFileNameWithoutExtension(file);
                    // Backup файла
                    Logger logger = Logger.GetLogger();
                    logger.Info($"Move file {filename}");
                    // The backup is copied before the move, so the old folder keeps a copy even if
                    // the move fails. An existing backup with the same name is overwritten.
                    File.Copy(file, Path.Combine(PrroPlugin.oldPathToPluginData, filenamewithoutformat + backupSufix), true);
                    Directory.CreateDirectory(PrroPlugin.newPathToPluginData);
                    // File.Move throws if a file with the same name already exists in the new
                    // folder.
                    File.Move(file, Path.Combine(PrroPlugin.newPathToPluginData, filename));
                }
            }
        }

        /// <summary>
        /// The paths are joined with a backslash, so db_name "prro_1" gives "&lt;new
        /// folder&gt;\prro_1.db". A matching database still in the old folder, such as one the
        /// static migration did not pick up, is backed up and moved first, so the connection below
        /// opens the moved file.
        /// </summary>
        public void InitilizeConection(string db_name)
        {
            dbFullPath = PrroPlugin.newPathToPluginData + $"\\{db_name}.db";
            oldDbFullPath = PrroPlugin.oldPathToPluginData + $"\\{db_name}.db";
            backupDbFullPath = PrroPlugin.oldPathToPluginData + $"\\{db_name}{backupSufix}"; 
            //  Если файл базы данных уже тут, но в старом месте, мы делаем копию и переносим в новое место.
            if (File.Exists(oldDbFullPath))
            {
                // Backup файла

                Logger logger = Logger.GetLogger();
                logger.Info("Backup file " + oldDbFullPath);
                // The backup overwrites any earlier one, and it is made before the move so a
                // failed move still leaves a copy in the old folder.
                File.Copy(oldDbFullPath, backupDbFullPath, true);
                if (!Directory.Exists(PrroPlugin.newPathToPluginData))
                {
                    Directory.CreateDirectory(PrroPlugin.newPathToPluginData);
                }
                File.Move(oldDbFullPath, dbFullPath);
            }
            // SQLite creates the file on Open when it does not exist, so a first run starts with
            // an empty database that the scripts below fill.
            string connectString = "Data Source=" + dbFullPath + "; Version=3;";
            using (var sql = new SQLiteConnection(connectString))
            {
                // CREATE TABLE IF NOT EXISTS makes rerunning harmless, but it never changes a
                // table that already exists. Columns added later therefore need the ALTER
                // statements further down.
                string create_Check_Table_Script = "CREATE TABLE IF NOT EXISTS \"Closed_cheques\" (\"OrderId\" TEXT, \"OperationId\" TEXT, \"Xml\" TEXT, \"Cheque_number\" INTEGER, \"Fiscal_id\" TEXT, \"Queued\" INTEGER, \"IsCanceled\" INTEGER, \"PrepaymentsId\" TEXT, \"CreatedDate\" DATETIME, PRIMARY KEY(\"OperationId\"));";
                string create_Canceled_Check_Table_Script = "CREATE TABLE IF NOT EXISTS \"Canceled_cheques\" (\"OrderId\" TEXT, \"OperationId\" TEXT, \"Xml\" TEXT, \"Cheque_number\" INTEGER, \"Fiscal_id\" TEXT, \"Queued\" INTEGER, \"PrepaymentsId\" TEXT, \"CreatedDate\" DATETIME, PRIMARY KEY(\"OperationId\"));";
                string create_Prro_Info_Table_Script = "CREATE TABLE IF NOT EXISTS \"PrroInfo\" (\"FN\" TEXT NOT NULL, \"TN\" TEXT, \"ID\" TEXT, \"OfflineIsActive\" BOOLEAN DEFAULT 0, \"KeyInfo\" TEXT, \"CertExpDate\" DATETIME, \"DI\" INTEGER DEFAULT 1, \"GeneralChequeNumber\" INTEGER DEFAULT 1, \"FirstStartDate\" DATETIME, \"LastDocumentDate\" DATETIME, \"LastChequeDate\" DATETIME, \"OfflineEnabledDate\" DATETIME, \"LastMacBeforeOffline\" TEXT, \"CriticalError\" BOOLEAN, \"WrongHashCounter\" INTEGER, \"WrongHashDate\" DATETIME, \"IgnoreOfflineTime\" BOOLEAN DEFAULT 0);";
                string create_Current_Session_Table_Script = "CREATE TABLE IF NOT EXISTS \"Current_session\" (\"DeviceId\" TEXT, \"CashSum\" REAL DEFAULT 0, \"BankSum\" REAL DEFAULT 0, \"StartCashSum\" REAL DEFAULT 0, \"PayIn\" REAL DEFAULT 0, \"PayOut\" REAL DEFAULT 0, \"ChequeCount\" INTEGER DEFAULT 0, \"CancelChequeCount\" INTEGER DEFAULT 0, \"ChequeNumber\" INTEGER DEFAULT 1, \"ReturnedChequeCount\" INTEGER DEFAULT 0, \"Packet_id\" INTEGER, \"Last_MAC\" TEXT, \"OpenTime\" DATETIME, \"Last_cheque_id\" TEXT, \"Number\" INTEGER DEFAULT 0, \"IsOpened\" BOOLEAN DEFAULT 0, PRIMARY KEY(\"DeviceId\"));";

                string create_Offline_Timers_Table_Script = "CREATE TABLE IF NOT EXISTS \"Offline_timers\" (\"Lock_timer\" INTEGER, \"Offline_timer\" INTEGER);";
                string create_Offline_Ids_Table_Script = "CREATE TABLE IF NOT EXISTS \"Offline_Ids\" (\"Id\" TEXT NOT NULL, \"Issue_date\" DATETIME);";
                string create_Taxes_Circulation_Table_Script = "CREATE TABLE IF NOT EXISTS \"Taxes_Circulation\" (\"TaxId\" TEXT, \"BasicTaxPercent\" REAL, \"AdditionalFeePercent\" REAL, \"SalesSumForTax\" REAL DEFAULT 0, \"ReturnsSumForTax\" REAL DEFAULT 0, \"BasicTaxSum\" REAL DEFAULT 0, \"AdditionalFeeSum\" REAL DEFAULT 0, \"BasicTaxReturnSum\" REAL DEFAULT 0, \"AdditionalFeeReturnSum\" REAL DEFAULT 0, PRIMARY KEY(\"TaxId\"));";
                string create_Payments_Types_Table_Script = "CREATE TABLE IF NOT EXISTS \"Payments_Types\" (\"Name\" TEXT, \"Form\" INTEGER, \"SumIn\" REAL, \"SumOut\" REAL);";
                string create_Taxes_List_Table_Script = "CREATE TABLE IF NOT EXISTS \"Taxes_List\" (\"TaxId\" INTEGER, \"TaxName\" TEXT, \"TaxLetter\" TEXT, \"BasicTaxPercent\" REAL, \"AdditionalFeePercent\" REAL, \"Inclusion\" INTEGER, \"TaxAlgorithm\" INTEGER, \"CreatedDate\" DATETIME, PRIMARY KEY(\"TaxId\"));";
                string create_Z_Reports_Table_Script = "CREATE TABLE IF NOT EXISTS \"Z_Reports\" (\"Number\" INTEGER, \"Report\" TEXT, \"Fiscal_Id\" TEXT, \"CreatedDate\" DATETIME, PRIMARY KEY(\"Number\"));";
                string create_Lic_Data_Table_Script = "CREATE TABLE IF NOT EXISTS \"Lic_Data\" (\"Id\" TEXT, \"Cert\" TEXT, \"Signature\" TEXT, \"CreatedDate\" DATETIME, \"ExchangeDate\" DATETIME, PRIMARY KEY(\"Id\"));";

                string create_Queue_Table_Script = "CREATE TABLE IF NOT EXISTS \"Queue\" (\"Id\" INTEGER NOT NULL DEFAULT 0 UNIQUE, \"Xml\" TEXT, \"Document_number\" INTEGER, \"Type\" INTEGER, \"Hash_sum\" TEXT, \"PreviousHashSum\" TEXT, \"OfflineId\" TEXT, \"OrderId\" TEXT, \"CancelId\" TEXT, \"CreatedDate\" DATETIME, PRIMARY KEY(\"Id\" AUTOINCREMENT));";
                string create_SendedDocuments_Table_Script = "CREATE TABLE IF NOT EXISTS \"SendedDocuments\" (\"Id\" INTEGER NOT NULL DEFAULT 0 UNIQUE, \"Xml\" TEXT, \"Document_number\" INTEGER, \"Type\" INTEGER, \"Hash_sum\" TEXT, \"PreviousHashSum\" TEXT, \"OfflineId\" TEXT, \"IdFromTax\" TEXT, \"OrderId\" TEXT, \"CancelId\" TEXT, \"CreatedDate\" DATETIME, PRIMARY KEY(\"Id\" AUTOINCREMENT));";
                string create_LastKeyInfo_Table_Script = "CREATE TABLE IF NOT EXISTS \"LastKeyInfo\" (\"KeyId\" TEXT, \"KeyPath\" TEXT, \"ExpirationDate\" DATETIME, PRIMARY KEY(\"KeyId\"));";
                string create_OfflineTimer_Table_Script = "CREATE TABLE IF NOT EXISTS \"OfflineTimer\" (\"Id\" INTEGER NOT NULL DEFAULT 0 UNIQUE, \"MonthlyToOfflineTimer\" INTEGER, \"MonthlyToOfflineSendTimer\" INTEGER, \"LastOfflineStart\" DATETIME, \"LastOnlineStart\" DATETIME, \"OfflineCount\" INTEGER, \"ResetCounterDate\" DATETIME, PRIMARY KEY(\"Id\" AUTOINCREMENT));";
                string create_Synchronization_Table_Script = "CREATE TABLE IF NOT EXISTS \"Synchronization\" (\"SyncType\" TEXT, \"Revision\" INTEGER, \"RevisionId\" TEXT, \"LastDocumentNumber\" INTEGER, \"LastExchange\" DATETIME, \"DatabaseId\" TEXT, PRIMARY KEY(\"SyncType\"));";
                string create_Rounds_Table_Script = "CREATE TABLE IF NOT EXISTS \"Rounds\" (\"Id\" TEXT, \"RoundingUp\" REAL DEFAULT 0, \"RoundingDown\" REAL DEFAULT 0, \"RefundRoundingUp\" REAL DEFAULT 0, \"RefundRoundingDown\" REAL DEFAULT 0, \"ClearDateTime\" DATETIME);";

                // The command is built before Open and only executed after it; the connection must
                // be open before any ExecuteNonQuery.
                SQLiteCommand command = new SQLiteCommand(create_Check_Table_Script, sql);
                sql.Open();
                command.ExecuteNonQuery();
                new SQLiteCommand(create_Prro_Info_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Current_Session_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Offline_Timers_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Offline_Ids_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Taxes_Circulation_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Payments_Types_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Taxes_List_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Canceled_Check_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Z_Reports_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Lic_Data_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Queue_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_SendedDocuments_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_LastKeyInfo_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_OfflineTimer_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Synchronization_Table_Script, sql).ExecuteNonQuery();
                new SQLiteCommand(create_Rounds_Table_Script, sql).ExecuteNonQuery();
                // SQLite rejects adding a column that already exists, and the empty catch swallows
                // that error, so each block logs only when the column was really added.
                // IgnoreOfflineTime and both return-sum columns are already in the CREATE scripts,
                // so on a new file these three ALTERs fail quietly; they take effect only on older
                // files.
                try
                {
                    new SQLiteCommand("ALTER TABLE PrroInfo ADD COLUMN IgnoreOfflineTime BOOLEAN DEFAULT 0", sql).ExecuteNonQuery();
                    Logger.GetLogger().Info("Додано колонку IgnoreOfflineTime у PrroInfo");
                }
                catch { }

                try
                {
                    new SQLiteCommand("ALTER TABLE Taxes_Circulation ADD COLUMN BasicTaxReturnSum REAL DEFAULT 0", sql).ExecuteNonQuery();
                    Logger.GetLogger().Info("Додано колонку BasicTaxReturnSum у Taxes_Circulation");
                }
                catch { }

                try
                {
                    new SQLiteCommand("ALTER TABLE Taxes_Circulation ADD COLUMN AdditionalFeeReturnSum REAL DEFAULT 0", sql).ExecuteNonQuery();
                    Logger.GetLogger().Info("Додано колонку AdditionalFeeReturnSum у Taxes_Circulation");
                }
                catch { }

                // Rounds.PaymentName is not in the CREATE script, so this ALTER succeeds once, the
                // first time any file reaches this point, and fails quietly after that.
                try
                {
                    new SQLiteCommand("ALTER TABLE Rounds ADD COLUMN PaymentName TEXT", sql).ExecuteNonQuery();
                    Logger.GetLogger().Info("Додано колонку PaymentName у Rounds");
                    //Проставляем у записи
                    SetChangesToDb(db =>
                    {
                        Rounds rounds = db.Rounds.FirstOrDefault();
                        if (rounds != null && string.IsNullOrEmpty(rounds.PaymentName))
                        {
                            rounds.PaymentName = DocumentHandler.cashPayName;
                            db.SaveChanges();
                        }
                    });
                }
                catch { }
                sql.Close();
                Db_exist = true;
            }
            // After the schema exists, the offline timer must have one row, because later code
            // reads it with FirstOrDefault.
            using (var dbcont = new Database_Context(dbFullPath))
            {
                OfflineTimer offlineTimer = dbcont.OfflineTimer.FirstOrDefault();
                if (offlineTimer == null)
                {
                    // The seeded row gets Id 1 and default values in every other field.
                    dbcont.OfflineTimer.Add(new OfflineTimer { Id = 1 });
                    dbcont.SaveChanges();
                }
                else
                {
                    // The threshold is the most recent 15th on or before today. On March 10 it is
                    // AddDays(5) to March 15, then AddMonths(-1) to February 15. On March 20 it is
                    // AddDays(-5) to March 15 with no month shift. On March 15 itself it is March
                    // 15. A row last reset before that date has all three counters zeroed.
                    if (offlineTimer.ResetCounterDate < DateTime.Today.AddDays(15 - DateTime.Today.Day).AddMonths(DateTime.Today.Day < 15 ? -1 : 0)) // з останнього 15-го числа лічильники ще не скидали
                    {
                        Logger.GetLogger().Info("Reset offline timer counters");
                        offlineTimer.ResetCounterDate = DateTime.Now;
                        offlineTimer.OfflineCount = 0;
                        offlineTimer.MonthlyToOfflineSendTimer = 0;
                        offlineTimer.MonthlyToOfflineTimer = 0;
                        dbcont.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Each call gets a fresh context that is disposed when the action returns. Nothing is
        /// persisted unless the action calls SaveChanges itself, as the Rounds backfill does.
        /// InitilizeConection must have set dbFullPath first.
        /// </summary>
        public void SetChangesToDb(Action<Database_Context> action)
        {
            lock (locker)
            {
                //  Ваншот методы,  нельзя открывать одновременно два подключения, даже при чтении, так как при отсутствии очереди сохранения движение по очереди закончится на 1 элементе
                using (var dbcont = new Database_Context(dbFullPath))
                {
                    action.Invoke(dbcont);
                }
            }
        }

        /// <summary>
        /// This uses the same lock and a fresh context, which is disposed as the method returns.
        /// The function should therefore produce a finished value rather than something that still
        /// reads from the context later.
        /// </summary>
        public T GetEntityFromDb<T>(Func<Database_Context, T> action)
        {
            lock (locker)
            {
                //  Ваншот методы,  нельзя открывать одновременно два подключения, даже при чтении, так как при отсутствии очереди сохранения движение по очереди закончится на 1 элементе
                using (var dbcont = new Database_Context(dbFullPath))
                {
                    return action.Invoke(dbcont);
                }
            }
        }
    }
}

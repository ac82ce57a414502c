/*
 * EF6 context over a SQLite file of excise stamps that records when each stamp arrived with a
 * document, was scanned into an order and was closed in a paid order. InitConnection must be
 * called first: it stores the database path in a static field that the constructor reads, and it
 * creates the tables and columns. The On* methods look up the stamp by its mark, create the Stamp
 * if it is absent, attach a new mark record and save. Incoming marks are kept once per stamp,
 * while scanned and closed marks accumulate.
 */
using pRRO.Stamps.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace pRRO.StampsModels
{
    [DbConfigurationType(typeof(SQLiteConfiguration))]
    public class StampContext : DbContext
    {
        /// <summary>
        /// Builds a connection from the static path set by InitConnection; passing true gives the
        /// context ownership of the connection, so it is disposed with the context. Before
        /// InitConnection runs, the path is null and the data source is empty.
        /// </summary>
        public StampContext()
        : base(new SQLiteConnection("data source=" + m_fullPathtoDb), true)
        {
        }        

        public DbSet<Stamp> Stamps { get; set; }
        public DbSet<ScannedInOrderMark> ScannedInOrderMarks { get; set; }
        public DbSet<IncomingMark> IncomingMarks { get; set; }
        public DbSet<ClosedInOrderMark> ClosedInOrderMarks { get; set; }

        /// <summary>
        /// Records a closed-in-order mark for each non-empty mark and saves after each one, so if a
        /// save fails, the marks before it stay stored. A mark repeated in the list gets one
        /// ClosedInOrderMark per occurrence: the first pass adds the stamp, and the second finds it
        /// and appends.
        /// </summary>
        public async Task OnStampsPayment(IEnumerable<string> marks, string orderId, string orderNumber, string fn)
        {
            foreach (var mark in marks)
            {
                if (!string.IsNullOrEmpty(mark))
                {
                    // Include loads the stamp's existing closed marks so that the list checked
                    // below reflects them.
                    var stamp = Stamps.Include(s => s.ClosedInOrderMarks).FirstOrDefault(x => x.Id == mark);                

                    var markClosedInOrder = new ClosedInOrderMark
                    {
                        StampId = mark,
                        WhenClosedInOrderDate = DateTime.Now,
                        FiscalCashregisterNumber = fn,
                        SyrveOrderId = orderId,
                        SyrveOrderNumber = orderNumber
                    };

                    // An unknown mark creates a Stamp with this record as its only closed mark. A
                    // loaded list gets the record appended, and a null list is replaced by a new
                    // one holding it.
                    if (stamp is null)
                    {
                        Stamps.Add(new Stamp
                        {
                            Id = mark,
                            ClosedInOrderMarks = new List<ClosedInOrderMark>() { markClosedInOrder }
                        });
                    }
                    else if (stamp.ClosedInOrderMarks != null)
                    {
                        stamp.ClosedInOrderMarks.Add(markClosedInOrder);
                    }
                    else
                    {
                        stamp.ClosedInOrderMarks = new List<ClosedInOrderMark>() { markClosedInOrder };
                    }
                    await SaveChangesAsync();

                }
            }
        }

        /// <summary>
        /// Single-mark form of OnStampsPayment, without the empty-mark check. Find checks entities
        /// already tracked by this context before querying by key, and it loads no
        /// ClosedInOrderMarks itself. When the list is null, the else branch starts a new one, and
        /// EF inserts the new mark either way.
        /// </summary>
        public async Task OnStampPayment(string mark, string orderId, string orderNumber, string fn)
        {
            var stamp = Stamps.Find(mark);

            var markClosedInOrder = new ClosedInOrderMark
            {
                StampId = mark,
                WhenClosedInOrderDate = DateTime.Now,
                FiscalCashregisterNumber = fn,
                SyrveOrderId = orderId,
                SyrveOrderNumber = orderNumber
            };

            if (stamp is null)
            {
                Stamps.Add(new Stamp
                {
                    Id = mark,
                    ClosedInOrderMarks = new List<ClosedInOrderMark>() { markClosedInOrder }
                });
            }
            else if (stamp.ClosedInOrderMarks != null)
            {
                stamp.ClosedInOrderMarks.Add(markClosedInOrder);
            }
            else
            {
                stamp.ClosedInOrderMarks = new List<ClosedInOrderMark>() { markClosedInOrder };
            }
            await SaveChangesAsync();
        }

        /// <summary>
        /// Appends a ScannedInOrderMark stamped with the current time, creating the Stamp when the
        /// mark is new. Each call adds a row, so scanning the same mark into an order twice leaves
        /// two rows, and DishName is not filled here.
        /// </summary>
        public async Task OnStampScannedInOrder(string mark, string orderId, string orderNumber)
        {
            var stamp = Stamps.Find(mark);
            var markScannedInOrder = new ScannedInOrderMark() { StampId = mark, SyrveOrderId = orderId, SyrveOrderNumber = orderNumber, WhenScannedInOrderDate = DateTime.Now };

            if (stamp is null)
            {
                Stamps.Add(
                new Stamp
                {
                    Id = mark,
                    ScannedInOrderMarks = new List<ScannedInOrderMark>() { markScannedInOrder }
                });
            }
            else if (stamp.ScannedInOrderMarks != null)
            {
                stamp.ScannedInOrderMarks.Add(markScannedInOrder);
            }
            else
            {
                stamp.ScannedInOrderMarks = new List<ScannedInOrderMark>() { markScannedInOrder };
            }

            await SaveChangesAsync();
        }

        /// <summary>
        /// Records the first arrival of a stamp with a document. A new mark gets a Stamp and an
        /// IncomingMark, and a known stamp without one gets it added. A stamp that already has an
        /// IncomingMark is left unchanged, so its first IncomingDate and invoice number persist.
        /// </summary>
        public async Task OnStampScannedInDocument(string mark, DocumentType documentType, string invoiceNumber = null)
        {
            // Include loads IncomingMark so that the already-registered check below can see it.
            var stamp = Stamps.Include(s => s.IncomingMark).FirstOrDefault(x => x.Id == mark);
            if (stamp is null)
            {
                Stamps.Add(
                    new Stamp
                    {
                        Id = mark,
                        IncomingMark = new IncomingMark()
                        {
                            IncomingDate = DateTime.Now,
                            StampId = mark,
                            InvoiceNumber = invoiceNumber
                        }
                    });
                await SaveChangesAsync();
            }
            else
            {
                if(stamp.IncomingMark != null)
                {
                    // Returns without saving, so repeated scans never overwrite the first incoming
                    // record.
                    return;
                }
                stamp.IncomingMark = new IncomingMark()
                {
                    IncomingDate = DateTime.Now,
                    StampId = mark,
                    InvoiceNumber = invoiceNumber
                };
                await SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same as the three-argument overload, but it also stores the barcode, and only on a newly
        /// created Stamp; an existing stamp keeps its Barcode. A call with one string after
        /// documentType, such as (mark, type, "42"), binds to the other overload and sets
        /// invoiceNumber to "42".
        /// </summary>
        public async Task OnStampScannedInDocument(string mark, DocumentType documentType, string barcode, string invoiceNumber)
        {
            var stamp = Stamps.Include(s => s.IncomingMark).FirstOrDefault(x => x.Id == mark);
            if (stamp is null)
            {
                Stamps.Add(
                    new Stamp
                    {
                        Id = mark,
                        Barcode = barcode,
                        IncomingMark = new IncomingMark()
                        {
                            IncomingDate = DateTime.Now,
                            StampId = mark,
                            InvoiceNumber = invoiceNumber
                        }
                    });
                await SaveChangesAsync();
            }
            else
            {
                if (stamp.IncomingMark != null)
                {
                    return;
                }
                stamp.IncomingMark = new IncomingMark()
                {
                    IncomingDate = DateTime.Now,
                    StampId = mark,
                    InvoiceNumber = invoiceNumber
                };
                await SaveChangesAsync();
            }
        }

        /// <summary>
        /// Set by InitConnection, read by every StampContext constructor and shared by all
        /// instances.
        /// </summary>
        private static string m_fullPathtoDb;
        private static string dbFilename = "stamps.db";
        /// <summary>
        /// Stores the full path of stamps.db under the given folder for later contexts. It then
        /// opens a direct SQLite connection, which creates the file if it is absent, to add any
        /// missing tables and columns.
        /// </summary>
        public static void InitConnection(string pathToStampsFolder, string uid, string orgName, int crmid)
        {
            var path = Path.Combine(pathToStampsFolder, dbFilename);
            m_fullPathtoDb = path;
            var connStr = $"Data Source={path}; Version=3;";
            using (SQLiteConnection sqliteConn = new SQLiteConnection(connStr))
            {
                // ScannedInOrderMarks and ClosedInOrderMarks use an autoincrement Id, so one stamp
                // can have many rows. IncomingMarks uses StampId as its primary key, which allows
                // at most one row per stamp.
                string createStampsTable = "CREATE TABLE IF NOT EXISTS \"Stamps\" (\t\"Id\"\tTEXT, \"Barcode\" TEXT, \tPRIMARY KEY(\"Id\"));";

                string createScannedInOrderMarksTable = "CREATE TABLE IF NOT EXISTS \"ScannedInOrderMarks\" (\t\"Id\"\tINTEGER,\t\"WhenScannedInOrderDate\"\tTEXT,\t\"StampId\"\tTEXT, \"SyrveOrderNumber\" TEXT, \"SyrveOrderId\" TEXT, \"DishName\" TEXT, \tFOREIGN KEY(\"StampId\") REFERENCES \"Stamps\"(\"Id\"),\tPRIMARY KEY(\"Id\" AUTOINCREMENT));";

                string createIncomingMarksTable = "CREATE TABLE IF NOT EXISTS \"IncomingMarks\" (\t\"StampId\"\tTEXT,\t\"IncomingDate\"\tTEXT, \"InvoiceNumber\" TEXT, \tFOREIGN KEY(\"StampId\") REFERENCES \"Stamps\"(\"Id\"),\tPRIMARY KEY(\"StampId\"));";

                string createClosedInOrderMarksTable = "CREATE TABLE IF NOT EXISTS \"ClosedInOrderMarks\" (\t\"Id\"\tINTEGER,\t\"WhenClosedInOrderDate\"\tTEXT,\t\"StampId\"\tTEXT, \"SyrveOrderNumber\" TEXT, \"SyrveOrderId\" TEXT, \"FiscalCashregisterNumber\" TEXT, \"DishName\" TEXT, \tFOREIGN KEY(\"StampId\") REFERENCES \"Stamps\"(\"Id\"),\tPRIMARY KEY(\"Id\" AUTOINCREMENT));";


                sqliteConn.Open();
                SQLiteCommand createScannedInOrderTableCmd = new SQLiteCommand(createScannedInOrderMarksTable, sqliteConn);
                SQLiteCommand createIncomingTableCmd = new SQLiteCommand(createIncomingMarksTable, sqliteConn);
                SQLiteCommand createClosedInOrderTableCmd = new SQLiteCommand(createClosedInOrderMarksTable, sqliteConn);
                SQLiteCommand createStampTableCmd = new SQLiteCommand(createStampsTable, sqliteConn);
                // Stamps is created first, then the three tables whose StampId references it.
                createStampTableCmd.ExecuteNonQuery();
                createScannedInOrderTableCmd.ExecuteNonQuery();
                createIncomingTableCmd.ExecuteNonQuery();
                createClosedInOrderTableCmd.ExecuteNonQuery();

                // ALTER TABLE adds the column to a table that exists without it. Where the column
                // is already there, SQLite raises an error that the empty catch swallows, so both
                // statements can run on every start.
                try
                {
                    SQLiteCommand addInvoiceNumberToIncoming = new SQLiteCommand("ALTER TABLE IncomingMarks ADD COLUMN InvoiceNumber TEXT", sqliteConn);
                    addInvoiceNumberToIncoming.ExecuteNonQuery();
                }
                catch { }
                try
                {
                    SQLiteCommand addBarcodeToStamps = new SQLiteCommand("ALTER TABLE Stamps ADD COLUMN Barcode TEXT", sqliteConn);
                    addBarcodeToStamps.ExecuteNonQuery();
                }
                catch { }

                sqliteConn.Close();
            }
        }

        /// <summary>
        /// EF6 initializer that drops and recreates the database when the model changes. It then
        /// seeds four sample stamps, one incoming mark on the first and one scanned-in-order mark
        /// linked through the Stamp navigation property.
        /// </summary>
        public class StampDBInitializer : DropCreateDatabaseIfModelChanges<StampContext>
        {
            protected override void Seed(StampContext db)
            {
                var stamp1 = db.Stamps.Add(new Stamp
                {
                    Id = "JJH123456"
                });
                var stamp2 = db.Stamps.Add(new Stamp
                {
                    Id = "WWW123456"
                });
                var stamp3 = db.Stamps.Add(new Stamp
                {
                    Id = "QQH123456"
                });
                var stamp4 = db.Stamps.Add(new Stamp
                {
                    Id = "LLH123456"
                });
                db.SaveChanges();


                db.IncomingMarks.Add(
                    new IncomingMark
                    {
                        StampId = stamp1.Id,
                        IncomingDate = DateTime.Now                        
                    });


                db.ScannedInOrderMarks.Add(new ScannedInOrderMark
                {
                    WhenScannedInOrderDate = DateTime.Now,
                    Stamp = stamp1
                });

                db.SaveChanges();
                base.Seed(db);
            }
        }
    }
}

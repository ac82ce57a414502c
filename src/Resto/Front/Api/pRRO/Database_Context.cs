/*
 * Entity Framework 6 context over a SQLite database file, where each DbSet maps one entity class
 * to its table. Passing true with the connection hands ownership to the context, so disposing the
 * context also closes the SQLite connection. The attribute ties the context to its code-based
 * configuration.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.Entity;
using pRRO.Database.Models;

namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// The attribute selects the DbConfiguration class that EF uses for this context, rather than
    /// settings from the configuration file.
    /// </summary>
    [DbConfigurationType(typeof(global::pRRO.StampsModels.SQLiteConfiguration))]
    public class Database_Context : DbContext
    {
        /// <summary>
        /// The path is placed into the connection string exactly as given.
        /// </summary>
        public Database_Context(string db_full_path) : base(new SQLiteConnection
            ($"data source={db_full_path}"), true)
		{}

        public DbSet<Current_session> Sessions { get; set; }

        public DbSet<Documents_queue> Queue { get; set; }
        public DbSet<Sent_queue> SentQueue { get; set; }

        public DbSet<Closed_cheques> ClosedCheques { get; set; }

        public DbSet<Canceled_cheques> CanceledCheques { get; set; }

        public DbSet<PrroInfo> PRRO_Info { get; set; }

        public DbSet<Offline_timers> Timers { get; set; }

        public DbSet<Offline_Ids> OfflineIds  { get; set; }

        public DbSet<Taxes_Circulation> TaxesCirculation { get; set; }

        public DbSet<Payments_Types> PaymentsTypes { get; set; }

        public DbSet<Taxes_List> TaxesList { get; set; }

        /// <summary>
        /// BackupClient reads this set to choose which reports to upload.
        /// </summary>
        public DbSet<Z_Reports> ZReports { get; set; }
        
        public DbSet<Lic_Data> LicData { get; set; }

        public DbSet<QueueElement> OfflineQueues { get; set; }
        
        public DbSet<ArchivedQueueElement> ArchivedDocuments { get; set; }
        
        public DbSet<LastKeyInfo> LastKeyInfo { get; set; }

        public DbSet<OfflineTimer> OfflineTimer { get; set; }
        
        public DbSet<Synchronization> Synchronization { get; set; }
        public DbSet<Rounds> Rounds { get; set; }

        // The tables carry the class names.
        protected override void OnModelCreating(DbModelBuilder modelBuilder) =>
            modelBuilder.Conventions.Remove<System.Data.Entity.ModelConfiguration.Conventions.PluralizingTableNameConvention>();
    }
}

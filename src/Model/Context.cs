/*
 * Entity Framework Core context over SQLite with one table set per stored entity type. When no
 * options are passed in, it connects to a database file whose path is resolved once per process
 * and shared by every instance.
 */
using Microsoft.EntityFrameworkCore;
using System;
using TimeTracking.Model.DB;

namespace TimeTracking.Model
{
    public class Context : DbContext
    {
        /// <summary>
        /// DBPathProvider is read on first use and the result is cached for the whole process, so
        /// later changes to its value are not seen by new contexts.
        /// </summary>
        private static readonly Lazy<string> _dbPath = new Lazy<string>(() =>
        {
            return DBPathProvider.DBFullPath;
        });

        public Context()
        {
        }

        public Context(DbContextOptions<Context> options)
            : base(options)
        {
        }

        public DbSet<UserProfile> UserProfiles { get; set; }
        public DbSet<LoginResult> LoginResults { get; set; }
        public DbSet<WorkTime> WorkTime { get; set; }
        /// <summary>
        /// CardLogin is not configured in OnModelCreating; its key comes from its own [Key]
        /// attribute.
        /// </summary>
        public DbSet<CardLogin> CardLogs { get; set; }
        public DbSet<WorkTimeSync> WorkTimeSync { get; set; }
        public DbSet<WorkingTaskBase> Tasks { get; set; }
        public DbSet<DBVersion> DBVersion { get; set; }
        public DbSet<TimeTracking.Model.DB.UserWorkBreak> UserWorkBreaks { get; set; }
        public static string dbPath => _dbPath.Value;
        /// <summary>
        /// Cache=Shared lets connections in this process share one SQLite cache, and Pooling=True
        /// reuses opened connections.
        /// </summary>
        public string ConnectionString => "Data Source=" + dbPath + ";Cache=Shared;Pooling=True;";

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // Options given through the second constructor take precedence; the SQLite file path
            // is only the fallback.
            if (!options.IsConfigured)
                options.UseSqlite(ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<UserProfile>().HasKey(p => p.Id);
            modelBuilder.Entity<WorkTime>().HasKey(l => l.Id);
            // LoginResult rows are keyed by the access token text, so two results with the same
            // token cannot both be stored.
            modelBuilder.Entity<LoginResult>().HasKey(l => l.access_token);
            modelBuilder.Entity<WorkTimeSync>().HasKey(l => l.Id);
            modelBuilder.Entity<WorkingTaskBase>().HasKey(l => l.Id);
            modelBuilder.Entity<DBVersion>().HasKey(l => l.Id);
            modelBuilder.Entity<TimeTracking.Model.DB.UserWorkBreak>().HasKey(l => l.Id);
            // The UserId index is not unique, so one user can have many breaks, and lookups by
            // user avoid a full scan.
            modelBuilder.Entity<TimeTracking.Model.DB.UserWorkBreak>().HasIndex(w => w.UserId);
        }
    }
}

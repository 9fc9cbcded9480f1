/*
 * Maps audit records to a single SQLite table keyed by a generated Id, storing both timestamps as
 * Unix milliseconds and indexing the columns that queries filter and sort on. The value converters
 * let LINQ comparisons and ordering on timestamps run as integer operations in SQL, which the
 * retention cutoff and the repository's range filters depend on.
 */
using MibeNex.AuditServer.Entities;
using Microsoft.EntityFrameworkCore;

namespace MibeNex.AuditServer.Persistence;

/// <summary>
/// Entity Framework Core database context for the audit server.
/// Manages the audit entries table stored in SQLite.
/// </summary>
public class AuditDbContext : DbContext
{
    /// <summary>Initializes a new instance of the <see cref="AuditDbContext"/> class.</summary>
    /// <param name="options">The context options.</param>
    public AuditDbContext(DbContextOptions<AuditDbContext> options) : base(options) { }

    /// <summary>Gets or sets the audit entries table.</summary>
    public DbSet<AuditEntryEntity> AuditEntries { get; set; } = null!;

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<AuditEntryEntity>(entity =>
        {
            entity.HasKey(e => e.Id);
            // GetLastHashAsync treats the entry with the highest Id as the newest record.
            entity.Property(e => e.Id).ValueGeneratedOnAdd();

            // A value is read back with zero offset and any fraction of a millisecond is lost; the
            // Unix epoch is stored as 0 and one second later as 1000.
            entity.Property(e => e.ClientTimestamp)
                .HasConversion(
                    value => value.ToUnixTimeMilliseconds(),
                    value => DateTimeOffset.FromUnixTimeMilliseconds(value))
                .HasColumnType("INTEGER");

            entity.Property(e => e.ServerTimestamp)
                .HasConversion(
                    value => value.ToUnixTimeMilliseconds(),
                    value => DateTimeOffset.FromUnixTimeMilliseconds(value))
                .HasColumnType("INTEGER");

            entity.Property(e => e.AuditType).HasMaxLength(200).IsRequired();
            entity.Property(e => e.AuditSubType).HasMaxLength(200).IsRequired();
            entity.Property(e => e.SourceSystem).HasMaxLength(200).IsRequired();
            entity.Property(e => e.User).HasMaxLength(500).IsRequired();
            entity.Property(e => e.IpAddress).HasMaxLength(64).IsRequired();
            entity.Property(e => e.Message).IsRequired();
            entity.Property(e => e.Target).IsRequired();
            entity.Property(e => e.HashChain).HasMaxLength(64).IsRequired();
            entity.Property(e => e.RawJson).IsRequired();

            // Serves both the retention worker's cutoff scan and the descending sort used by
            // queries.
            entity.HasIndex(e => e.ServerTimestamp).HasDatabaseName("IX_AuditEntry_ServerTimestamp");
            // Because AuditType is the leading column, this composite index can also serve filters
            // on AuditType alone.
            entity.HasIndex(e => new { e.AuditType, e.AuditSubType }).HasDatabaseName("IX_AuditEntry_AuditType");
            entity.HasIndex(e => e.SourceSystem).HasDatabaseName("IX_AuditEntry_SourceSystem");
            entity.HasIndex(e => e.User).HasDatabaseName("IX_AuditEntry_User");
            entity.HasIndex(e => e.Target).HasDatabaseName("IX_AuditEntry_Target");
        });
    }
}

/*
 * Keeps, in a SQLite file through Entity Framework Core, each channel's auto-clear setting, one
 * expiry record per message waiting to be deleted, and per-guild settings. Callers create a
 * short-lived context for each piece of work and dispose it.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace CleanChat_AutoClearChannel
{
    public class DataModelContext : DbContext
    {
        public DbSet<AutoClearChannel> autoClearChannels { get; set; }
        public DbSet<ScheduledMessage> scheduledMessages { get; set; }
        public DbSet<GeneralGuildSettings> generalSettings { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // The relative path resolves against the process's working directory, which is why
            // BotFixture makes its test folder the current directory.
            options.UseSqlite("Data Source=data.db");
        }
    }

    public class AutoClearChannel
    {
        [Key]
        public int internalID { get; set; }
        public ulong channelID { get; set; }
        public ulong guildID { get; set; }
        public bool autoClearChannelEnabled { get; set; }
        /// <summary>
        /// Delay in milliseconds that Program adds to a message's arrival time to get its expire
        /// value.
        /// </summary>
        public long autoClearChannelValue { get; set; }
        public string lastRuntimeID { get; set; }
    }

    public class ScheduledMessage
    {
        [Key]
        public int internalID { get; set; }
        public ulong msgID { get; set; }
        public ulong guildID { get; set; }
        public ulong channelID { get; set; }
        /// <summary>
        /// Unix time in milliseconds; the record counts as expired once this is less than or equal
        /// to the current time.
        /// </summary>
        public long expire { get; set; }
    }

    public class GeneralGuildSettings
    {
        [Key]
        public int internalID { get; set; }
        public ulong guildID { get; set; }
        public bool forcePublicReply { get; set; }
    }
}

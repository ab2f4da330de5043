/*
 * Holds EF Core's current model snapshot for DataModelContext. The migrations tooling compares
 * this snapshot with the model built from code to work out what the next migration must change.
 * Its three entities and their columns match the target model recorded in AddedForcePublicReply
 * exactly, so the two must be kept in line whenever the model changes.
 */
using CleanChat_AutoClearChannel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CleanChat_AutoClearChannel.Migrations
{
    /// <summary>
    /// With no access modifier the class is internal. The attribute is what ties it to
    /// DataModelContext.
    /// </summary>
    [DbContext(typeof(DataModelContext))]
    class DataModelContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "3.1.2");

            // Entities are named here by their full type name as a string rather than by referring
            // to the CLR type.
            modelBuilder.Entity("CleanChat_AutoClearChannel.AutoClearChannel", b =>
            {
                // ValueGeneratedOnAdd means the database assigns the key on insert, so new rows
                // leave it unset.
                b.Property<int>("internalID").ValueGeneratedOnAdd().HasColumnType("INTEGER");

                b.Property<bool>("autoClearChannelEnabled").HasColumnType("INTEGER");

                b.Property<long>("autoClearChannelValue").HasColumnType("INTEGER");

                b.Property<ulong>("channelID").HasColumnType("INTEGER");

                b.Property<ulong>("guildID").HasColumnType("INTEGER");

                b.Property<string>("lastRuntimeID").HasColumnType("TEXT");

                b.HasKey("internalID");

                b.ToTable("autoClearChannels");
            });

            modelBuilder.Entity("CleanChat_AutoClearChannel.GeneralGuildSettings", b =>
            {
                b.Property<int>("internalID").ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // The bool is stored as an INTEGER column, because SQLite has no separate boolean
                // type.
                b.Property<bool>("forcePublicReply").HasColumnType("INTEGER");

                b.Property<ulong>("guildID").HasColumnType("INTEGER");

                b.HasKey("internalID");

                b.ToTable("generalSettings");
            });

            modelBuilder.Entity("CleanChat_AutoClearChannel.ScheduledMessage", b =>
            {
                b.Property<int>("internalID").ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<ulong>("channelID").HasColumnType("INTEGER");

                b.Property<long>("expire").HasColumnType("INTEGER");

                b.Property<ulong>("guildID").HasColumnType("INTEGER");

                b.Property<ulong>("msgID").HasColumnType("INTEGER");

                b.HasKey("internalID");

                b.ToTable("scheduledMessages");
            });
        }
    }
}

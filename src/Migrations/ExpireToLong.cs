/*
 * Records a model change without altering the database: Up and Down are empty, so applying or
 * reverting this migration issues no schema commands. Its target model differs from Initial's in
 * that ScheduledMessage.expire is a long rather than an int. Both types are declared with column
 * type INTEGER, so the stored column stays the same.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CleanChat_AutoClearChannel.Migrations
{
    [DbContext(typeof(DataModelContext))]
    [Migration("20200324122149_ExpireToLong")]
    public class ExpireToLong : Migration
    {
        /// <summary>
        /// No operations are needed, because the expire column keeps the INTEGER type it was
        /// created with in Initial.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.2");

            modelBuilder.Entity("CleanChat_AutoClearChannel.AutoClearChannel", b =>
                {
                    b.Property<int>("internalID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("autoClearChannelEnabled")
                        .HasColumnType("INTEGER");

                    // autoClearChannelValue is still an int in this snapshot; only expire changes
                    // to long at this step.
                    b.Property<int>("autoClearChannelValue")
                        .HasColumnType("INTEGER");

                    b.Property<ulong>("channelID")
                        .HasColumnType("INTEGER");

                    b.Property<string>("lastRuntimeID")
                        .HasColumnType("TEXT");

                    b.HasKey("internalID");

                    b.ToTable("autoClearChannels");
                });

            modelBuilder.Entity("CleanChat_AutoClearChannel.ScheduledMessage", b =>
                {
                    b.Property<int>("internalID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<ulong>("channelID")
                        .HasColumnType("INTEGER");

                    // expire is now a long, which widens the range of values the entity can hold
                    // while the SQLite column type stays INTEGER.
                    b.Property<long>("expire")
                        .HasColumnType("INTEGER");

                    b.Property<ulong>("guildID")
                        .HasColumnType("INTEGER");

                    b.Property<ulong>("msgID")
                        .HasColumnType("INTEGER");

                    b.HasKey("internalID");

                    b.ToTable("scheduledMessages");
                });
        }
    }
}

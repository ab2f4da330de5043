/*
 * Adds a non-nullable guildID column to the autoClearChannels table and records the model the
 * schema should match after that change. Entity Framework runs Up when migrating forward past this
 * step and Down when rolling it back. It uses BuildTargetModel as the snapshot of entity shapes at
 * this point, so the properties listed there must stay consistent with what Up and Down do.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CleanChat_AutoClearChannel.Migrations
{
    /// <summary>
    /// The migration id string sets the order among migrations; its prefix sorts after those of
    /// Initial and ExpireToLong, so this one is applied last of the three.
    /// </summary>
    [DbContext(typeof(DataModelContext))]
    [Migration("20200324142120_AddGuildID")]
    public class AddGuildID : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive 0 through defaultValue, which is what lets a NOT NULL column
            // be added to a table that already holds data.
            migrationBuilder.AddColumn<ulong>(
                name: "guildID",
                table: "autoClearChannels",
                nullable: false,
                defaultValue: 0ul);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes only guildID; the other columns of autoClearChannels and their row data are
            // kept.
            migrationBuilder.DropColumn(
                name: "guildID",
                table: "autoClearChannels");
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

                    b.Property<long>("autoClearChannelValue")
                        .HasColumnType("INTEGER");

                    b.Property<ulong>("channelID")
                        .HasColumnType("INTEGER");

                    // guildID is a ulong stored in an INTEGER column, matching the column Up adds.
                    b.Property<ulong>("guildID")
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

/*
 * Creates the two tables of the data model, autoClearChannels and scheduledMessages, each keyed by
 * an auto-incremented integer internalID. Up builds both tables, and Down drops both.
 * BuildTargetModel describes the entity shapes right after creation, and later migrations extend
 * that shape. Every column except lastRuntimeID is non-nullable.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CleanChat_AutoClearChannel.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to DataModelContext, so it is applied only
    /// through that context's migration history.
    /// </summary>
    [DbContext(typeof(DataModelContext))]
    [Migration("20200324121017_Initial")]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // autoClearChannels starts without a guildID column, with autoClearChannelValue as int
            // and lastRuntimeID as a nullable string. The Sqlite:Autoincrement annotation makes
            // SQLite assign internalID on insert without reusing the value of a deleted row.
            migrationBuilder.CreateTable(
                name: "autoClearChannels",
                columns: table => new
                {
                    internalID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    channelID = table.Column<ulong>(nullable: false),
                    autoClearChannelEnabled = table.Column<bool>(nullable: false),
                    autoClearChannelValue = table.Column<int>(nullable: false),
                    lastRuntimeID = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // internalID is the only key, so nothing here stops two rows from sharing the
                    // same channelID.
                    table.PrimaryKey("PK_autoClearChannels", x => x.internalID);
                });

            // Unlike autoClearChannels, scheduledMessages carries guildID from the start, and its
            // expire column begins as an int.
            migrationBuilder.CreateTable(
                name: "scheduledMessages",
                columns: table => new
                {
                    internalID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    msgID = table.Column<ulong>(nullable: false),
                    guildID = table.Column<ulong>(nullable: false),
                    channelID = table.Column<ulong>(nullable: false),
                    expire = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_scheduledMessages", x => x.internalID);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping both tables discards all their rows and returns the database to having
            // neither table.
            migrationBuilder.DropTable(
                name: "autoClearChannels");

            migrationBuilder.DropTable(
                name: "scheduledMessages");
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

                    b.Property<int>("autoClearChannelValue")
                        .HasColumnType("INTEGER");

                    // ulong properties such as channelID are declared with INTEGER column type,
                    // SQLite's storage class for whole numbers.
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

                    // expire is an int in this first snapshot; ExpireToLong later records it as a
                    // long.
                    b.Property<int>("expire")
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

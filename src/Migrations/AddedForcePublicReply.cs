/*
 * Schema migration for DataModelContext that adds the generalSettings table, which stores a
 * per-guild forcePublicReply flag. Up creates the table and Down drops it again, so the two calls
 * must stay mirror images. BuildTargetModel records the whole model as it stands once this
 * migration is applied, and the tooling compares against it when working with later migrations. It
 * describes all three tables, autoClearChannels, generalSettings and scheduledMessages, even
 * though Up only touches one of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CleanChat_AutoClearChannel.Migrations
{
    /// <summary>
    /// These attributes bind the migration to DataModelContext and give it the identifier that EF
    /// Core uses to order migrations and record which ones are applied.
    /// </summary>
    [DbContext(typeof(DataModelContext))]
    [Migration("20200601165002_AddedForcePublicReply")]
    public class AddedForcePublicReply : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // internalID is a SQLite autoincrement primary key. No index or unique constraint is
            // created on guildID, so the schema itself allows several rows for the same guild.
            migrationBuilder.CreateTable(name: "generalSettings", columns: table => new
            {
                internalID = table.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
                guildID = table.Column<ulong>(nullable: false),
                forcePublicReply = table.Column<bool>(nullable: false)
            }, constraints: table => { table.PrimaryKey(name: "PK_generalSettings", x => x.internalID); });
        }

        /// <summary>
        /// Dropping the table also discards every stored forcePublicReply value. The other tables
        /// are left unchanged.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "generalSettings");
        }

        /// <summary>
        /// Both bool and ulong properties are mapped to the SQLite INTEGER column type.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "3.1.2");

            modelBuilder.Entity("CleanChat_AutoClearChannel.AutoClearChannel", b =>
            {
                b.Property<int>("internalID").ValueGeneratedOnAdd().HasColumnType("INTEGER");

                b.Property<bool>("autoClearChannelEnabled").HasColumnType("INTEGER");

                b.Property<long>("autoClearChannelValue").HasColumnType("INTEGER");

                b.Property<ulong>("channelID").HasColumnType("INTEGER");

                b.Property<ulong>("guildID").HasColumnType("INTEGER");

                // lastRuntimeID is the only reference-type property in the model, so it is the
                // only column that can be null.
                b.Property<string>("lastRuntimeID").HasColumnType("TEXT");

                b.HasKey("internalID");

                b.ToTable("autoClearChannels");
            });

            modelBuilder.Entity("CleanChat_AutoClearChannel.GeneralGuildSettings", b =>
            {
                b.Property<int>("internalID").ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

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

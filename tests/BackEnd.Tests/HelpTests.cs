/*
 * Checks startup and how replies are routed. It covers database migration state and gateway
 * readiness, help delivery by DM, per-command help and unknown commands. It also covers the
 * forcePublicReply guild setting that moves replies into the channel, and the footer that echoes
 * the invoking command.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CleanChat_AutoClearChannel.Tests
{
    [Collection("bot")]
    public class HelpTests
    {
        private readonly BotFixture bot;

        public HelpTests(BotFixture bot)
        {
            this.bot = bot;
        }

        [Fact]
        public void StartMigratesTheDatabaseAndConnects()
        {
            using (var db = new DataModelContext())
            {
                // Exactly four migrations are applied, none remain pending, and the model matches
                // the last migration.
                Assert.Equal(4, db.Database.GetAppliedMigrations().Count());
                Assert.Empty(db.Database.GetPendingMigrations());
                Assert.False(db.Database.HasPendingModelChanges());
            }
            // The bot's captured output must show that the gateway reached its ready state.
            Assert.Contains("Gateway: Ready", bot.output());
        }

        [Fact]
        public async Task HelpSendsTheHelpFileByDM()
        {
            var reply = await bot.reply("help");
            Assert.Equal(bot.ownerDM.ToString(), reply.str("channel"));
            // The DM content must equal the help file under src/Resources byte for byte.
            Assert.Equal(File.ReadAllText(Path.Combine(bot.root, "src", "Resources", "help.txt")), reply.str("content"));
        }

        [Fact]
        public async Task HelpWithACommandSendsItsDocumentation()
        {
            var known = await bot.reply("help purge");
            Assert.Equal(bot.ownerDM.ToString(), known.str("channel"));
            Assert.Equal("Command purge", known.embed().str("title"));
            Assert.Contains("regex:", known.embed().str("description"));

            var unknown = await bot.reply("help nosuch");
            Assert.Equal("No result", unknown.embed().str("title"));
            Assert.Equal("There is no command with name: nosuch", unknown.embed().str("description"));
        }

        [Fact]
        public async Task ForcePublicReplyAnswersInTheChannel()
        {
            using (var db = new DataModelContext())
            {
                // With forcePublicReply set for this guild, every reply checked below should land
                // in the general channel.
                db.generalSettings.Add(new GeneralGuildSettings { guildID = bot.guild, forcePublicReply = true });
                db.SaveChanges();
            }
            try
            {
                Assert.Equal(bot.general.ToString(), (await bot.reply("help")).str("channel"));
                Assert.Equal(bot.general.ToString(), (await bot.reply("help purge")).str("channel"));
                var status = await bot.reply("status");
                Assert.Equal(bot.general.ToString(), status.str("channel"));
                // A null recipient means the status reply was not sent by DM.
                Assert.Null(status.str("recipient"));
            }
            finally
            {
                // The setting is removed in finally, so later tests get DM replies again even if
                // an assertion above fails.
                using (var db = new DataModelContext())
                {
                    db.generalSettings.RemoveRange(db.generalSettings);
                    db.SaveChanges();
                }
            }
        }

        [Fact]
        public async Task RepliesGoByDMWithTheCommandInTheFooter()
        {
            var reply = await bot.reply("purge 1 <@" + bot.member + ">");
            Assert.Equal(bot.owner.ToString(), reply.str("recipient"));
            Assert.Equal("Error!", reply.embed().str("title"));
            // The footer shows the command with the bot prefix and the user mention rendered as
            // names.
            Assert.Equal("You wrote '@AutoClearBot#0003 purge 1 @member#0002'", reply.embed().str("footer"));

            var unknown = await bot.reply("nosuch");
            Assert.Equal("Unknown command.", unknown.embed().str("description"));
        }
    }
}

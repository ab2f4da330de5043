/*
 * End-to-end tests that drive the bot through the shared BotFixture. Each test posts messages into
 * the general channel and issues a command. It then polls the channel until the messages that
 * should go are gone, and checks that the ones that should survive are still there. The
 * constructor empties the stored auto-clear channels first, so the status and reset tests see only
 * the rows they seed.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CleanChat_AutoClearChannel.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection run one after another rather than in parallel, so tests
    /// in different classes do not interleave their messages in the shared channels.
    /// </summary>
    [Collection("bot")]
    public class CommandTests
    {
        private readonly BotFixture bot;

        public CommandTests(BotFixture bot)
        {
            this.bot = bot;
            // xUnit builds a new instance for every test, so this wipe runs before each test, not
            // once per class.
            using (var db = new DataModelContext())
            {
                db.autoClearChannels.RemoveRange(db.autoClearChannels);
                db.SaveChanges();
            }
        }

        private async Task waitGone(ulong channel, params ulong[] ids)
        {
            // Deletion is awaited by polling rather than checked at once, so the test does not
            // depend on how quickly deletions take effect.
            await BotFixture.waitUntil(async () => !(await bot.messages(channel)).Intersect(ids).Any());
        }

        private async Task assertLeft(ulong channel, params ulong[] ids)
        {
            // Counts how many of the given ids are still present; equality with ids.Length means
            // every one survived, provided the ids are distinct.
            Assert.Equal(ids.Length, (await bot.messages(channel)).Intersect(ids).Count());
        }

        [Fact]
        public async Task PurgeDeletesRecentMessagesButPinnedAndOldOnes()
        {
            // Five messages go in: three recent ones, one pinned and one backdated 20 days.
            var fresh = new[] { await bot.post(bot.general, bot.member, "a"), await bot.post(bot.general, bot.member, "b"), await bot.post(bot.general, bot.owner, "c") };
            var pinned = await bot.post(bot.general, bot.member, "pinned", pinned: true);
            var old = await bot.post(bot.general, bot.member, "old", ageDays: 20);
            var reply = await bot.reply("purge 6");
            // The reply must count the three recent messages as purged and the pinned and old
            // messages as not purged.
            Assert.StartsWith("3 messages purged successfully(!), but 2 messages could not be purged", reply.embed().str("description"));
            await waitGone(bot.general, fresh);
            await assertLeft(bot.general, pinned, old);

            var more = new[] { await bot.post(bot.general, bot.member, "d"), await bot.post(bot.general, bot.member, "e") };
            // "p" is accepted as a short form of purge; on full success no reply comes, and the
            // command message itself stays in the channel.
            var command = await bot.command("p 3");
            await waitGone(bot.general, more);
            await assertLeft(bot.general, command);
            // A full success replies nothing, so the next reply is the one to the next command.
            Assert.Equal("No result", (await bot.reply("help nosuch")).embed().str("title"));

            // A count of 1 is refused, and the reply carries the maximum-count message.
            Assert.StartsWith("You can at maximum delete 100 messages", (await bot.reply("purge 1")).embed().str("description"));
        }

        [Fact]
        public async Task PurgeWithAUserDeletesOnlyTheirMessages()
        {
            var owners = await bot.post(bot.general, bot.owner, "mine");
            var members = new[] { await bot.post(bot.general, bot.member, "x"), await bot.post(bot.general, bot.member, "y") };
            // The user argument is written as a mention, "<@" + id + ">"; only that user's
            // messages are removed and the owner's message stays.
            await bot.command("purge 4 <@" + bot.member + ">");
            await waitGone(bot.general, members);
            await assertLeft(bot.general, owners);
        }

        [Fact]
        public async Task PurgeWithAUserAndAFilterDeletesTheirMatchingMessages()
        {
            var match = await bot.post(bot.general, bot.member, "has Xylophone");
            var other = await bot.post(bot.general, bot.member, "nothing");
            var owners = await bot.post(bot.general, bot.owner, "has x too");
            // contains:x matches "has Xylophone" despite the capital X. "nothing" has no x, and
            // the owner's "has x too" matches but is written by another user, so both stay.
            await bot.command("purge 4 <@" + bot.member + "> contains:x");
            await waitGone(bot.general, match);
            await assertLeft(bot.general, other, owners);

            var letters = await bot.post(bot.general, bot.member, "abc");
            var number = await bot.post(bot.general, bot.member, "123");
            // ^\D+$ matches text made only of non-digits, so "abc" goes and "123" stays.
            await bot.command("purge 4 <@" + bot.member + "> regex:^\\D+$");
            await waitGone(bot.general, letters);
            await assertLeft(bot.general, number);
        }

        [Fact]
        public async Task PurgeFiltersMatchWithoutRegardToCase()
        {
            var hello = await bot.post(bot.general, bot.member, "Hello there");
            var bye = await bot.post(bot.general, bot.member, "goodbye");
            // "hello" matches "Hello there" regardless of case; "goodbye" does not contain it and
            // is checked again at the end.
            await bot.command("purge 3 contains:hello");
            await waitGone(bot.general, hello);
            await assertLeft(bot.general, bye);

            var starts = await bot.post(bot.general, bot.member, "Start middle");
            var ends = await bot.post(bot.general, bot.member, "middle End");
            // startswith:START matches "Start middle", and endswith:end below matches "middle
            // End", both only when case is ignored.
            await bot.command("purge 3 startswith:START");
            await waitGone(bot.general, starts);
            await bot.command("purge 3 endswith:end");
            await waitGone(bot.general, ends);
            await assertLeft(bot.general, bye);

            var digits = await bot.post(bot.general, bot.member, "ABC123");
            var letters = await bot.post(bot.general, bot.member, "abcdef");
            // Ignoring case, "ABC123" fits ^abc\d+$, while "abcdef" fails because \d+ needs at
            // least one digit.
            await bot.command("purge 3 regex:^abc\\d+$");
            await waitGone(bot.general, digits);
            await assertLeft(bot.general, letters);

            var number = await bot.post(bot.general, bot.member, "456");
            await bot.command("purge 4 regex:^\\D+$");
            await waitGone(bot.general, letters);
            await assertLeft(bot.general, number);
        }

        [Fact]
        public async Task PurgeFiltersByImageAndRejectsUnknownFilters()
        {
            // The image message has empty text, so only the image filter can select it.
            var image = await bot.post(bot.general, bot.member, "", image: true);
            var text = await bot.post(bot.general, bot.member, "plain");
            await bot.command("purge 3 withimage");
            await waitGone(bot.general, image);
            await assertLeft(bot.general, text);

            // The first image was deleted above, so a new one is posted for the withoutimage
            // check.
            image = await bot.post(bot.general, bot.member, "", image: true);
            await bot.command("purge 4 withoutimage");
            await waitGone(bot.general, text);
            await assertLeft(bot.general, image);

            // An unknown filter must be rejected before anything is deleted; the reply lists the
            // accepted filters, and the image survives.
            var reply = await bot.reply("purge 2 bogus:x");
            Assert.StartsWith("Unknown filter argument: `bogus:x`", reply.embed().str("description"));
            Assert.Contains("- withoutimage", reply.embed().str("description"));
            await assertLeft(bot.general, image);
        }

        [Fact]
        public async Task StatusListsThisServersEnabledChannels()
        {
            using (var db = new DataModelContext())
            {
                // Five rows are seeded: two enabled ones for real channels of this guild, a
                // disabled duplicate for autoclear, one for another guild (5), and one for channel
                // 123, which is not one of the fixture's channels.
                db.autoClearChannels.AddRange(
                    new AutoClearChannel { guildID = bot.guild, channelID = bot.general, autoClearChannelEnabled = true, autoClearChannelValue = 5400000 },
                    new AutoClearChannel { guildID = bot.guild, channelID = bot.autoclear, autoClearChannelEnabled = true, autoClearChannelValue = 90000 },
                    new AutoClearChannel { guildID = bot.guild, channelID = bot.autoclear, autoClearChannelEnabled = false, autoClearChannelValue = 60000 },
                    new AutoClearChannel { guildID = 5, channelID = bot.general, autoClearChannelEnabled = true, autoClearChannelValue = 7200000 },
                    new AutoClearChannel { guildID = bot.guild, channelID = 123, autoClearChannelEnabled = true, autoClearChannelValue = 1000 });
                db.SaveChanges();
            }
            // The command "bl" is expected to produce the status listing.
            var text = (await bot.reply("bl")).embed().str("description");
            // 5400000 ms is 1 h 30 min, shown as `1h30m`; 90000 ms below is 1 min 30 s, shown as
            // `1m30s`.
            Assert.Contains("- <#" + bot.general + ">\n    ↳ Auto Clears Channel After: `1h30m`", text);
            Assert.Contains("- <#" + bot.autoclear + ">\n    ↳ Auto Clears Channel After: `1m30s`", text);
            // Splitting on the arrow gives one more piece than there are arrows, so this asserts
            // exactly two listed channels.
            Assert.Equal(2, text.Split("↳").Length - 1);
            using (var db = new DataModelContext())
            {
                // After status runs, the row for channel 123 must no longer be stored.
                Assert.False(db.autoClearChannels.Any(a => a.channelID == 123));
            }
        }

        [Fact]
        public async Task ResetRemovesThisServersChannelsOnlyWhenSure()
        {
            using (var db = new DataModelContext())
            {
                db.autoClearChannels.AddRange(
                    new AutoClearChannel { guildID = bot.guild, channelID = bot.autoclear, autoClearChannelEnabled = true, autoClearChannelValue = 1000 },
                    new AutoClearChannel { guildID = 5, channelID = 6, autoClearChannelEnabled = true, autoClearChannelValue = 1000 });
                db.SaveChanges();
            }
            // Without the exact word I_AM_SURE, the reply repeats the confirmation instructions
            // and the rows stay, as the count below checks.
            Assert.Contains("@AutoClearBot#0003 reset I_AM_SURE", (await bot.reply("reset")).embed().str("description"));
            Assert.Contains("@AutoClearBot#0003 reset I_AM_SURE", (await bot.reply("reset maybe")).embed().str("description"));
            using (var db = new DataModelContext())
            {
                Assert.Equal(2, db.autoClearChannels.Count());
            }

            var done = await bot.reply("reset I_AM_SURE");
            Assert.Equal("Your server Test Server has been reset.", done.embed().str("description"));
            using (var db = new DataModelContext())
            {
                // Only this guild's rows are removed; the row for guild 5 remains.
                Assert.Equal((ulong)5, db.autoClearChannels.Single().guildID);
            }
        }

        [Fact]
        public async Task CommandsAreRefusedWithoutManageServerOrOutsideAServer()
        {
            var kept = await bot.post(bot.general, bot.member, "kept");
            // The member lacks Manage Server, so the refusal goes to them directly and their
            // message is not deleted.
            var refused = await bot.reply("purge 5", author: bot.member);
            Assert.Equal(bot.member.ToString(), refused.str("recipient"));
            Assert.Equal("You need the Manage Server permission to use this command.", refused.embed().str("description"));
            await assertLeft(bot.general, kept);

            // Sent from the owner's DM channel, the command is refused there because it is not a
            // server text channel.
            var inDM = await bot.reply("status", channel: bot.ownerDM);
            Assert.Equal(bot.ownerDM.ToString(), inDM.str("channel"));
            Assert.Equal("This command can only be used in a server's text channel.", inDM.embed().str("description"));
        }
    }
}

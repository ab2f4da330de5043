/*
 * Checks end to end, through the shared BotFixture, that messages in the auto-clear channel are
 * removed once their 1500 ms delay has passed, and that stale records are dropped. The tests read
 * and write the bot's own data.db, because the fixture makes the bot's folder the working
 * directory.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CleanChat_AutoClearChannel.Tests
{
    [Collection("bot")]
    public class AutoClearTests
    {
        private readonly BotFixture bot;

        public AutoClearTests(BotFixture bot)
        {
            this.bot = bot;
            // xUnit builds a new instance for each test, so each test starts with exactly one
            // enabled auto-clear channel, with a 1500 ms delay.
            using (var db = new DataModelContext())
            {
                db.autoClearChannels.RemoveRange(db.autoClearChannels);
                db.autoClearChannels.Add(new AutoClearChannel { guildID = bot.guild, channelID = bot.autoclear, autoClearChannelEnabled = true, autoClearChannelValue = 1500 });
                db.SaveChanges();
            }
        }

        private static bool recorded(params ulong[] ids)
        {
            using (var db = new DataModelContext())
            {
                // True when any of the ids still has a record, so !recorded means none of them has
                // one.
                return db.scheduledMessages.Any(m => ids.Contains(m.msgID));
            }
        }

        [Fact]
        public async Task MessagesInAnAutoClearChannelAreDeletedOnceExpired()
        {
            var expiring = new[] { await bot.post(bot.autoclear, bot.member, "one"), await bot.post(bot.autoclear, bot.owner, "two") };
            var pinned = await bot.post(bot.autoclear, bot.member, "pinned", pinned: true);
            var general = await bot.post(bot.general, bot.member, "stays");
            // Waits until at least one of the two expiring messages has a record.
            await BotFixture.waitUntil(() => Task.FromResult(recorded(expiring)));

            await BotFixture.waitUntil(async () => !(await bot.messages(bot.autoclear)).Intersect(expiring).Any(), 30);
            // The pinned message's record must also be gone, while the checks below require the
            // message itself to remain in the channel.
            await BotFixture.waitUntil(() => Task.FromResult(!recorded(expiring.Append(pinned).ToArray())), 30);
            Assert.Contains(pinned, await bot.messages(bot.autoclear));
            Assert.Contains(general, await bot.messages(bot.general));
            Assert.False(recorded(general));
        }

        [Fact]
        public async Task RecordsOfMissingMessagesAndDisabledChannelsAreForgotten()
        {
            var kept = await bot.post(bot.general, bot.member, "not auto-cleared");
            using (var db = new DataModelContext())
            {
                long past = DateTimeOffset.Now.ToUnixTimeMilliseconds() - 1000;
                // Message 12345 was never posted but sits in an enabled channel; kept exists but
                // its channel is not enabled. Both records expired a second ago.
                db.scheduledMessages.AddRange(
                    new ScheduledMessage { msgID = 12345, channelID = bot.autoclear, guildID = bot.guild, expire = past },
                    new ScheduledMessage { msgID = kept, channelID = bot.general, guildID = bot.guild, expire = past });
                db.SaveChanges();
            }
            await BotFixture.waitUntil(() => Task.FromResult(!recorded(12345, kept)), 30);
            Assert.Contains(kept, await bot.messages(bot.general));
        }
    }
}

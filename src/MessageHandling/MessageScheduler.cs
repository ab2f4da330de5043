/*
 * Decides when deletion may start, and reads the expiry records that Program writes for incoming
 * messages. Readiness is the only state kept between calls; it is set by the client's Ready event
 * and combined with each guild's connection state. Every database method opens and disposes its
 * own DataModelContext, so calls share no tracked entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Discord;
using Discord.WebSocket;

namespace CleanChat_AutoClearChannel.MessageHandling
{
    /// <summary>
    /// Reads and removes the records of messages waiting in scheduledMessages for MessageDeleter.
    /// </summary>
    internal class MessageScheduler
    {
        private readonly DiscordSocketClient client;
        /// <summary>
        /// Set by Ready and never cleared here, so after a reconnect only the guilds' IsConnected
        /// holds deletion back.
        /// </summary>
        private bool ready;

        public MessageScheduler(DiscordSocketClient client)
        {
            this.client = client;
            client.Ready += () =>
            {
                ready = true;
                return Task.CompletedTask;
            };
        }

        public bool ReadyToDelete()
        {
            // False before the first Ready and while any cached guild is disconnected; with no
            // guilds at all, All yields true.
            return ready && client.Guilds.All(g => g.IsConnected);
        }

        /// <summary>
        /// The messages whose expire has passed. Records whose channel or message is gone, and
        /// those of channels no longer enabled for auto-clear, are forgotten without a deletion.
        /// </summary>
        public async Task<List<IMessage>> GetExpiredMessagesAsync(bool forgetMissing, bool forgetDisabled)
        {
            var messages = new List<IMessage>();
            // Unix milliseconds, the same unit Program uses when it stores expire.
            var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            using (var db = new DataModelContext())
            {
                // Loaded once as a list of channel ids, so each record's check runs in memory.
                var enabled = db.autoClearChannels.Where(a => a.autoClearChannelEnabled).Select(a => a.channelID).ToList();
                // ToList finishes the database read before the loop awaits message fetches and
                // marks removals.
                foreach (var record in db.scheduledMessages.Where(m => m.expire <= now).ToList())
                {
                    // Records are dropped only when the matching flag is true; otherwise they stay
                    // and are checked again on the next call.
                    if (forgetDisabled && !enabled.Contains(record.channelID))
                    {
                        db.scheduledMessages.Remove(record);
                        continue;
                    }
                    // A channel that is not cached, or is not a text channel, is treated the same
                    // as a missing message.
                    var message = client.GetChannel(record.channelID) is ITextChannel channel ? await channel.GetMessageAsync(record.msgID) : null;
                    if (message != null)
                    {
                        messages.Add(message);
                    }
                    else if (forgetMissing)
                    {
                        db.scheduledMessages.Remove(record);
                    }
                }
                // One save applies every removal; records of messages that were found stay until
                // DeleteDatapointsAsync removes them.
                db.SaveChanges();
            }
            return messages;
        }

        public Task DeleteDatapointsAsync(List<ulong> msgIDs)
        {
            using (var db = new DataModelContext())
            {
                db.scheduledMessages.RemoveRange(db.scheduledMessages.Where(m => msgIDs.Contains(m.msgID)));
                db.SaveChanges();
            }
            return Task.CompletedTask;
        }

        public long GetNextExpire()
        {
            using (var db = new DataModelContext())
            {
                // Casting to long? makes Min of an empty table give null instead of throwing,
                // which becomes -1.
                return db.scheduledMessages.Min(m => (long?)m.expire) ?? -1;
            }
        }
    }
}

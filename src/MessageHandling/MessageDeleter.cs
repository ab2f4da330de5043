/*
 * Runs a polling loop that deletes expired chat messages through the Discord client and then
 * removes their records from the scheduler. The loop idles while paused, while logged out or while
 * the scheduler is not ready. Otherwise it runs a deletion pass once the known next expiry has
 * passed, or once 10 seconds have gone by since the last pass. After each pass it asks the
 * scheduler for the next expiry, so nextDelete and lastDeletion carry the timing from one pass to
 * the next. Kill ends the loop at the top of its next iteration.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Discord;
using Discord.Net;
using Discord.WebSocket;

namespace CleanChat_AutoClearChannel.MessageHandling
{
    internal class MessageDeleter
    {
        /// <summary>
        /// RUN is the first member and so the default value, which means a new deleter starts in
        /// RUN unless status is set otherwise.
        /// </summary>
        public enum DeleteStatus
        {
            RUN,
            PAUSED,
            STOP
        }

        /// <summary>
        /// Unix time in milliseconds of the last pass. Because it starts at construction time, the
        /// 10-second fallback pass first comes 10 s after construction.
        /// </summary>
        public long lastDeletion = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        /// <summary>
        /// Unix time in milliseconds of the next expiry, taken from the scheduler. -1 means none is
        /// known, which leaves only the 10 s fallback. The initial 0 is at or before now, so the
        /// first ready iteration runs a pass at once.
        /// </summary>
        public long nextDelete;
        public DeleteStatus status;
        private readonly DiscordSocketClient client;

        public MessageDeleter(DiscordSocketClient client)
        {
            this.client = client;
        }

        public async void DeleteMessagesAsync()
        {
            Logger.Log("MessagesDeleter has started", LogSeverity.Info, "MessageDeleter");

            while (status != DeleteStatus.STOP)
            {
                if (status == DeleteStatus.PAUSED || client.LoginState != LoginState.LoggedIn ||
                    !Program.scheduler.ReadyToDelete())
                {
                    Thread.Sleep(1000);
                    continue;
                }

                var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                // && binds tighter than ||. For example, with nextDelete at -1 and lastDeletion
                // 5000 ms ago the loop waits; once 10000 ms have passed it runs a pass.
                if (nextDelete != -1 && nextDelete <= now || now - lastDeletion >= 10000)
                {
                    var messages = Program.scheduler.GetExpiredMessagesAsync(true, true).GetAwaiter().GetResult();
                    var deletedMessages = new List<ulong>();

                    foreach (var message in messages)
                        try
                        {
                            if (!message.IsPinned)
                                await message.DeleteAsync();

                            // Pinned messages are not deleted but are still recorded, so their
                            // scheduler entries are dropped and they are not picked up again.
                            deletedMessages.Add(message.Id);
                        }
                        catch (HttpException ex)
                        {
                            // A Forbidden error in a guild text channel is recorded as handled so
                            // that it is not retried on every pass. Any other failure leaves the
                            // record in place, so the message is tried again on a later pass.
                            if (ex.HttpCode == HttpStatusCode.Forbidden)
                            {
                                if (message.Channel is SocketTextChannel channel)
                                {
                                    deletedMessages.Add(message.Id);
                                    Logger.Log("Missing Permission: May not delete in message " + message.Id +
                                               " in " + channel.Guild.Name + " (id: " + channel.Guild.Id + ")",
                                        LogSeverity.Warning, "MessageDeleter");
                                    continue;
                                }
                            }

                            Logger.Log(
                                new LogMessage(LogSeverity.Error, "MessageDeleter",
                                    "Message deletion failed for " + message.Id, ex));
                        }

                    // Uses the time taken before the pass, so the 10 s window is counted from the
                    // start of the pass.
                    lastDeletion = now;

                    if (deletedMessages.Count > 0) await Program.scheduler.DeleteDatapointsAsync(deletedMessages);

                    nextDelete = Program.scheduler.GetNextExpire();

                    // Skips the 100 ms sleep so the new nextDelete is checked straight away.
                    continue;
                }

                Thread.Sleep(100);
            }

            Logger.Log("MessageDeleter has stopped", LogSeverity.Warning, "MessageDeleter");
        }

        public void Kill()
        {
            // Only sets the flag. A pass already in progress finishes before the loop sees STOP
            // and exits.
            status = DeleteStatus.STOP;
        }
    }
}

/*
 * Bulk-deletes recent messages in a text channel, chosen by count and optionally by author and a
 * content filter. Each overload checks the count, fetches that many of the latest messages and
 * narrows them. It then drops pinned messages and those 14 days old or more, deletes the rest in
 * one DeleteMessagesAsync call, and reports how many candidates were left behind. ApplyFilter
 * turns a prefix-style argument into a predicate. The Where chains are deferred, so every Count()
 * re-runs the predicates.
 */
using CleanChat_AutoClearChannel;
using Discord;
using Discord.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel.Commands
{
    [CleanChatPreCondition]
    public class Purge : ModuleBase<CommandContext>
    {
        [Command("purge")]
        [Alias("p")]
        public async Task Execute(int howMany)
        {
            // Counts outside 2 to 100 are refused before anything is fetched: 1 and 101 are
            // rejected, while 2 and 100 go through.
            if (howMany > 100 || howMany<2) {
                Util.sendEmbed(this.Context, "You can at maximum delete 100 messages per execution, and you can at minumum delete 2 messages using this command");
                return;
            }
            if (Context.Channel is ITextChannel tc) {
                int originalCount;
                // The fetch covers the latest howMany messages, which can include the invoking
                // command itself. That message is removed next, so fewer than howMany candidates
                // may remain.
                var msgs = await tc.GetMessagesAsync(howMany).FlattenAsync();
                msgs = msgs.Where(msg => msg.Id != this.Context.Message.Id);
                // originalCount is taken before the age and pin filter, so diff counts exactly the
                // candidates that filter removed. Example: 50 fetched, and excluding the command
                // leaves 49; if 4 are pinned and 5 are too old, 40 are deleted and diff is 9.
                originalCount = msgs.Count();
                // 1209600 seconds is 14 days (14 × 86400); older or pinned messages are dropped
                // here.
                msgs = msgs.Where(msg => Math.Abs(msg.CreatedAt.ToUnixTimeSeconds() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 1209600 && !msg.IsPinned && msg.Id != this.Context.Message.Id);
                await tc.DeleteMessagesAsync(msgs);

                int diff = originalCount - msgs.Count();
                if(diff > 0) {
                    // When nothing was deletable, the success prefix is left out and only the
                    // skipped count is reported. With diff 0, no reply is sent at all.
                    Util.sendEmbed(this.Context, (msgs.Count()>0?msgs.Count()+" messages purged successfully(!), but ":"")+diff + " messages could not be purged as they were either pinned or older than 2 weeks.\n(This is a limitation set by Discord themselves, not the CleanChat Developer. Don't be mad at CleanChat, be mad at Discord: https://discordapp.com/developers/docs/resources/channel#bulk-delete-messages)");
                }
            }
        }
        [Command("purge")]
        [Alias("p")]
        public async Task Execute(int howMany, IUser user)
        {
            if (howMany > 100 || howMany < 2) {
                Util.sendEmbed(this.Context, "You can at maximum delete 100 messages per execution, and you can at minumum delete 2 messages using this command");
                return;
            }
            if (Context.Channel is ITextChannel tc) {
                int originalCount;
                var msgs = await tc.GetMessagesAsync(howMany).FlattenAsync();
                // Only messages by the given user are kept, and originalCount counts just those,
                // so the report refers to that user's messages.
                msgs = msgs.Where(msg => msg.Author.Id == user.Id);
                originalCount = msgs.Count();
                msgs = msgs.Where(msg => Math.Abs(msg.CreatedAt.ToUnixTimeSeconds() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 1209600 && !msg.IsPinned);
                await tc.DeleteMessagesAsync(msgs);

                int diff = originalCount - msgs.Count();
                if (diff > 0) {
                    Util.sendEmbed(this.Context, (msgs.Count() > 0 ? msgs.Count()+" messages purged successfully(!), but " : "") + diff + " messages *by "+user.Username+"* could not be purged as they were either pinned or older than 2 weeks.\n(This is a limitation set by Discord themselves, not the CleanChat Developer. Don't be mad at CleanChat, be mad at Discord: https://discordapp.com/developers/docs/resources/channel#bulk-delete-messages)");
                }
            }
        }
        [Command("purge")]
        [Alias("p")]
        public async Task Execute(int howMany, IUser user, [Remainder]string arg)
        {
            if (howMany > 100 || howMany < 2) {
                Util.sendEmbed(this.Context, "You can at maximum delete 100 messages per execution, and you can at minumum delete 2 messages using this command.");
                return;
            }
            arg = arg.Trim();
            if (Context.Channel is ITextChannel tc) {
                int originalCount;
                var msgs = await tc.GetMessagesAsync(howMany).FlattenAsync();
                // Pinned messages are excluded before originalCount here, so in this overload diff
                // can only come from the age limit, unlike the first two overloads.
                msgs = msgs.Where(msg => msg.Author.Id == user.Id && !msg.IsPinned && msg.Id != Context.Message.Id);
                msgs = ApplyFilter(arg, msgs);
                // If nothing matched, or the filter was unknown and ApplyFilter returned an empty
                // list, the command ends here without deleting anything or reporting further.
                if (msgs.Count() == 0) return;
                originalCount = msgs.Count();
                msgs = msgs.Where(msg => Math.Abs(msg.CreatedAt.ToUnixTimeSeconds() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 1209600 && !msg.IsPinned&&msg.Id!=Context.Message.Id);
                await tc.DeleteMessagesAsync(msgs);

                int diff = originalCount - msgs.Count();
                if (diff > 0) {
                    Util.sendEmbed(this.Context, (msgs.Count() > 0 ? msgs.Count()+" messages purged successfully(!), but " : "") + diff + " messages *by "+user.Username+"* could not be purged as they were either pinned or older than 2 weeks.\n(This is a limitation set by Discord themselves, not the CleanChat Developer. Don't be mad at CleanChat, be mad at Discord: https://discordapp.com/developers/docs/resources/channel#bulk-delete-messages)");
                }
            }
        }
        [Command("purge")]
        [Alias("p")]
        public async Task Execute(int howMany, [Remainder]string arg)
        {
            if (howMany > 100 || howMany < 2) {
                Util.sendEmbed(this.Context, "You can at maximum delete 100 messages per execution, and you can at minumum delete 2 messages using this command");
                return;
            }
            arg = arg.Trim();
            if (Context.Channel is ITextChannel tc) {
                int originalCount;
                var msgs = await tc.GetMessagesAsync(howMany).FlattenAsync();
                // Excluding the command message before filtering keeps it out of originalCount, so
                // a filter that matches the command text doesn't inflate diff.
                msgs = ApplyFilter(arg, msgs.Where(msg => msg.Id != Context.Message.Id));
                if (msgs.Count() == 0) return;
                originalCount = msgs.Count();
                msgs = msgs.Where(msg => Math.Abs(msg.CreatedAt.ToUnixTimeSeconds() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 1209600 && !msg.IsPinned && msg.Id != this.Context.Message.Id);
                await tc.DeleteMessagesAsync(msgs);

                int diff = originalCount - msgs.Count();
                if (diff > 0) {
                    Util.sendEmbed(this.Context, (msgs.Count() > 0 ? msgs.Count()+" messages purged successfully(!), but " : "") + diff + " filtered messages could not be purged as they were either pinned or older than 2 weeks.\n(This is a limitation set by Discord themselves, not the CleanChat Developer. Don't be mad at CleanChat, be mad at Discord: https://discordapp.com/developers/docs/resources/channel#bulk-delete-messages)");
                }
            }
        }

        /// <summary>
        /// Filters are tried in the order below, with case-insensitive prefixes, and the rest of
        /// arg after the prefix is the operand, kept as typed. For example, contains:Hello World
        /// searches for "Hello World" once the 9 characters of "contains:" are cut off.
        /// </summary>
        private IEnumerable<IMessage> ApplyFilter(string arg, IEnumerable<IMessage> msgs)
        {
            if (arg.StartsWith("contains:", StringComparison.OrdinalIgnoreCase)) {
                msgs = msgs.Where(msg => msg.Content.Contains(arg.Substring(9), StringComparison.OrdinalIgnoreCase));
            } else if (arg.StartsWith("startswith:", StringComparison.OrdinalIgnoreCase)) {
                msgs = msgs.Where(msg => msg.Content.StartsWith(arg.Substring(11), StringComparison.OrdinalIgnoreCase));
            } else if (arg.StartsWith("endswith:", StringComparison.OrdinalIgnoreCase)) {
                msgs = msgs.Where(msg => msg.Content.EndsWith(arg.Substring(9), StringComparison.OrdinalIgnoreCase));
            } else if (arg.StartsWith("withimage", StringComparison.OrdinalIgnoreCase)) {
                msgs = msgs.Where(msg => msg.Attachments.Count > 0);
            } else if (arg.StartsWith("withoutimage", StringComparison.OrdinalIgnoreCase)) {
                msgs = msgs.Where(msg => msg.Attachments.Count == 0);
            } else if (arg.StartsWith("regex:", StringComparison.OrdinalIgnoreCase)) {
                arg = arg.Substring(6);
                // The pattern is built once per command and matched case-insensitively with a
                // one-second limit per message, so one slow match can't stall the whole purge.
                Regex r = new Regex(arg, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
                msgs = msgs.Where(msg => IsRegexMatch(r, msg.Content));
            } else {
                Util.sendEmbed(Context, "Unknown filter argument: `" + arg + "`\n\nAvailable filters for purge: \n- contains:\n- startswith:\n- endswith:\n- withimage\n- withoutimage\n- regex:\n\nFor more info, consult the documenation: " + Program.documentationLink);
                // An empty list rather than null, so callers reach their Count() == 0 check and
                // return.
                return new List<IMessage>();
            }

            return msgs;
        }

        /// <summary>
        /// A match that exceeds the regex timeout counts as no match, so that message is kept
        /// instead of the exception escaping the query.
        /// </summary>
        private static bool IsRegexMatch(Regex r, string content)
        {
            try {
                return r.IsMatch(content);
            } catch (RegexMatchTimeoutException) {
                return false;
            }
        }
    }
}

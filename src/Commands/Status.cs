/*
 * Reports the guild's enabled auto-clear channels with their clear intervals, and prunes rows
 * whose channel can no longer be resolved. Reading, pruning and saving all happen within one
 * database context.
 */
using CleanChat_AutoClearChannel;
using Discord;
using Discord.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel.Commands
{
    [CleanChatPreCondition]
    public class Status : ModuleBase<CommandContext>
    {
        [Command("status")]
        [Alias("botlist","bl")]
        public async Task Execute()
        {
            string result = "**This is everything I have registered about your server ("+Context.Guild.Name+")**\n---\n";
            using (var context = new DataModelContext()) {
                // With no enabled rows, the reply is only the header line and nothing is saved.
                if (context.autoClearChannels.Any(_ => _.autoClearChannelEnabled && _.guildID == Context.Guild.Id)) {
                    result += "**Channels:**\n";
                    foreach(AutoClearChannel act in context.autoClearChannels.Where(_ => _.autoClearChannelEnabled && _.guildID == Context.Guild.Id)) {

                        // A channel that can no longer be resolved is dropped from the listing and
                        // its row removed.
                        var ch = Program.idutl.getChannel(act.guildID, act.channelID);
                        if (ch == null) {
                            context.autoClearChannels.Remove(act);
                            continue;
                        }
                        result += "- " + ch.Mention + "\n";
                        // Each listed channel gets a mention line followed by an indented line
                        // with its interval, formatted by Util.getFormattedTimeString.
                        result += "    ↳ Auto Clears Channel After: `" + Util.getFormattedTimeString(act.autoClearChannelValue) + "`\n";

                    }
                    // Persists the removals queued in the loop; without this call, the pruned rows
                    // would stay in the database.
                    context.SaveChanges();
                }
            }
            Util.sendEmbed(Context, result, true);
        }
    }
}

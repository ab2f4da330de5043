/*
 * Answers the help command either publicly in the invoking channel or privately in the author's
 * direct messages, depending on a per-guild flag stored in the database. With a command name it
 * sends that command's documentation embed. Without one it sends the general help text.
 */
using CleanChat_AutoClearChannel;
using Discord;
using Discord.Commands;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel.Commands
{
    public class Help : ModuleBase<CommandContext>
    {
        [Command("help")]
        public async Task Execute(string cmd)
        {
            if (Context.Channel is ITextChannel) {
                using (var context = new DataModelContext()) {
                    // A guild with no settings row yields null here, so it gets the private reply.
                    // The same happens in any channel that isn't a guild text channel.
                    GeneralGuildSettings gs = context.generalSettings.FirstOrDefault(g => g.guildID == Context.Guild.Id);
                    if(gs!=null && gs.forcePublicReply) {
                        Context.Channel.SendMessageAsync(embed: Util.BuildDocumentationEmbed(cmd));
                        return;
                    }
                }
            }
            await (await Context.Message.Author.CreateDMChannelAsync()).SendMessageAsync(embed: Util.BuildDocumentationEmbed(cmd));
        }
        [Command("help")]
        public async Task Execute()
        {
            if (Context.Channel is ITextChannel) {
                using (var context = new DataModelContext()) {
                    GeneralGuildSettings gs = context.generalSettings.FirstOrDefault(g => g.guildID == Context.Guild.Id);
                    if (gs != null && gs.forcePublicReply) {
                        Util.sendMessageAsync(Context.Channel, Program.helpFile);
                        return;
                    }
                }
            }
            Util.sendMessageAsync(await Context.Message.Author.CreateDMChannelAsync(), Program.helpFile);
        }
    }
}

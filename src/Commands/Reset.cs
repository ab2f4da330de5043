/*
 * Resets a guild in two steps. A bare reset posts a warning that spells out the exact confirmation
 * command, and reset I_AM_SURE deletes every autoClearChannels row for the guild and then
 * confirms.
 */
using CleanChat_AutoClearChannel;
using Discord;
using Discord.Commands;
using System.Linq;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel.Commands
{
    [CleanChatPreCondition]
    public class Reset : ModuleBase<CommandContext>
    {
        [Command("reset")]
        public async Task Execute()
        {
            Util.sendEmbed(Context, "Performing a reset will delete all saved data about your server " + Context.Guild.Name + "\n" + Context.Client.CurrentUser.Username + " will stop working, and you'll have to re-configure " + Context.Client.CurrentUser.Username + " as if it just joined the server.\n\n**When you have read and understood the message, go back to <#"+Context.Channel.Id+"> and use the following command to execute the reset:**```@" + Context.Client.CurrentUser.Username + "#" + Context.Client.CurrentUser.Discriminator + " reset I_AM_SURE```");
        }
        [Command("reset")]
        public async Task Execute(string confirm)
        {
            // Any argument other than the exact, case-sensitive I_AM_SURE shows the warning again
            // instead of resetting.
            if (confirm != "I_AM_SURE") {
                Execute();
                return;
            }
            using (var context = new DataModelContext()) {
                // The Any check skips RemoveRange and SaveChanges when nothing is stored for the
                // guild. The confirmation is sent either way.
                if (context.autoClearChannels.Any(_ => _.guildID == Context.Guild.Id)) {
                    context.autoClearChannels.RemoveRange(context.autoClearChannels.Where (_ => _.guildID == Context.Guild.Id));
                    context.SaveChanges();
                }
            }
            Util.sendEmbed(Context, "Your server " + Context.Guild.Name + " has been reset.", true);
        }
    }
}

using Discord;
using Discord.Commands;
using System;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel
{
    /// <summary>
    /// Lets a command run only in a server's text channel, for a member with the Manage Server
    /// permission.
    /// </summary>
    class CleanChatPreCondition : PreconditionAttribute
    {
        public override Task<PreconditionResult> CheckPermissionsAsync(ICommandContext context, CommandInfo command, IServiceProvider services)
        {
            if (!(context.Channel is ITextChannel) || !(context.User is IGuildUser user))
            {
                return Task.FromResult(PreconditionResult.FromError("This command can only be used in a server's text channel."));
            }
            if (!user.GuildPermissions.ManageGuild)
            {
                return Task.FromResult(PreconditionResult.FromError("You need the Manage Server permission to use this command."));
            }
            return Task.FromResult(PreconditionResult.FromSuccess());
        }
    }
}

/*
 * Thin lookups into the socket client's cache; nothing is fetched over REST, so anything not
 * cached comes back as null.
 */
using Discord;
using Discord.WebSocket;

namespace CleanChat_AutoClearChannel
{
    /// <summary>
    /// Looks users, channels and roles up by id in the connected client's cache.
    /// </summary>
    class IDUtil
    {
        private readonly DiscordSocketClient client;

        public IDUtil(DiscordSocketClient client)
        {
            this.client = client;
        }

        public IUser getUser(ulong id)
        {
            return client.GetUser(id);
        }

        public IChannel getChannel(ulong id)
        {
            return client.GetChannel(id);
        }

        public ITextChannel getChannel(ulong guildId, ulong channelId)
        {
            // Null when the guild is not cached, and also when the channel is missing or is not a
            // text channel.
            return client.GetGuild(guildId)?.GetTextChannel(channelId);
        }

        public IRole getRole(ulong guildId, ulong roleId)
        {
            return client.GetGuild(guildId)?.GetRole(roleId);
        }
    }
}

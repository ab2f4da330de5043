/*
 * Starts the bot. It reads config.json, migrates the database, loads the help text, builds the
 * socket client with optional gateway and REST overrides, registers command modules, logs in, and
 * starts the deleter on a background thread. It then blocks until Ctrl+C or process exit. Every
 * message in a guild text channel whose channel has auto-clear enabled gets an expiry record.
 * Messages that begin with a mention of the bot are run as commands. Static fields expose the
 * helpers and the help text to code outside this class.
 */
using CleanChat_AutoClearChannel.MessageHandling;
using Discord;
using Discord.Commands;
using Discord.Net.Rest;
using Discord.WebSocket;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CleanChat_AutoClearChannel
{
    class Program
    {
        public static IDUtil idutl;
        public static MessageScheduler scheduler;
        public static string helpFile;
        public static string documentationLink = "https://www.botdocs.example/CleanChatAutoClearChannel";
        public static string currentBotAvatar;

        private DiscordSocketClient client;
        private CommandService commands;
        private MessageDeleter deleter;
        /// <summary>
        /// 0 until stop first runs, then 1; swapped atomically because Ctrl+C and ProcessExit can
        /// both call stop.
        /// </summary>
        private int stopped;

        static void Main(string[] args)
        {
            new Program().MainAsync().GetAwaiter().GetResult();
        }

        private async Task MainAsync()
        {
            // config.json: "token", and optionally "apiUrl" and "gatewayUrl" for another server
            // than Discord's.
            var config = JsonDocument.Parse(File.ReadAllText("config.json")).RootElement;
            var socketConfig = new DiscordSocketConfig
            {
                GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent
            };
            if (config.TryGetProperty("gatewayUrl", out var gatewayUrl))
            {
                socketConfig.GatewayHost = gatewayUrl.GetString();
            }
            if (config.TryGetProperty("apiUrl", out var apiUrl))
            {
                // The factory is made once; the provider below ignores the base URL Discord.Net
                // passes and always uses apiUrl.
                var create = DefaultRestClientProvider.Create();
                socketConfig.RestClientProvider = _ => create(apiUrl.GetString());
            }

            using (var db = new DataModelContext())
            {
                // Runs before the message handler is registered, so no handler can open the
                // context against an old schema.
                db.Database.Migrate();
            }
            helpFile = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "help.txt"));

            client = new DiscordSocketClient(socketConfig);
            idutl = new IDUtil(client);
            scheduler = new MessageScheduler(client);
            commands = new CommandService();
            await commands.AddModulesAsync(Assembly.GetEntryAssembly(), null);

            client.Log += Logger.Log;
            commands.Log += Logger.Log;
            client.MessageReceived += messageReceived;
            client.Ready += () =>
            {
                // GetAvatarUrl gives null when the bot has no custom avatar, hence the default
                // one.
                currentBotAvatar = client.CurrentUser.GetAvatarUrl() ?? client.CurrentUser.GetDefaultAvatarUrl();
                return Task.CompletedTask;
            };

            await client.LoginAsync(TokenType.Bot, config.GetProperty("token").GetString());
            await client.StartAsync();

            deleter = new MessageDeleter(client);
            // A background thread does not keep the process alive after MainAsync returns.
            // StartAsync returns before the gateway is ready, so the deleter can start before
            // Ready has fired.
            new Thread(deleter.DeleteMessagesAsync) { IsBackground = true }.Start();

            var exit = new TaskCompletionSource<bool>();
            Console.CancelKeyPress += (s, e) =>
            {
                // Cancelling the event stops the runtime from ending the process at once, so stop
                // can log out first.
                e.Cancel = true;
                exit.TrySetResult(true);
            };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop();
            await exit.Task;
            stop();
        }

        private void stop()
        {
            // Exchange returns the old value, so a second caller sees 1 and returns without
            // repeating the shutdown.
            if (Interlocked.Exchange(ref stopped, 1) == 1) return;
            deleter.Kill();
            client.LogoutAsync().GetAwaiter().GetResult();
        }

        private async Task messageReceived(SocketMessage msg)
        {
            if (msg.Channel is SocketTextChannel channel)
            {
                using (var db = new DataModelContext())
                {
                    // Only enabled settings count; if a channel has several enabled rows, the
                    // first one found supplies the delay.
                    var autoClear = db.autoClearChannels.FirstOrDefault(a => a.channelID == channel.Id && a.autoClearChannelEnabled);
                    if (autoClear != null)
                    {
                        // For a delay of 1500 and a message arriving at T ms, expire is T + 1500.
                        // This runs before the bot and prefix checks, so the bot's own messages
                        // and command messages in that channel are recorded too.
                        db.scheduledMessages.Add(new ScheduledMessage { msgID = msg.Id, channelID = channel.Id, guildID = channel.Guild.Id, expire = DateTimeOffset.Now.ToUnixTimeMilliseconds() + autoClear.autoClearChannelValue });
                        db.SaveChanges();
                    }
                }
            }

            int argPos = 0;
            // Only non-bot user messages that start with a mention of the bot go on; argPos ends
            // just after that mention.
            if (!(msg is SocketUserMessage message) || message.Author.IsBot || !message.HasMentionPrefix(client.CurrentUser, ref argPos)) return;
            var context = new CommandContext(client, message);
            var result = await commands.ExecuteAsync(context, argPos, null);
            if (!result.IsSuccess)
            {
                // Unknown commands and failed preconditions also count as failures, so any bot
                // mention that does not run cleanly gets an error reply.
                Util.sendEmbed(context, result.ErrorReason, false);
            }
        }
    }
}

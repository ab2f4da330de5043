/*
 * Helpers for a Discord bot: sending long text as several messages under the size limit, answering
 * a command with a success or error embed, building command documentation embeds, converting
 * between millisecond counts and compact duration strings such as "1h30m", and making random
 * alphanumeric strings. A command reply starts in the CommandContext overload of sendEmbed. It
 * turns the mention tokens in the invoking message into readable names, then reads the guild's
 * settings to choose a public reply or a DM. It then passes the rewritten text to the channel
 * overload, which builds and sends the embed. The static Random is shared state used only by
 * RandomString.
 */
using Discord;
using Discord.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CleanChat_AutoClearChannel
{
    class Util
    {
        /// <summary>
        /// One shared generator for all RandomString calls.
        /// </summary>
        static Random random = new Random();
        /// <summary>
        /// RandomString draws from this 36-character alphabet of uppercase letters and digits.
        /// </summary>
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Text of up to 2000 characters, the Discord per-message limit, goes out as one message;
        /// longer text is split on newlines and packed into chunks.
        /// </summary>
        public static async void sendMessageAsync(IMessageChannel chn, String txt)
        {
            if (chn == null)
            {
                Logger.Log("sendMessageAsync() ordered to send message to null!", LogSeverity.Error, "Utilities");
                return;
            }
            if (txt.Length <= 2000)
            {
                chn.SendMessageAsync(txt);
                return;
            }
            // Each piece gets its "\n" back, so line breaks survive the split, and packing against
            // 1995 leaves room for that newline; for lines of 1000, 900 and 500 characters the
            // first two share a chunk (1001 + 900 = 1901 ≤ 1995) and the third would make 2402, so
            // it starts a new one.
            string[] splits = txt.Split("\n");
            List<string> messages = new List<string>();
            string buildingMessage = "";
            foreach (string split in splits)
            {
                // A line is always taken into an empty chunk, so the loop never emits an empty
                // message.
                if (buildingMessage == "" || (buildingMessage + split).Length <= 1995)
                {
                    buildingMessage += split + "\n";
                }
                else
                {
                    messages.Add(buildingMessage);
                    buildingMessage = split + "\n";
                }
            }
            // The last partial chunk is only flushed here, after the loop.
            messages.Add(buildingMessage);
            foreach (string message in messages)
            {
                // Each chunk is awaited before the next is sent, so the chunks go out in order.
                await chn.SendMessageAsync(message);
            }
        }

        /// <summary>
        /// The embed footer quotes the invoking message, so its raw mention tokens are first
        /// rewritten into readable names.
        /// </summary>
        public static async void sendEmbed(CommandContext context, String content, bool success = false, List<EmbedFieldBuilder> fields = null)
        {
            string command = context.Message.Content;

            // Both the "<@id>" and "<@!id>" user mention forms are replaced; any user, channel or
            // role the lookup returns null for keeps its raw token.
            foreach (ulong id in context.Message.MentionedUserIds)
            {
                IUser usr = Program.idutl.getUser(id);
                if (usr != null)
                {
                    command = command.Replace("<@" + id.ToString() + ">", "@" + usr.Username + "#" + usr.Discriminator);
                    command = command.Replace("<@!" + id.ToString() + ">", "@" + usr.Username + "#" + usr.Discriminator);
                }
            }
            foreach (ulong id in context.Message.MentionedChannelIds)
            {
                // Only text channels are shown as "#name"; any other channel type becomes null
                // through the as-cast and is skipped.
                ITextChannel chn = Program.idutl.getChannel(id) as ITextChannel;
                if (chn != null)
                {
                    command = command.Replace("<#" + id.ToString() + ">", "#" + chn.Name);
                }
            }
            foreach (ulong id in context.Message.MentionedRoleIds)
            {
                IRole role = Program.idutl.getRole(context.Guild.Id, id);
                if (role != null)
                {
                    command = command.Replace("<@&" + id.ToString() + ">", "@" + role.Name);
                }
            }

            // In a guild, forcePublicReply set to true sends the reply to the invoking channel;
            // otherwise, including when the guild has no settings row, it goes to the author's
            // DMs. A command sent by DM is always answered in the same DM.
            if (!(context.Channel is IDMChannel))
            {
                // The return inside the using block still disposes the context.
                using (var db = new DataModelContext())
                {
                    var settings = (from g in db.generalSettings where g.guildID == context.Guild.Id select g).FirstOrDefault();
                    if (settings != null && settings.forcePublicReply)
                    {
                        sendEmbed(context.Channel, content, success, command, fields);
                        return;
                    }
                }
                var dmchn = await context.Message.Author.CreateDMChannelAsync();
                sendEmbed(dmchn, content, success, command, fields);
            }else
            {
                sendEmbed(context.Channel, content, success, command, fields);
            }
        }
        /// <summary>
        /// The success flag sets both the title and the color. The footer quotes the command next
        /// to the bot's current avatar, and any extra fields are added in list order.
        /// </summary>
        public static void sendEmbed(IMessageChannel chn, String content, bool success, string command, List<EmbedFieldBuilder> fields = null)
        {
            EmbedBuilder builder = new EmbedBuilder();
            String title;
            Color color;
            if (success)
            {
                title = "Success!";
                color = new Color(0x0EE44D);
            }
            else
            {
                title = "Error!";
                color = new Color(0xE71616);
            }
            builder.WithColor(color);
            builder.WithTitle(title);
            builder.WithDescription(content);

            EmbedFooterBuilder footer = new EmbedFooterBuilder();
            footer.WithText("You wrote '" + command + "'");
            footer.WithIconUrl(Program.currentBotAvatar);
            builder.WithFooter(footer);
            builder.WithCurrentTimestamp();

            if (fields != null)
            {
                foreach (EmbedFieldBuilder field in fields)
                {
                    builder.AddField(field);
                }
            }

            // The message text is empty, so the embed is the whole message.
            chn.SendMessageAsync("", false, builder.Build());
        }

        /// <summary>
        /// Documentation's content value "NO_RESULT" marks an unknown command; it switches the
        /// embed to the error color and a not-found message that names the requested command.
        /// </summary>
        public static Embed BuildDocumentationEmbed(string commandName)
        {
            Documentation documentation = new Documentation(commandName);

            String title;
            Color color;
            string content = documentation.content;
            if(content == "NO_RESULT")
            {
                title = "No result";
                color = new Color(0xE71616);
                content = "There is no command with name: " + commandName;
            }
            else
            {
                title = "Command " + commandName;
                color = new Color(0x0EE44D);
            }

            EmbedBuilder builder = new EmbedBuilder();
            builder.WithColor(color);
            builder.WithTitle(title);
            builder.WithDescription(content);

            EmbedAuthorBuilder author = new EmbedAuthorBuilder();
            author.WithName("CleanChat Documentation");
            author.WithUrl("https://www.botdocs.example/CleanChatAutoClearChannel");
            author.WithIconUrl("https://www.botdocs.example/res/CleanChat/CleanChat%20New.png");
            builder.WithAuthor(author);

            EmbedFooterBuilder footer = new EmbedFooterBuilder();
            footer.WithText("© botdocs.example");
            footer.WithIconUrl("https://www.botdocs.example/Logo-White.png?v=2");
            builder.WithFooter(footer);
            builder.WithCurrentTimestamp();

            return builder.Build();
        }
        /// <summary>
        /// Spaces are removed first. A plain integer is taken as milliseconds, so "1 500" gives
        /// 1500; any other input is read as pairs of number and unit, summed.
        /// </summary>
        public static long fromFormattedTimeString(String time)
        {
            time = time.Replace(" ", "");
            try
            {
                return long.Parse(time);
            }catch(FormatException)
            {
                //Couldn't parse normally, probably a formatted string
            }

            Regex numR = new Regex(@"\d+");
            Regex strR = new Regex("[a-zA-Z]+");

            // Splitting on digits leaves the letter clusters in units, and splitting on letters
            // leaves the digit clusters in amounts. For "1h30m" this gives units = ["h","m"] and
            // amounts = ["1","30"] once empties are dropped.
            string[] units = numR.Split(time);
            string[] amounts = strR.Split(time);

            units = units.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            amounts = amounts.Where(x => !string.IsNullOrEmpty(x)).ToArray();

            // Digits and letters must form the same number of clusters, so "1h30" (units ["h"],
            // amounts ["1","30"]) throws.
            if (units.Length != amounts.Length)
            {
                throw new Exception("Invalid time string. Not equal clusters of numbers and letters!");
            }
            long ms = 0;
            for (int i = 0; i < units.Length; i++)
            {
                // Units are matched case-insensitively and unknown ones add nothing: "1h30m" gives
                // 3600000 + 1800000 = 5400000, while "2x5m" gives just 300000.
                switch (units[i].ToLower())
                {
                    case "ms":
                    case "millisecond":
                    case "milliseconds":
                        ms += long.Parse(amounts[i]);
                        break;
                    case "s":
                    case "second":
                    case "seconds":
                        ms += long.Parse(amounts[i]) * 1000;
                        break;
                    case "m":
                    case "minute":
                    case "minutes":
                        ms += long.Parse(amounts[i]) * 1000 * 60;
                        break;
                    case "h":
                    case "hour":
                    case "hours":
                        ms += long.Parse(amounts[i]) * 1000 * 60 * 60;
                        break;
                    case "d":
                    case "day":
                    case "days":
                        ms += long.Parse(amounts[i]) * 1000 * 60 * 60 * 24;
                        break;
                    case "w":
                    case "week":
                    case "weeks":
                        ms += long.Parse(amounts[i]) * 1000 * 60 * 60 * 24 * 7;
                        break;
                    default:
                        break;
                }
            }
            return ms;
        }
        /// <summary>
        /// Writes the largest unit first and skips zero parts, using the same d/h/m/s/ms suffixes
        /// that fromFormattedTimeString reads. Days are never grouped into weeks, so 5400000 gives
        /// "1h30m" and eight days gives "8d".
        /// </summary>
        public static string getFormattedTimeString(long mills)
        {
            TimeSpan timeSpan = TimeSpan.FromMilliseconds(mills);
            string res = "";
            if (timeSpan.Days > 0)
            {
                res += timeSpan.Days.ToString() + "d";
            }
            if (timeSpan.Hours > 0)
            {
                res += timeSpan.Hours.ToString() + "h";
            }
            if (timeSpan.Minutes > 0)
            {
                res += timeSpan.Minutes.ToString() + "m";
            }
            if (timeSpan.Seconds > 0)
            {
                res += timeSpan.Seconds.ToString() + "s";
            }
            // Milliseconds are also written when nothing else was, so 0 gives "0ms" and not an
            // empty string.
            if(timeSpan.Milliseconds > 0 || res.Equals(""))
            {
                res += timeSpan.Milliseconds.ToString() + "ms";
            }
            return res;
        }

        /// <summary>
        /// Each of the length characters is picked on its own from chars with the shared Random; a
        /// length of 0 gives an empty string.
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());

        }
    }
}

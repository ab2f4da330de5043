// A stand-in for Discord's servers: the gateway websocket at /gateway and the REST API under
// /api/v10/, holding one server in memory, plus /control/ endpoints through which a person or a
// test acts as a user. Only what the bot calls is served.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var world = new World();
app.UseWebSockets();

app.Map("/gateway", async (HttpContext http) =>
{
    if (!http.WebSockets.IsWebSocketRequest)
    {
        http.Response.StatusCode = 400;
        return;
    }
    var gateway = new Gateway(await http.WebSockets.AcceptWebSocketAsync());
    await gateway.send(10, null, new JsonObject { ["heartbeat_interval"] = 41250 });
    try
    {
        while (await gateway.receive() is JsonNode frame)
        {
            switch ((int)frame["op"])
            {
                case 1:
                    await gateway.send(11, null, null);
                    break;
                case 2:
                    // Any token is accepted here, whereas Discord closes the connection when a
                    // token is invalid.
                    world.identify((string)frame["d"]["token"]);
                    await gateway.send(0, "READY", new JsonObject
                    {
                        ["v"] = 10,
                        ["user"] = world.userJson(world.botId),
                        ["session_id"] = Guid.NewGuid().ToString("N"),
                        ["guilds"] = new JsonArray(new JsonObject { ["id"] = World.GuildId.ToString(), ["unavailable"] = true }),
                        ["private_channels"] = new JsonArray()
                    });
                    await gateway.send(0, "GUILD_CREATE", world.guildJson());
                    lock (world.gateways) world.gateways.Add(gateway);
                    break;
            }
        }
    }
    catch (WebSocketException) { }
    lock (world.gateways) world.gateways.Remove(gateway);
});

var api = app.MapGroup("/api/v10");
api.MapGet("/users/@me", (HttpRequest req) =>
    Results.Json(world.userJson(World.botIdOf(req.Headers.Authorization.ToString().Replace("Bot ", "")))));
api.MapPost("/users/@me/channels", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var user = ulong.Parse(body["recipient_id"].ToString());
    return world.users.ContainsKey(user) ? Results.Json(world.channelJson(World.dmOf(user))) : notFound();
});
api.MapGet("/channels/{channel}/messages", (ulong channel, int? limit) =>
{
    lock (world)
    {
        if (!world.messages.TryGetValue(channel, out var list)) return notFound();
        // The limit is not capped here; Discord accepts at most 100.
        return Results.Json(new JsonArray(list.AsEnumerable().Reverse().Take(limit ?? 50).Select(m => world.messageJson(m)).ToArray()));
    }
});
api.MapGet("/channels/{channel}/messages/{id}", (ulong channel, ulong id) =>
{
    lock (world)
    {
        var m = world.find(channel, id);
        return m == null ? notFound() : Results.Json(world.messageJson(m));
    }
});
api.MapDelete("/channels/{channel}/messages/{id}", (ulong channel, ulong id) =>
{
    lock (world)
    {
        var m = world.find(channel, id);
        if (m == null) return notFound();
        // Any message is deleted here; Discord refuses to delete another user's message without
        // Manage Messages, which the @everyone role in this stub lacks.
        world.messages[channel].Remove(m);
        return Results.NoContent();
    }
});
api.MapPost("/channels/{channel}/messages/bulk-delete", async (ulong channel, HttpRequest req) =>
{
    var ids = (await JsonNode.ParseAsync(req.Body))["messages"].AsArray().Select(n => ulong.Parse(n.ToString())).ToList();
    lock (world)
    {
        if (!world.messages.TryGetValue(channel, out var list)) return notFound();
        // Only the count is checked; Discord also rejects bulk deletion of messages older than two
        // weeks.
        if (ids.Count < 2 || ids.Count > 100) return Results.Json(new { message = "Invalid Form Body", code = 50035 }, statusCode: 400);
        list.RemoveAll(m => ids.Contains(m.id));
        return Results.NoContent();
    }
});
api.MapPost("/channels/{channel}/messages", async (ulong channel, HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var m = world.post(channel, world.botId, (string)body["content"] ?? "", false, 0, false, body["embeds"]?.AsArray());
    if (m == null) return notFound();
    lock (world) world.sent.Add(m);
    return Results.Json(world.messageJson(m));
});
app.MapFallback((HttpRequest req) =>
{
    app.Logger.LogWarning("Not served: {method} {path}", req.Method, req.Path + req.QueryString);
    return notFound();
});

app.MapGet("/control/world", () => Results.Json(new
{
    guild = World.GuildId.ToString(),
    owner = World.OwnerId.ToString(),
    member = World.MemberId.ToString(),
    bot = world.botId.ToString(),
    general = World.GeneralId.ToString(),
    autoclear = World.AutoClearId.ToString(),
    ownerDM = World.dmOf(World.OwnerId).ToString(),
    memberDM = World.dmOf(World.MemberId).ToString()
}));
app.MapPost("/control/messages", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var m = world.post(ulong.Parse(body["channel"].ToString()), ulong.Parse(body["author"].ToString()), (string)body["content"] ?? "",
        (bool?)body["pinned"] ?? false, (double?)body["ageDays"] ?? 0, (bool?)body["image"] ?? false, null);
    return m == null ? notFound() : Results.Json(new { id = m.id.ToString() });
});
app.MapGet("/control/channels/{channel}/messages", (ulong channel) =>
{
    lock (world)
    {
        if (!world.messages.TryGetValue(channel, out var list)) return notFound();
        return Results.Json(list.Select(m => new { id = m.id.ToString(), author = m.author.ToString(), m.content, m.pinned }));
    }
});
app.MapGet("/control/sent", () =>
{
    lock (world)
    {
        return Results.Json(world.sent.Select(m => new
        {
            channel = m.channel.ToString(),
            recipient = world.dmUser(m.channel)?.ToString(),
            m.content,
            embeds = (m.embeds ?? new JsonArray()).Select(e => new { title = (string)e["title"], description = (string)e["description"], footer = (string)e["footer"]?["text"] })
        }));
    }
});

app.Run();

static IResult notFound() => Results.Json(new { message = "Unknown", code = 10000 }, statusCode: 404);

class Message
{
    public ulong id, channel, author;
    public string content;
    public bool pinned, image;
    public DateTimeOffset time;
    public JsonArray embeds;
}

class World
{
    public const ulong GuildId = 200000000000000001, GeneralId = 200000000000000010, AutoClearId = 200000000000000011;
    public const ulong OwnerId = 300000000000000001, MemberId = 300000000000000002;
    // View Channel, Send Messages and Read Message History, without Manage Server.
    const ulong EveryonePermissions = 0x400 | 0x800 | 0x10000;

    public ulong botId;
    public readonly Dictionary<ulong, (string name, string discriminator, bool bot)> users = new()
    {
        [OwnerId] = ("owner", "0001", false),
        [MemberId] = ("member", "0002", false)
    };
    public readonly Dictionary<ulong, List<Message>> messages = new()
    {
        [GeneralId] = new(), [AutoClearId] = new(), [dmOf(OwnerId)] = new(), [dmOf(MemberId)] = new()
    };
    public readonly List<Message> sent = new();
    public readonly List<Gateway> gateways = new();
    int increment;

    // A bot token's first part is its user id in base64.
    public static ulong botIdOf(string token)
    {
        var part = token.Split('.')[0];
        return ulong.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '='))));
    }

    public void identify(string token)
    {
        lock (this)
        {
            botId = botIdOf(token);
            users[botId] = ("AutoClearBot", "0003", true);
            messages.TryAdd(dmOf(botId), new());
        }
    }

    public static ulong dmOf(ulong user) => user + 100000000000000000;
    public ulong? dmUser(ulong channel) => users.ContainsKey(channel - 100000000000000000) ? channel - 100000000000000000 : null;

    public Message find(ulong channel, ulong id) =>
        messages.TryGetValue(channel, out var list) ? list.FirstOrDefault(m => m.id == id) : null;

    // Ids are snowflakes of the message's time, since a client reads a message's age from its id.
    public Message post(ulong channel, ulong author, string content, bool pinned, double ageDays, bool image, JsonArray embeds)
    {
        Message m;
        lock (this)
        {
            if (!messages.TryGetValue(channel, out var list) || !users.ContainsKey(author)) return null;
            var time = DateTimeOffset.UtcNow.AddDays(-ageDays);
            m = new Message
            {
                id = ((ulong)(time.ToUnixTimeMilliseconds() - 1420070400000) << 22) | (uint)(increment++ & 0x3FFFFF),
                channel = channel, author = author, content = content, pinned = pinned, image = image, time = time, embeds = embeds
            };
            list.Add(m);
        }
        // The bot's own messages in DMs raise no MESSAGE_CREATE here, while Discord sends that
        // event for them.
        if (dmUser(channel) == null || author != botId)
        {
            dispatch("MESSAGE_CREATE", messageJson(m));
        }
        return m;
    }

    void dispatch(string type, JsonObject data)
    {
        List<Gateway> targets;
        lock (gateways) targets = gateways.ToList();
        foreach (var gateway in targets)
        {
            gateway.send(0, type, (JsonObject)data.DeepClone()).Wait();
        }
    }

    public JsonObject userJson(ulong id) => new()
    {
        ["id"] = id.ToString(), ["username"] = users[id].name, ["discriminator"] = users[id].discriminator,
        ["avatar"] = null, ["bot"] = users[id].bot
    };

    public JsonObject channelJson(ulong id)
    {
        if (dmUser(id) is ulong user)
        {
            return new() { ["id"] = id.ToString(), ["type"] = 1, ["recipients"] = new JsonArray(userJson(user)) };
        }
        return new()
        {
            ["id"] = id.ToString(), ["type"] = 0, ["guild_id"] = GuildId.ToString(), ["name"] = id == GeneralId ? "general" : "autoclear",
            ["position"] = id == GeneralId ? 0 : 1, ["permission_overwrites"] = new JsonArray(), ["nsfw"] = false
        };
    }

    public JsonObject guildJson()
    {
        var members = new JsonArray();
        lock (this)
        {
            foreach (var id in users.Keys)
            {
                members.Add(new JsonObject
                {
                    ["user"] = userJson(id), ["roles"] = new JsonArray(), ["joined_at"] = DateTimeOffset.UtcNow.ToString("o"),
                    ["deaf"] = false, ["mute"] = false
                });
            }
        }
        return new JsonObject
        {
            ["id"] = GuildId.ToString(), ["name"] = "Test Server", ["owner_id"] = OwnerId.ToString(), ["unavailable"] = false,
            ["member_count"] = members.Count, ["large"] = false, ["joined_at"] = DateTimeOffset.UtcNow.ToString("o"),
            ["roles"] = new JsonArray(new JsonObject
            {
                ["id"] = GuildId.ToString(), ["name"] = "@everyone", ["color"] = 0, ["hoist"] = false, ["position"] = 0,
                ["permissions"] = EveryonePermissions.ToString(), ["managed"] = false, ["mentionable"] = false
            }),
            ["channels"] = new JsonArray(channelJson(GeneralId), channelJson(AutoClearId)),
            ["members"] = members, ["presences"] = new JsonArray(), ["voice_states"] = new JsonArray(), ["threads"] = new JsonArray(),
            ["guild_scheduled_events"] = new JsonArray(), ["emojis"] = new JsonArray(), ["stickers"] = new JsonArray(), ["features"] = new JsonArray()
        };
    }

    public JsonObject messageJson(Message m)
    {
        var json = new JsonObject
        {
            ["id"] = m.id.ToString(), ["channel_id"] = m.channel.ToString(), ["author"] = userJson(m.author), ["content"] = m.content,
            ["timestamp"] = m.time.ToString("o"), ["edited_timestamp"] = null, ["tts"] = false, ["mention_everyone"] = false,
            ["mentions"] = new JsonArray(users.Keys.Where(u => m.content.Contains("<@" + u + ">") || m.content.Contains("<@!" + u + ">")).Select(u => (JsonNode)userJson(u)).ToArray()),
            ["mention_roles"] = new JsonArray(), ["embeds"] = m.embeds?.DeepClone() ?? new JsonArray(), ["pinned"] = m.pinned, ["type"] = 0,
            ["attachments"] = m.image
                ? new JsonArray(new JsonObject
                {
                    ["id"] = m.id.ToString(), ["filename"] = "image.png", ["size"] = 68, ["url"] = "http://127.0.0.1/image.png",
                    ["proxy_url"] = "http://127.0.0.1/image.png", ["width"] = 1, ["height"] = 1, ["content_type"] = "image/png"
                })
                : new JsonArray()
        };
        if (dmUser(m.channel) == null) json["guild_id"] = GuildId.ToString();
        return json;
    }
}

class Gateway
{
    readonly WebSocket socket;
    readonly SemaphoreSlim sending = new(1, 1);
    int sequence;

    public Gateway(WebSocket socket)
    {
        this.socket = socket;
    }

    public async Task send(int op, string type, JsonObject data)
    {
        await sending.WaitAsync();
        try
        {
            var frame = new JsonObject { ["op"] = op, ["d"] = data };
            if (op == 0)
            {
                frame["t"] = type;
                frame["s"] = ++sequence;
            }
            if (socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        finally
        {
            sending.Release();
        }
    }

    public async Task<JsonNode> receive()
    {
        var buffer = new byte[16384];
        using var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonNode.Parse(text.ToArray());
    }
}

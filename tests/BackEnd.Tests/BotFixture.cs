using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace CleanChat_AutoClearChannel.Tests
{
    /// <summary>
    /// Starts the Discord stand-in and the bot as the README does, in a folder of its own that
    /// also becomes this process's working directory, so that new DataModelContext() in a test
    /// opens the bot's database.
    /// </summary>
    public class BotFixture : IDisposable
    {
#if DEBUG
        const string Configuration = "Debug";
#else
        const string Configuration = "Release";
#endif
        public readonly string root, folder;
        public readonly HttpClient http = new HttpClient();
        public readonly StringBuilder botOutput = new StringBuilder();
        public ulong guild, owner, member, bot, general, autoclear, ownerDM;
        private readonly Process standIn, botProcess;

        public BotFixture()
        {
            root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BackEnd.slnx"))) root = Path.GetDirectoryName(root);
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            http.BaseAddress = new Uri("http://127.0.0.1:" + port + "/control/");

            folder = Path.Combine(Path.GetTempPath(), "backend-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "config.json"), JsonSerializer.Serialize(new
            {
                token = "MTAwMDAwMDAwMDAwMDAwMDAx.GAbCdE.abcdefghijklmnopqrstuvwxyz0123456789AB",
                apiUrl = "http://127.0.0.1:" + port + "/api/v10/",
                gatewayUrl = "ws://127.0.0.1:" + port + "/gateway"
            }));
            Directory.SetCurrentDirectory(folder);

            standIn = start(Path.Combine(root, "stubs", "DiscordStandIn"), "--urls http://127.0.0.1:" + port, null);
            waitUntil(async () => (await http.GetAsync("world")).IsSuccessStatusCode, 60).Wait();
            botProcess = start(Path.Combine(root, "src"), "", botOutput);
            waitUntil(() => Task.FromResult(output().Contains("Gateway: Ready") && output().Contains("MessagesDeleter has started")), 60).Wait();

            var world = JsonDocument.Parse(http.GetStringAsync("world").Result).RootElement;
            ulong id(string name) => ulong.Parse(world.GetProperty(name).GetString());
            (guild, owner, member, bot, general, autoclear, ownerDM) =
                (id("guild"), id("owner"), id("member"), id("bot"), id("general"), id("autoclear"), id("ownerDM"));
        }

        private Process start(string project, string args, StringBuilder output)
        {
            var info = new ProcessStartInfo("dotnet", "run --no-build -c " + Configuration + " --project \"" + project + "\" -- " + args)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { lock (botOutput) output?.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (botOutput) output?.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public string output()
        {
            lock (botOutput) return botOutput.ToString();
        }

        public static async Task waitUntil(Func<Task<bool>> condition, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (await condition()) return;
                }
                catch (HttpRequestException) { }
                if (DateTime.Now > end) throw new TimeoutException("Condition not met within " + seconds + " s");
                await Task.Delay(100);
            }
        }

        public async Task<ulong> post(ulong channel, ulong author, string content, bool pinned = false, double ageDays = 0, bool image = false)
        {
            var response = await http.PostAsJsonAsync("messages", new { channel, author, content, pinned, ageDays, image });
            response.EnsureSuccessStatusCode();
            return ulong.Parse(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString());
        }

        public Task<ulong> command(string text, ulong? channel = null, ulong? author = null)
        {
            return post(channel ?? general, author ?? owner, "<@" + bot + "> " + text);
        }

        public async Task<JsonElement[]> sent()
        {
            return JsonDocument.Parse(await http.GetStringAsync("sent")).RootElement.EnumerateArray().ToArray();
        }

        /// <summary>
        /// Runs a command and returns what the bot posted in answer to it.
        /// </summary>
        public async Task<JsonElement> reply(string text, ulong? channel = null, ulong? author = null)
        {
            int before = (await sent()).Length;
            await command(text, channel, author);
            JsonElement[] now = null;
            await waitUntil(async () => (now = await sent()).Length > before);
            return now[before];
        }

        public async Task<ulong[]> messages(ulong channel)
        {
            return JsonDocument.Parse(await http.GetStringAsync("channels/" + channel + "/messages")).RootElement
                .EnumerateArray().Select(m => ulong.Parse(m.GetProperty("id").GetString())).ToArray();
        }

        public void Dispose()
        {
            botProcess?.Kill(true);
            standIn?.Kill(true);
            botProcess?.WaitForExit();
            standIn?.WaitForExit();
            Directory.SetCurrentDirectory(root);
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("bot")]
    public class BotCollection : ICollectionFixture<BotFixture> { }

    public static class JsonExtensions
    {
        public static string str(this JsonElement e, string name)
        {
            return e.GetProperty(name).ValueKind == JsonValueKind.Null ? null : e.GetProperty(name).GetString();
        }

        public static JsonElement embed(this JsonElement e)
        {
            return e.GetProperty("embeds")[0];
        }
    }
}

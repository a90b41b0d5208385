using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace dravira.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void SavedLastReadLoadsBack()
        {
            NotificationStorage.SaveLastRead("Server maintenance tonight");
            Assert.Equal("Server maintenance tonight", NotificationStorage.LoadLastRead());
        }

        [Fact]
        public void LogErrorWritesTheContextAndTheMessage()
        {
            Logger.LogError(new InvalidOperationException("ping timed out"), "PingConfigAsync");
            var log = File.ReadAllText(TestAppData.FileIn("dravira.log"));
            Assert.Contains("PingConfigAsync", log);
            Assert.Contains("ping timed out", log);
        }

        [Fact]
        public async Task ServiceReportsOnlyAChangedMessage_AndNothingAfterStop()
        {
            NotificationStorage.SaveLastRead(string.Empty);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string current = "Welcome";
            int served = 0;
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    var body = Encoding.UTF8.GetBytes("{\"message\": \"  " + Volatile.Read(ref current) + "  \"}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                    Interlocked.Increment(ref served);
                }
            });

            var reported = new ConcurrentQueue<string>();
            var service = new NotificationService($"http://127.0.0.1:{port}/notify.php", TimeSpan.FromMilliseconds(30));
            service.SeedLastMessage("Welcome");
            service.Start(reported.Enqueue);

            await WaitUntil(() => Volatile.Read(ref served) >= 3);
            Assert.Empty(reported);

            Volatile.Write(ref current, "New servers in Germany");
            await WaitUntil(() => !reported.IsEmpty);
            int servedNow = Volatile.Read(ref served);
            await WaitUntil(() => Volatile.Read(ref served) >= servedNow + 3);
            Assert.Equal(new[] { "New servers in Germany" }, reported);

            service.Stop();
            Volatile.Write(ref current, "Sent after stop");
            await Task.Delay(300);
            Assert.Single(reported);
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException();
                await Task.Delay(10);
            }
        }
    }
}

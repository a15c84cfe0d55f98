/*
 * Runs GiftBridge.Main end to end against a Node stub gift server, while a sleeping process
 * carries the game's executable name. RunSession starts Main on a worker task, lets a callback
 * send frames and check the queue and log, then makes another token active so Main must return.
 * WaitFor and Count watch bridge.log, the only view of the running bridge.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[Collection("Main")]
public class EndToEndTests {
    /// <summary>
    /// Polls every 100 ms; after 30 seconds it throws with the whole log as the message, so a
    /// failed wait shows what the bridge did.
    /// </summary>
    private static void WaitFor(Func<bool> condition) {
        var clock = Stopwatch.StartNew();
        while (!condition()) {
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException(Session.ReadLog());
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Splitting on the text yields one more piece than there are non-overlapping matches, e.g. two
    /// matches give three pieces.
    /// </summary>
    private static int Count(string text) {
        return Session.ReadLog().Split(new[] { text }, StringSplitOptions.None).Length - 1;
    }

    // Runs the game's part: a process named Ride-Win64-Shipping, found by its executable's name,
    // and a current session, then Main as the mod starts it.
    private static async Task<int> RunSession(string url, Action whileRunning) {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string gamePath = Path.Combine(directory, "Ride-Win64-Shipping");
        File.Copy("/bin/sleep", gamePath);
        using (Process game = Process.Start(gamePath, "300")) try {
            Session.Start(Session.Token, url + "\nLion\nnormal\n");
            Task<int> bridge = Task.Run(() => GiftBridge.Main(new[] { Session.Token }));
            whileRunning();
            // Naming another token as active ends this session; Main must then return within 10
            // seconds and remove this token's settings and queue.
            File.WriteAllText(Path.Combine(Session.Directory, "active-session.txt"), "ffffffff\n");
            Assert.Same(bridge, await Task.WhenAny(bridge, Task.Delay(10000)));
            Assert.False(File.Exists(Session.Settings));
            Assert.False(File.Exists(Session.Queue));
            return await bridge;
        } finally {
            game.Kill();
            game.WaitForExit();
            Directory.Delete(directory, true);
        }
    }

    private static string Gift(string name, int coins, int repeat) {
        return "{\"event\":\"gift\",\"data\":{\"giftName\":\"" + name + "\",\"diamondCount\":"
            + coins + ",\"repeatCount\":" + repeat + ",\"user\":{\"nickname\":\"amy\"}}}";
    }

    [Fact]
    public async Task RelaysGiftsReconnectsAndEndsWithTheSession() {
        // Binding to port 0 lets the system pick a free port, which is released again for the stub
        // server to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = Process.Start(new ProcessStartInfo("node",
                "\"" + Path.Combine(Session.Directory, "../../../../stubs/gift-server.js")
                + "\" " + port) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        });
        Action<string> send = line => {
            server.StandardInput.WriteLine(line);
            server.StandardInput.Flush();
        };
        string connected = "Connected to 127.0.0.1:" + port;
        try {
            Assert.StartsWith("listening", server.StandardOutput.ReadLine());
            Assert.Equal(0, await RunSession("ws://127.0.0.1:" + port + "/", () => {
                WaitFor(() => Count(connected) == 1);
                send(Gift("Lion", 500, 2));
                send(Gift("Lion", 7, 1));
                send(Gift("Rose", 1, 1));
                send(Gift("Lion", 1, 1).Replace("amy", new string('a', 1048576)));
                WaitFor(() => Count("Ignored frame larger than 1 MiB") == 1);
                // Only the two Lion gifts, 500×2 and then 7×1, reach the queue; the Rose frame is
                // unmapped and the frame with a 1 MiB nickname is dropped whole.
                Assert.Equal(new byte[] { 0xe8, 3, 0, 0, 7, 0, 0, 0 },
                    File.ReadAllBytes(Session.Queue));
                Assert.Equal(1, Count("Gift Rose x1 from amy: unmapped"));

                // The stub's close command drops the connection, so the bridge must log the remote
                // close and connect a second time.
                send("close");
                WaitFor(() => Count(connected) == 2);
                Assert.Equal(1, Count("Disconnected: remote endpoint closed"));
                // After reconnecting, the lower-case name still matches Lion and adds 3×3 = 9 as a
                // third int at byte offset 8.
                send(Gift("lion", 3, 3));
                WaitFor(() => File.ReadAllBytes(Session.Queue).Length == 12);
                Assert.Equal(9, BitConverter.ToInt32(File.ReadAllBytes(Session.Queue), 8));
            }));
            Assert.EndsWith("Disconnected: game session ended" + Environment.NewLine,
                Session.ReadLog());
        } finally {
            server.Kill();
        }
    }

    [Fact]
    public async Task SessionEndingWhileWaitingToReconnectEndsTheBridge() {
        Assert.Equal(0, await RunSession("ws://127.0.0.1:1/",
            () => WaitFor(() => Count("Disconnected: ") == 1)));
    }
}

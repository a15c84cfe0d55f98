/*
 * Connects a game session to a WebSocket gift feed and turns accepted gift events into coin
 * amounts appended to a per-session queue file. Main checks the hex token and hands it to Run,
 * which requires the first line of active-session.txt to match the token and reads the URI, gift
 * name and debug flag from the token's settings file. Listen reconnects until a shared
 * cancellation source fires; WatchSession fires it when the game process exits or the session file
 * changes. ReadMessages reassembles text frames, HandleFrame decides each gift's fate, and
 * AppendAction writes accepted amounts as 4-byte integers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class GiftBridge {
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Limit in bytes for both the assembled WebSocket message and the JSON serializer's input
    /// length.
    /// </summary>
    private const int MaxFrame = 1048576;

    private static object Field(IDictionary<string, object> fields, string key) {
        object value;
        return fields == null || !fields.TryGetValue(key, out value) ? null : value;
    }

    private static string Text(object value) {
        return ((value as string) ?? "").Trim();
    }

    /// <summary>
    /// Any value whose invariant string is not a plain integer yields the fallback: null gives ""
    /// and 5.5 fails, while a boxed 5 or "5" parse.
    /// </summary>
    private static int Number(object value, int fallback) {
        int number;
        return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : fallback;
    }

    /// <summary>
    /// Cuts to 160 characters and turns control characters and line or paragraph separators into
    /// spaces, so remote text stays on one log line.
    /// </summary>
    private static string LogField(string value) {
        string text = value.Substring(0, Math.Min(value.Length, 160));
        return Regex.Replace(text, @"[\p{Cc}\p{Zl}\p{Zp}]", " ");
    }

    public static void HandleFrame(string json, string giftName, Action<string> log,
            Action<int> enqueue) {
        IDictionary<string, object> envelope;
        try {
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxFrame };
            envelope = serializer.DeserializeObject(json) as IDictionary<string, object>;
        } catch (ArgumentException) {
            log("Ignored malformed JSON frame");
            return;
        } catch (InvalidOperationException) {
            log("Ignored malformed JSON frame");
            return;
        }
        // A body that is not a JSON object gives a null envelope, and Field returns null for null
        // dictionaries, so such frames leave here quietly.
        if (Text(Field(envelope, "event")) != "gift") return;

        var data = Field(envelope, "data") as IDictionary<string, object>;
        var details = Field(data, "giftDetails") as IDictionary<string, object>;
        var user = Field(data, "user") as IDictionary<string, object>;
        string gift = Text(Field(data, "giftName"));
        // The top-level field wins; the nested giftDetails value is only a fallback, and the
        // nickname and uniqueId lookups below follow the same order.
        if (gift.Length == 0) gift = Text(Field(details, "giftName"));
        string actor = Text(Field(user, "nickname"));
        if (actor.Length == 0) actor = Text(Field(data, "nickname"));
        if (actor.Length == 0) actor = Text(Field(data, "uniqueId"));
        if (actor.Length == 0) actor = Text(Field(user, "uniqueId"));
        // A missing or non-positive repeat count counts as one gift.
        int repeat = Math.Max(1, Number(Field(data, "repeatCount"), 1));
        int giftType = Number(Field(data, "giftType"), Number(Field(details, "giftType"), -1));
        object repeatEnd = Field(data, "repeatEnd");
        // An absent repeatEnd counts as ended; otherwise true, 1 or the string "true" in any case
        // mark the end of a streak.
        bool ended = repeatEnd == null || repeatEnd.Equals(true)
            || Number(repeatEnd, 0) == 1
            || string.Equals(repeatEnd as string, "true", StringComparison.OrdinalIgnoreCase);
        object coinsValue = Field(data, "diamondCount") ?? Field(details, "diamondCount");
        // Only a Rose with no diamondCount anywhere defaults to one coin. For example, repeatCount
        // 5 with diamondCount 10 gives 50 coins, and a Rose with repeat 3 and no count gives 3.
        int unitCoins = coinsValue == null
            && string.Equals(gift, "Rose", StringComparison.OrdinalIgnoreCase)
            ? 1 : Number(coinsValue, 0);
        long actionCoins = (long)unitCoins * repeat;
        string disposition;
        // A giftName of "*" accepts every named gift; any other value must match the gift
        // case-insensitively.
        if (gift.Length == 0 || giftName != "*"
                && !string.Equals(gift, giftName, StringComparison.OrdinalIgnoreCase)) {
            disposition = "unmapped";
        } else if ((giftType == 1 || giftType == -1) && repeatEnd != null && !ended) {
            disposition = "streak in progress";
        } else if (actionCoins <= 0 || actionCoins > int.MaxValue) {
            disposition = "missing or invalid coin value";
        } else {
            disposition = "accepted";
        }
        log(string.Format(CultureInfo.InvariantCulture, "Gift {0} x{1} from {2}: {3}",
            LogField(gift.Length == 0 ? "(unnamed)" : gift), repeat,
            LogField(actor.Length == 0 ? "(unknown)" : actor), disposition));
        if (disposition == "accepted") enqueue((int)actionCoins);
    }

    private sealed class RollingLog : IDisposable {
        private readonly string path;
        /// <summary>
        /// A named mutex serialises writers across processes in the same session that share this
        /// name.
        /// </summary>
        private readonly Mutex writer = new Mutex(false, "Local\\TTInteractiveRvFaultBridgeLog");

        internal RollingLog(string directory) {
            path = Path.Combine(directory, "bridge.log");
        }

        internal void Write(string message) {
            // An abandoned mutex is still acquired by this thread, so writing continues.
            try { writer.WaitOne(); } catch (AbandonedMutexException) { }
            try {
                string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z' ",
                    CultureInfo.InvariantCulture) + message + Environment.NewLine;
                // When the existing file plus this line would exceed 1 MiB, the old backup is
                // removed and the current file becomes the .1 backup before appending.
                if (File.Exists(path) && new FileInfo(path).Length
                        + Utf8.GetByteCount(line) > 1048576) {
                    File.Delete(path + ".1");
                    File.Move(path, path + ".1");
                }
                File.AppendAllText(path, line, Utf8);
            } finally {
                writer.ReleaseMutex();
            }
        }

        public void Dispose() { writer.Dispose(); }
    }

    /// <summary>
    /// Opens with share flags that let other processes rewrite or delete the file meanwhile; a
    /// missing file means no current session, while other I/O errors propagate.
    /// </summary>
    private static bool CurrentSession(string path, string token) {
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Utf8)) {
                return reader.ReadLine() == token;
            }
        } catch (FileNotFoundException) {
            return false;
        }
    }

    private static async Task WatchSession(Process game, string session, string token,
            CancellationTokenSource stop) {
        try {
            // Polls twice a second; whether the game exits, the session token changes,
            // cancellation occurs or an I/O error arises, the finally block cancels the shared
            // source and stops Listen.
            while (!game.HasExited && CurrentSession(session, token))
                await Task.Delay(500, stop.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) {
        } catch (IOException) {
        } finally { stop.Cancel(); }
    }

    public static void AppendAction(string queuePath, int coins) {
        // FileMode.Open requires the queue file to exist already; an exception here surfaces in
        // Listen as a disconnect.
        using (var stream = new FileStream(queuePath, FileMode.Open, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete))
        using (var writer = new BinaryWriter(stream)) {
            stream.Seek(0, SeekOrigin.End);
            writer.Write(coins);
        }
    }

    private static async Task ReadMessages(ClientWebSocket socket, string gift,
            string queue, Action<string> log, CancellationToken stop) {
        var buffer = new ArraySegment<byte>(new byte[8192]);
        using (var message = new MemoryStream()) while (true) {
            message.SetLength(0);
            bool tooLarge = false;
            WebSocketReceiveResult result;
            do {
                result = await socket.ReceiveAsync(buffer, stop).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                if (result.MessageType == WebSocketMessageType.Text) {
                    // Once a message exceeds the limit, its remaining fragments are still received
                    // but discarded so the next message starts cleanly.
                    tooLarge |= message.Length + result.Count > MaxFrame;
                    if (!tooLarge) message.Write(buffer.Array, 0, result.Count);
                }
            } while (!result.EndOfMessage);

            if (tooLarge) { log("Ignored frame larger than 1 MiB"); continue; }
            // Binary messages never write to the buffer and are skipped.
            if (result.MessageType != WebSocketMessageType.Text) continue;
            string json = Utf8.GetString(message.GetBuffer(), 0, (int)message.Length);
            HandleFrame(json, gift, log, delegate(int coins) { AppendAction(queue, coins); });
        }
    }

    private static async Task Listen(Uri uri, string gift, bool debug, string queue,
            Action<string> log, CancellationToken stop) {
        string target = uri.Host + ":" + uri.Port;
        while (!stop.IsCancellationRequested) {
            using (var socket = new ClientWebSocket())
            using (stop.Register(socket.Abort)) try {
                if (debug) log("Connecting to " + target);
                await socket.ConnectAsync(uri, stop).ConfigureAwait(false);
                log("Connected to " + target);
                await ReadMessages(socket, gift, queue, log, stop).ConfigureAwait(false);
                log("Disconnected: remote endpoint closed");
            } catch (OperationCanceledException) {
                // Only cancellation of the shared token ends the loop; other cancellations
                // reconnect like any error.
                if (stop.IsCancellationRequested) { log("Disconnected: game session ended"); return; }
                log("Disconnected: connection cancelled");
            } catch (Exception error) {
                log("Disconnected: " + LogField(error.Message));
            }
            // After a cancel this delay throws OperationCanceledException, which Run catches.
            await Task.Delay(3000, stop).ConfigureAwait(false);
        }
    }

    private static async Task Run(string directory, string token, Action<string> log) {
        string session = Path.Combine(directory, "active-session.txt");
        string queue = Path.Combine(directory, token + ".queue");
        string settingsPath = Path.Combine(directory, token + ".settings");
        try {
            // Cleanup in the outer finally still runs on this early return, deleting the settings
            // and queue files.
            if (!CurrentSession(session, token)) return;

            string[] settings = File.ReadAllLines(settingsPath, Utf8);
            Uri uri;
            // Settings lines are the WebSocket URI, the gift filter and a mode where "debug"
            // enables connection-attempt logging.
            if (settings.Length < 3 || !Uri.TryCreate(settings[0], UriKind.Absolute, out uri)
                    || (uri.Scheme != "ws" && uri.Scheme != "wss")) {
                log("Cannot start: invalid session settings");
                return;
            }
            Process[] found = Process.GetProcessesByName("Ride-Win64-Shipping");
            if (found.Length == 0) {
                log("No running game, bridge stopped");
                return;
            }
            // Only the first matching process is watched; the rest are disposed at once.
            for (int duplicate = 1; duplicate < found.Length; duplicate++) found[duplicate].Dispose();
            using (Process game = found[0])
            using (var stop = new CancellationTokenSource()) {
                Task watch = WatchSession(game, session, token, stop);
                try {
                    await Listen(uri, settings[1],
                        settings[2].Equals("debug", StringComparison.OrdinalIgnoreCase),
                        queue, log, stop.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                } finally {
                    stop.Cancel();
                    // Waiting for the watcher ensures it stops touching the process and token
                    // source before they are disposed.
                    await watch.ConfigureAwait(false);
                }
            }
        } finally {
            File.Delete(settingsPath);
            File.Delete(queue);
        }
    }

    public static int Main(string[] args) {
        // Exit code 2 means the argument was not a single token of 8 to 64 hex digits; 1 means Run
        // threw, 0 a normal stop.
        if (args.Length != 1 || !Regex.IsMatch(args[0], @"\A[0-9a-fA-F]{8,64}\z")) return 2;
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        using (var logFile = new RollingLog(directory)) try {
            Run(directory, args[0], logFile.Write).GetAwaiter().GetResult();
            return 0;
        } catch (Exception error) {
            // Bridge failures cannot affect the independently launched game.
            try { logFile.Write("Bridge stopped: " + LogField(error.Message)); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return 1;
        }
    }
}

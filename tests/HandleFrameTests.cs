/*
 * Unit tests of GiftBridge.HandleFrame, which reads one JSON frame against the configured gift
 * name and reports through two callbacks: log lines and coin amounts to queue. Handle captures
 * both in lists, and Disposition keeps just the verdict after the first ": " of the first log
 * line. AppendAction, the writer of the queue file, is tested at the end.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class HandleFrameTests {
    private static string Gift(string data) {
        return "{\"event\":\"gift\",\"data\":{" + data + "}}";
    }

    private static (List<string> log, List<int> queued) Handle(string json, string giftName) {
        var log = new List<string>();
        var queued = new List<int>();
        GiftBridge.HandleFrame(json, giftName, log.Add, queued.Add);
        return (log, queued);
    }

    private static string Disposition(string data, string giftName = "Lion") {
        var (log, _) = Handle(Gift(data), giftName);
        // For example, "Gift Lion x3 from amy: accepted" yields "accepted".
        return log[0].Substring(log[0].IndexOf(": ") + 2);
    }

    [Fact]
    public void AcceptedGiftQueuesCoinsTimesRepeatCount() {
        var (log, queued) = Handle(Gift("\"giftName\":\"Lion\",\"diamondCount\":500,"
            + "\"repeatCount\":3,\"user\":{\"nickname\":\"amy\"}"), "Lion");
        Assert.Equal(new[] { "Gift Lion x3 from amy: accepted" }, log);
        // The queued amount is coins times repeat count, 500 × 3 = 1500.
        Assert.Equal(new[] { 1500 }, queued);
    }

    [Fact]
    public void GiftNameMatchesIgnoringCaseOrStarButNeverAnUnnamedGift() {
        Assert.Equal("unmapped", Disposition("\"giftName\":\"Rose\",\"diamondCount\":1"));
        Assert.Equal("accepted", Disposition("\"giftName\":\"lion\",\"diamondCount\":1"));
        // The star matches any named gift, here one whose name sits under giftDetails, but an
        // unnamed gift is logged with placeholders and never queued.
        Assert.Equal("accepted", Disposition(
            "\"giftDetails\":{\"giftName\":\"Rose\",\"diamondCount\":1}", "*"));
        var (log, queued) = Handle(Gift("\"diamondCount\":5"), "*");
        Assert.Equal(new[] { "Gift (unnamed) x1 from (unknown): unmapped" }, log);
        Assert.Empty(queued);
    }

    [Fact]
    public void OpenStreakOfAStreakableGiftIsNotQueued() {
        string lion = "\"giftName\":\"Lion\",\"diamondCount\":1,";
        // Only giftType 1 with repeatEnd false counts as an open streak; repeatEnd given as 1 or
        // as the string TRUE also counts as ended.
        Assert.Equal("streak in progress",
            Disposition(lion + "\"giftType\":1,\"repeatEnd\":false"));
        Assert.Equal("accepted", Disposition(lion + "\"giftType\":2,\"repeatEnd\":false"));
        Assert.Equal("accepted", Disposition(lion + "\"repeatEnd\":1"));
        Assert.Equal("accepted", Disposition(lion + "\"repeatEnd\":\"TRUE\""));
    }

    [Fact]
    public void CoinValueMustBeReadableAndFitAnInt() {
        Assert.Equal("missing or invalid coin value", Disposition("\"giftName\":\"Lion\""));
        // 2,000,000 × 2,000 = 4,000,000,000 exceeds int.MaxValue, so the product is rejected
        // instead of wrapping.
        Assert.Equal("missing or invalid coin value",
            Disposition("\"giftName\":\"Lion\",\"diamondCount\":2000000,\"repeatCount\":2000"));
        // A Rose frame with no coin field and repeat count 4 is still expected to queue 4.
        var (_, queued) = Handle(Gift("\"giftName\":\"Rose\",\"repeatCount\":4"), "rose");
        Assert.Equal(new[] { 4 }, queued);
    }

    [Fact]
    public void MalformedJsonIsLoggedAndOtherEventsAreIgnored() {
        // The frame lacks the colon after "event", so it cannot be parsed.
        Assert.Equal(new[] { "Ignored malformed JSON frame" },
            Handle("{\"event\" \"gift\"}", "*").log);
        var (log, queued) = Handle("{\"event\":\"like\",\"data\":{\"giftName\":\"Rose\"}}", "*");
        Assert.Empty(log);
        Assert.Empty(queued);
    }

    [Fact]
    public void LogFieldsAreCutAt160CharactersAndKeptOnOneLine() {
        string name = "Li\non" + new string('x', 200);
        var (log, _) = Handle(Gift("\"giftName\":\"" + name.Replace("\n", "\\n")
            + "\",\"diamondCount\":1,\"user\":{\"nickname\":\"a\\tb\"}"), "*");
        // The 205-character name is cut to 160, "Li on" plus 155 x, and the newline and tab become
        // spaces.
        Assert.Equal("Gift Li on" + new string('x', 155) + " x1 from a b: accepted", log[0]);
    }

    [Fact]
    public void AppendActionAddsLittleEndianIntsToAnExistingQueue() {
        string queue = Path.GetTempFileName();
        try {
            GiftBridge.AppendAction(queue, 1);
            GiftBridge.AppendAction(queue, 0x01020304);
            Assert.Equal(new byte[] { 1, 0, 0, 0, 4, 3, 2, 1 }, File.ReadAllBytes(queue));
        } finally { File.Delete(queue); }
        // Once the file is gone, appending throws instead of creating it.
        Assert.Throws<FileNotFoundException>(() => GiftBridge.AppendAction(queue, 1));
    }
}

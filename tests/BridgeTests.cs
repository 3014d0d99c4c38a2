/*
 * Exercises the bridge to the embedded web page. PendingCalls pairs each call id with a task that
 * an answer, a timeout, a cancellation or FailAll settles, and BridgeMessage.Parse reads the
 * page's JSON messages. The tests register calls, feed parsed answers to Complete, and then check
 * how each task ended and that Count is back at zero.
 */
using System.Reflection;
using Melvitix.MusicKit;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// Long enough that no call in these tests times out by itself.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The null-forgiving operator is safe here only because every answer passed to it has a
    /// "type".
    /// </summary>
    private static BridgeMessage Answer(string json) => BridgeMessage.Parse(json)!;

    [Fact]
    public async Task AnAnswerSettlesItsCallWithTheValue()
    {
        var calls = new PendingCalls();
        // The answer carries the id from NextId, so it finds this registration.
        var id = calls.NextId();
        var call = calls.RegisterAsync(id, Long);

        // Complete returns true when a call was waiting, the answer's value becomes the task's
        // result, and the entry is removed.
        Assert.True(calls.Complete(Answer($$$"""{"type":"result","id":"{{{id}}}","ok":true,"value":{"count":2}}""")));

        Assert.Equal(2, (await call).GetProperty("count").GetInt32());
        Assert.Equal(0, calls.Count);
    }

    [Fact]
    public async Task AFailedAnswerIsAPageError()
    {
        var calls = new PendingCalls();
        var call = calls.RegisterAsync("1", Long);

        // An answer with ok false fails the call, with the page's text as the message and the code
        // PAGE_ERROR.
        calls.Complete(Answer("""{"type":"result","id":"1","ok":false,"error":"no queue"}"""));

        var error = await Assert.ThrowsAsync<MusicKitException>(() => call);
        Assert.Equal(("no queue", "PAGE_ERROR"), (error.Message, error.Code));
    }

    [Fact]
    public void AnAnswerNobodyWaitsForIsDroppedAndADuplicateIdRefused()
    {
        var calls = new PendingCalls();
        // An answer for an id that nobody registered gives false, and registering an id that is
        // still pending throws instead of replacing it.
        Assert.False(calls.Complete(Answer("""{"type":"result","id":"9","ok":true}""")));

        _ = calls.RegisterAsync("1", Long);
        Assert.Throws<InvalidOperationException>(() => { _ = calls.RegisterAsync("1", Long); });
    }

    [Fact]
    public async Task ACallThatTimesOutOrIsCancelledLeavesNothingRegistered()
    {
        var calls = new PendingCalls();
        // Both a 10 ms timeout and a cancellation remove their entries, as the final Count of 0
        // shows.
        await Assert.ThrowsAsync<TimeoutException>(() => calls.RegisterAsync("1", TimeSpan.FromMilliseconds(10)));

        using var cancel = new CancellationTokenSource();
        var cancelled = calls.RegisterAsync("2", Long, cancel.Token);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);

        Assert.Equal(0, calls.Count);
    }

    [Fact]
    public async Task FailAllFailsEveryCallAsPageGone()
    {
        var calls = new PendingCalls();
        var first = calls.RegisterAsync("1", Long);
        var second = calls.RegisterAsync("2", Long);

        // Every call still pending fails with the code PAGE_GONE.
        calls.FailAll("navigated");

        foreach (var call in new[] { first, second })
        {
            Assert.Equal("PAGE_GONE", (await Assert.ThrowsAsync<MusicKitException>(() => call)).Code);
        }
    }

    [Fact]
    public void ParseGivesNullForEmptyInvalidOrUntypedText()
    {
        Assert.Null(BridgeMessage.Parse(""));
        Assert.Null(BridgeMessage.Parse("{not json"));
        // Text that parses as JSON but has no "type" is treated like empty or broken text.
        Assert.Null(BridgeMessage.Parse("""{"id":"1","ok":true}"""));
    }

    [Fact]
    public void TheAssemblyEmbedsThePage()
    {
        var names = typeof(BridgeMessage).Assembly.GetManifestResourceNames();

        Assert.Contains("Melvitix.MusicKit.Web.index.html", names);
        Assert.Contains("Melvitix.MusicKit.Web.musickit-host.js", names);
    }
}

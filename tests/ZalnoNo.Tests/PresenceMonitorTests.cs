/*
 * Tests how PresenceMonitor turns quiet time and the lock state into active, idle or away, and how
 * a PresenceEntry builds its display text and its key.
 */
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class PresenceMonitorTests
{
    /// <summary>
    /// Under 120 seconds of quiet is active, 120 to 599 is idle and 600 or more is away; a locked
    /// session is away whatever the time.
    /// </summary>
    [Theory]
    [InlineData(0, false, "active")]
    [InlineData(119, false, "active")]
    [InlineData(120, false, "idle")]
    [InlineData(599, false, "idle")]
    [InlineData(600, false, "away")]
    [InlineData(0, true, "away")]
    public void QuietTimeAndLockingGiveTheState(int seconds, bool locked, string expected) =>
        Assert.Equal(expected, PresenceMonitor.StateFor(TimeSpan.FromSeconds(seconds), locked));

    [Theory]
    [InlineData("listening", "the browser", "Ann is listening to Office (Drop in)")]
    [InlineData("active", "the browser", "Ann is using the browser on Office, active")]
    [InlineData("idle", "Remote Desktop", "Ann is using Office through Remote Desktop, idle")]
    [InlineData("away", "", "Ann is using Office, away")]
    public void AnEntrySaysWhoIsOnWhichMachineAndHow(string state, string via, string expected) =>
        Assert.Equal(expected, new PresenceEntry("Ann", "person", "Office", "M-1", via, state, 0).Text);

    [Fact]
    public void OneKeyPerPersonMachineAndWayWhateverTheCaseOrState()
    {
        // The key joins the person, the machine id and the way, lower-cased and separated by bars.
        // The display machine name and the state are left out of it, so changing them keeps the
        // key.
        var entry = new PresenceEntry("Ann", "person", "Office", "M-1", "Remote Desktop", "idle", 0);
        Assert.Equal("ann|m-1|remote desktop", entry.Key);
        Assert.Equal(entry.Key, (entry with { Person = "ANN", State = "away", Machine = "Office 2" }).Key);
        Assert.NotEqual(entry.Key, (entry with { Via = "" }).Key);
    }
}

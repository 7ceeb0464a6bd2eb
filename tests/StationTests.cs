/*
 * Starts the real App.Main once for all tests. Console input is replaced with a blocking reader
 * that plays the page's messages, and replies are read from captured console output. Ask feeds one
 * line and waits, by counting reads, until the reader has handed it on. It then looks for the
 * reply whose start matches the request's id field.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EvvaTix;
using Xunit;

// The station as Main starts it; the page is played on the stand-in's streams, ' for ".
public class StationTests
{
    private class Page : TextReader
    {
        /// <summary>
        /// ReadLine blocks here until a test adds a line.
        /// </summary>
        public BlockingCollection<string> lines = new BlockingCollection<string>();
        public int reads;

        public override string ReadLine()
        {
            // Counted before blocking, so the count rises again only after the previous line has
            // been taken and posted.
            Interlocked.Increment(ref reads);
            return lines.Take();
        }
    }

    private static readonly Page page = new Page();
    private static readonly StringWriter output = new StringWriter();
    private static Form form;

    static StationTests()
    {
        // Set before Main starts, because the reader thread started by the first Navigate reads
        // Console.In.
        Console.SetIn(page);
        // Replies are written on other threads while tests read the buffer.
        Console.SetOut(TextWriter.Synchronized(output));
        // Main blocks in Application.Run, so it gets its own thread.
        new Thread(() => App.Main(new[] { "http://portal.test/page" })) { IsBackground = true }.Start();
        Until(() => Application.OpenForms.Count > 0);
        form = Application.OpenForms[0];
    }

    private static void Until(Func<bool> done)
    {
        // Gives up after 3000 tries of 10 ms, about 30 seconds.
        for (int i = 0; !done(); i++) { Assert.True(i < 3000); Thread.Sleep(10); }
    }

    /// <summary>
    /// Turns double quotes into single ones so expected JSON can be written without escaping.
    /// </summary>
    private static string Out => output.ToString().Replace('"', '\'');

    // Posts a line once the stand-in has read the last, and returns the reply with its id.
    private static string Ask(string line, bool reply = true)
    {
        int n = page.reads;
        page.lines.Add(line.Replace('\'', '"'));
        Until(() => page.reads > n);
        // The id prefix is the text up to the first comma, such as {'id':'s', which is how the
        // reply line begins.
        string r = null, id = line.Split(',')[0] + ",";
        Until(() => !reply || (r = Array.Find(Out.Split('\n'), l => l.StartsWith(id))) != null);
        return r?.Trim();
    }

    [Fact]
    public void OnlyWellFormedRequestsFromTheOriginAreAnswered()
    {
        int before = Out.Length;
        // The page's host only begins as the origin does.
        var o = App.Origins;
        App.Origins = new[] { "http://portal.te" };
        Ask("{'id':'x','path':'/'}", false);
        // Restoring on the UI thread runs after the earlier message posted there, so that message
        // was checked against the shortened origin.
        form.Invoke((Action)(() => App.Origins = o));
        Ask("not json", false);
        Ask("{'path':'/'}", false);
        Ask("{'id':'1','path':'/no'}");
        // Leaves time for any late replies to the ignored lines to show up before the exact
        // comparison.
        Thread.Sleep(300);
        Assert.Equal("{'id':'1','status':404,'body':{'error':'not found'}}", Out.Substring(before).Trim());
    }

    [Fact]
    public void ClosedByUserIsHidden()
    {
        form.Invoke((Action)form.Close);
        Assert.False(form.Visible || form.IsDisposed);
    }

    [Fact]
    public void StatusAnswersReady()
    {
        // Passes only where a valid default printer is set up.
        Assert.Matches("^{'id':'s','status':200,'body':{'printer':'.+','ready':true}}$", Ask("{'id':'s','path':'/status'}"));
    }

    [Fact]
    public void PrintAnswersPrintedOrNothingToPrint()
    {
        Assert.Equal("{'id':'p','status':200,'body':{'printed':true}}",
            Ask("{'id':'p','method':'POST','path':'/print','body':'{\\'text\\':\\'a\\\\nb\\'}'}"));
        Assert.Equal("{'id':'n','status':400,'body':{'error':'nothing to print'}}",
            Ask("{'id':'n','method':'POST','path':'/print','body':'{}'}"));
    }
}

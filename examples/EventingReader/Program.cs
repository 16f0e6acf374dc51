// Does the caller's part for Eventing, and no more: queries a file of events and prints, for each,
// RenderEventToXml, FormatEventSourceAsText and FormatEventAsText, or the error a helper throws.
using System;
using ValteMex.Eventing;
using Events = ValteMex.Eventing.Eventing6.Events;

static class Program
{
    static int Main(string[] args)
    {
        // Exit codes are 2 for wrong usage, 1 when the query cannot be opened, and 0 otherwise.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: EventingReader <file of events>");
            return 2;
        }

        // Opens the file named by the argument with the query text *. A zero handle signals
        // failure, and the last Win32 error is then reported.
        IntPtr query = Events.Query(IntPtr.Zero, args[0], "*", Eventing6.QueryFlags.QueryFilePath);
        if (query == IntPtr.Zero)
        {
            Console.Error.WriteLine("Query failed with error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            return 1;
        }

        using (var results = new Eventing6.SafeEventHandle(query))
        {
            // One slot is asked for per call, so each event is wrapped, printed and released
            // before the next one is fetched.
            IntPtr[] events = new IntPtr[1];
            int n = 0;
            // The loop ends at the first false from Next. returned is not read, so a true answer
            // is taken to mean the slot was filled.
            while (Events.Next(results.Handle, 1, events, 0, 0, out int returned))
                using (var evt = new Eventing6.SafeEventHandle(events[0]))
                {
                    Console.WriteLine("Event " + ++n);
                    Print("Xml", () => Eventing6.RenderEventToXml(evt, Eventing6.RenderFlags.RenderEventXml));
                    Print("Source", () => Eventing6.FormatEventSourceAsText(evt));
                    Print("Message", () => Eventing6.FormatEventAsText(evt));
                }
        }
        return 0;
    }

    /// <summary>
    /// Catches each helper's exception and prints its message, so one failing rendering does not
    /// skip the others or stop the loop.
    /// </summary>
    static void Print(string what, Func<string> helper)
    {
        try
        {
            Console.WriteLine("  " + what + ": " + helper());
        }
        catch (Exception ex)
        {
            Console.WriteLine("  " + what + " error: " + ex.Message);
        }
    }
}

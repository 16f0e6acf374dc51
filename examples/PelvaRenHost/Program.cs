// Does the hosts' part for PelvaRen, and no more.
//   logger <folder>/System.sdf   as the syslog service: creates the Logger through its COM ProgId,
//                                starts it, enqueues each line of standard input (date MM/dd/yyyy,
//                                time, facility, level, host, text, tab-separated), prints the
//                                diagnostic report and stops at the end of input.
//   query [--stay] Key=Value ... as the web access site, from another process: queries the running
//                                logger's EventManager over IPC and prints what comes back; with
//                                --stay it keeps the connection until the server closes.
using System;
using System.Collections.Generic;
using System.Data;
using ValteMex.PelvaRen.WebAccess.Data;
using ValteMex.PelvaRen.WebAccess.Shared;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "logger")
            return RunLogger(args[1]);
        if (args.Length >= 1 && args[0] == "query")
            return RunQuery(args);
        Console.Error.WriteLine("usage: PelvaRenHost logger <folder>/System.sdf | query [--stay] Key=Value ...");
        return 2;
    }

    static int RunLogger(string webAccessDbPath)
    {
        var logger = (ILogger)Microsoft.VisualBasic.Interaction.CreateObject("ValteMex.PelvaRen.WebAccess.Data.Logger");
        ((Logger)logger).Error += (source, message) => Console.Error.WriteLine("Error event: " + message);
        logger.Start(webAccessDbPath);
        Console.WriteLine("Started: " + logger.Started);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] f = line.Split('\t');
            if (f.Length == 6)
                logger.Enqueue(EventType.PelvaRenEvent, f[0], f[1], f[2], f[3], f[4], f[5]);
            else if (line == "report")
                Console.WriteLine(logger.GetDiagnosticReport());
        }

        Console.WriteLine(logger.GetDiagnosticReport());
        logger.Stop();
        return 0;
    }

    static int RunQuery(string[] args)
    {
        var query = new Dictionary<string, object>();
        bool stay = args.Length > 1 && args[1] == "--stay";
        for (int i = stay ? 2 : 1; i < args.Length; i++)
        {
            int eq = args[i].IndexOf('=');
            string key = args[i].Substring(0, eq), value = args[i].Substring(eq + 1);
            if (key == QueryKey.QueryType)
                query[key] = Enum.Parse(typeof(EventDbQueryType), value);
            else if (key == QueryKey.RecordOffset || key == QueryKey.RecordsToReturn)
                query[key] = long.Parse(value);
            else if (key == QueryKey.ColumnList)
                query[key] = value.Split(',');
            else
                query[key] = value;
        }

        var client = new EventManagerClientProxy { Name = "PelvaRenHost query" };
        var disconnected = new System.Threading.ManualResetEvent(false);
        client.ServerDisconnected += (sender, e) => disconnected.Set();
        client.Open();
        IDictionary<string, object> result = client.EventManager.Query(query);

        Console.WriteLine("Status: " + result[QueryKey.Status]);
        if (result.TryGetValue(QueryKey.RecordsFound, out object found))
            Console.WriteLine("RecordsFound: " + found);
        if (result.TryGetValue(QueryKey.ResultTable, out object table) && table is DataTable dt)
            foreach (DataRow row in dt.Rows)
                Console.WriteLine(string.Join("\t", row.ItemArray));
        if (result.TryGetValue(QueryKey.Errors, out object errors))
            foreach (Exception ex in (IEnumerable<Exception>)errors)
                Console.WriteLine("Error: " + ex.Message);

        if (stay)
        {
            Console.WriteLine(disconnected.WaitOne(120000) ? "ServerDisconnected" : "still connected");
            return 0;
        }
        client.Close();
        return 0;
    }
}

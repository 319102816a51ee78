using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace LANTEBEX.RibbonEditor.Examples
{
    // Does the Silverlight page's part as the library's caller:
    //   import <org url> <solution> <ribbon file> <newCRM> <entity>:<logical name>:<main grid>:<sub grid> ...
    //   delete <org url> <solution>
    public static class Program
    {
        static void Main(string[] args)
        {
            RibbonEditor editor = new RibbonEditor();
            Uri url = new Uri(args[1]);
            string solution = args[2];
            if (args[0] == "delete")
            {
                // Without a match the answer is the lookup's own completion.
                new UiThread().Run(() => editor.getExistingSolutionToDelete(solution, url, (sender, e) =>
                    Console.WriteLine(e.Error != null ? "Delete failed: " + e.Error.Message
                        : e is CRMService.RetrieveMultipleCompletedEventArgs ? "No solution is named " + solution : "Deleted " + solution)));
                return;
            }
            // The ribbon file's root holds the CustomAction, CommandDefinition, EnableRule and DisplayRule elements.
            XElement ribbon = XElement.Load(args[3]);
            string[][] entities = args.Skip(5).Select(a => a.Split(':')).ToArray();
            new UiThread().Run(() => editor.Import(solution,
                entities.Select(a => a[0]).ToArray(), entities.Select(a => a[1]).ToArray(),
                ribbon.Elements("CustomAction").ToArray(), ribbon.Elements("CommandDefinition").ToArray(),
                ribbon.Elements("EnableRule").ToArray(), ribbon.Elements("DisplayRule").ToArray(),
                entities.Select(a => bool.Parse(a[2])).ToArray(), entities.Select(a => bool.Parse(a[3])).ToArray(),
                (sender, e) =>
                {
                    if (e.Error != null)
                    {
                        Console.WriteLine("Import failed: " + e.Error.Message);
                        return;
                    }
                    File.WriteAllBytes(solution + ".zip", (byte[])e.Result.Results.Single(r => r.Key == "SolutionZip").Value);
                    Console.WriteLine("Imported " + solution + ", package written to " + solution + ".zip; results: " + string.Join(", ", e.Result.Results.Select(r => r.Key)));
                },
                url, bool.Parse(args[4])));
        }
    }

    /// <summary>
    /// Stands in for the Silverlight UI thread: completions posted to it run one at a time on the
    /// thread that calls Run, so a handler attached just after its call starts is never missed.
    /// </summary>
    public class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();
        int outstanding;

        public override void Post(SendOrPostCallback d, object state) { posted.Add(() => d(state)); }
        public override void OperationStarted() { Interlocked.Increment(ref outstanding); }
        public override void OperationCompleted() { Interlocked.Decrement(ref outstanding); }

        /// <summary>
        /// Runs start, then what is posted, until no call is outstanding. Each call ends within its
        /// binding's timeouts, so the wait is bounded even when no callback comes.
        /// </summary>
        public void Run(Action start)
        {
            SynchronizationContext caller = Current;
            SetSynchronizationContext(this);
            try
            {
                start();
                Action next;
                while (Volatile.Read(ref outstanding) > 0 || posted.Count > 0)
                    if (posted.TryTake(out next, 100))
                        next();
            }
            finally
            {
                SetSynchronizationContext(caller);
            }
        }
    }
}

/*
 * Reads lines from standard input and runs each against one tracker, printing "line: result" for
 * each. Query commands run as background tasks, so several can be waiting at once. Any other
 * command first waits for every outstanding query to finish, then starts, stops, registers or
 * unregisters. A line that is not a command goes to TraceEventSession.Post as a kernel event.
 * Parse and argument errors in a line are printed, and the loop goes on to the next line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GarvoTo;
using Microsoft.Diagnostics.Tracing.Session;

namespace TrackerExample
{
    /// <summary>
    /// Plays the agent that creates the tracker, and regasm: reads commands and kernel event lines
    /// from standard input, and prints each call with its result on one line.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // Queries sent since the last non-query command. They are all awaited and cleared
            // before the next start, stop, register, unregister or event line runs.
            var queries = new List<Task>();
            using (var tracker = new ExternalAllocationTracker())
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // A null separator array splits on whitespace, and RemoveEmptyEntries drops
                    // the gaps, so "impact   5" gives ["impact", "5"]. A blank line gives an empty
                    // array and is skipped.
                    string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0)
                        continue;

                    try
                    {
                        switch (f[0])
                        {
                            case "impact":
                                // The pid is parsed here, on the reading thread, so a bad or
                                // missing number is caught below rather than inside the task.
                                int impactPid = int.Parse(f[1]);
                                queries.Add(Query(line, () => tracker.GetEstimatedImpact(impactPid)));
                                continue;
                            case "threads":
                                int threadsPid = int.Parse(f[1]);
                                // The invariant culture makes "0.25" parse the same whatever the
                                // machine's locale is.
                                double proportion = double.Parse(f[2], CultureInfo.InvariantCulture);
                                queries.Add(Query(line, () => tracker.GetExternalThreadCount(threadsPid, proportion)));
                                continue;
                            case "cancel":
                                // Gives queries just sent the moment they need to begin waiting.
                                Thread.Sleep(100);
                                tracker.CancelQueries();
                                Console.WriteLine("cancel: done");
                                continue;
                        }

                        // Waiting here makes the output of queries already sent appear before the
                        // effect of this line. It also means a query that is still blocked holds
                        // up every later line except impact, threads and cancel.
                        Task.WaitAll(queries.ToArray());
                        queries.Clear();
                        switch (f[0])
                        {
                            case "start":
                                Console.WriteLine($"{line}: {tracker.Start(int.Parse(f[1]))}");
                                break;
                            case "stop":
                                Console.WriteLine($"{line}: {tracker.Stop(int.Parse(f[1]))}");
                                break;
                            case "register":
                                ExternalAllocationTracker.Register(typeof(ExternalAllocationTracker));
                                Console.WriteLine("register: done");
                                break;
                            case "unregister":
                                ExternalAllocationTracker.Unregister(typeof(ExternalAllocationTracker));
                                Console.WriteLine("unregister: done");
                                break;
                            default:
                                TraceEventSession.Post(line);
                                break;
                        }
                    }
                    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                    {
                        Console.WriteLine($"{line}: {e.Message}");
                    }
                }

                // At end of input, pending queries are allowed to finish before the using block
                // disposes the tracker.
                Task.WaitAll(queries.ToArray());
            }
        }

        /// <summary>
        /// Runs the call on its own long-running thread, so a call that blocks does not tie up a
        /// pool thread. It prints the result as "line: value", or "line: cancelled" when the call
        /// fails with an AggregateException wrapping TaskCanceledException.
        /// </summary>
        static Task Query<T>(string line, Func<T> call)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    Console.WriteLine($"{line}: {call()}");
                }
                catch (AggregateException e) when (e.InnerException is TaskCanceledException)
                {
                    Console.WriteLine($"{line}: cancelled");
                }
            }, TaskCreationOptions.LongRunning);
        }
    }
}

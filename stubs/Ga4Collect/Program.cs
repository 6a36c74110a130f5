// Stand-in for the GA4 collect endpoint: serves on the prefix given as the argument until stopped.
using System;
using System.Threading;
using System.Threading.Tasks;
using Ga4Collect;

var prefix = args.Length >= 1 ? args[0] : "http://127.0.0.1:8787/";
using var listener = new Ga4CollectListener(prefix);
listener.Start();
Console.WriteLine($"GA4 collect stand-in listening on {prefix} (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);

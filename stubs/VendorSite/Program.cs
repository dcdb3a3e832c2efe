// Starts the stand-in for the publisher's web services: dotnet run --project stubs/VendorSite -- PORT [VERSION_FILE] [REPORTS_FOLDER]
using var site = new VendorSite.Site(int.Parse(args[0]), args.ElementAtOrDefault(1), args.ElementAtOrDefault(2) ?? "reports");
Console.WriteLine($"Serving on http://127.0.0.1:{args[0]}; set SPEAKERSYNC_SERVICE to that. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);

// The library's example: dotnet run --project example -- <server>
// Asks the NTP server for the time, then sets the (stand-in) phone clock to it.
using System;
using TimeSyncClassLibrary;

// args[0] names the NTP server; run without an argument, this line throws.
DateTime time = TimeSyncHelper.GetInternetTime(args[0]);
Console.WriteLine("GetInternetTime: " + time.ToString("o"));
Console.WriteLine("SetTime: " + TimeSyncHelper.SetTime(time));
Console.WriteLine("Phone clock: " + CTimeSync.SystemTime.ToString("o"));

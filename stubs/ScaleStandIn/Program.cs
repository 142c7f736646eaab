// Starts the stand-in scale: dotnet run --project stubs/ScaleStandIn -- TYPE WEIGHT [PORT]
using System;
using System.Globalization;
using System.Threading;
using DriverCAS_DB2_CI;
using ScaleStandIn;

var type = Enum.Parse<ScaleType>(args[0]);
var weight = double.Parse(args[1], CultureInfo.InvariantCulture);
var scale = new StandInScale(type, weight, args.Length > 2 ? int.Parse(args[2]) : 0);
Console.WriteLine($"{type} stand-in scale, {weight.ToString(CultureInfo.InvariantCulture)} kg, listening on 127.0.0.1:{scale.Port}");
Thread.Sleep(Timeout.Infinite);

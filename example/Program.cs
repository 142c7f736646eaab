// Plays the COM caller's part:
//   dotnet run --project example -- tcp HOST PORT TYPE
//   dotnet run --project example -- rs232 DEVICE TYPE
using System;
using System.Globalization;
using DriverCAS_DB2_CI;

var driver = new DriverCAS();
try
{
    if (args[0] == "tcp")
        driver.ConnectTCP(args[1], int.Parse(args[2]), Enum.Parse<ScaleType>(args[3]), 1000);
    else
        driver.ConnectRS232(args[1], Enum.Parse<ScaleType>(args[2]));
    Console.WriteLine("Scale type: " + driver.ScaleType);
    Console.WriteLine("Weight: " + driver.Update().ToString(CultureInfo.InvariantCulture) + " kg");
    driver.Disconnect();
    return 0;
}
catch (Exception ex) when (ex is DriverCAS.DriverCASException || ex is FormatException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

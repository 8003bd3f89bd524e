using System.Text.RegularExpressions;

namespace PvPoll.Tests;

/// <summary>
/// poll and multipoll against the Modbus device stand-in on a pseudo-terminal.
/// </summary>
public class PollTests
{
    private const string Timestamp = @"\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d";

    /// <summary>
    /// A pvmon on unit 1: Activity at 99, then Voltage, Current, Temperature and Irradiance.
    /// </summary>
    public static string Pvmon(Pvpoll pvpoll)
    {
        string link = Path.Combine(pvpoll.Dir, "ttyPV");
        // The arguments are the link, the unit to answer as, then address=value pairs for its
        // registers.
        pvpoll.Stub("modbus_device.py", link, "1", "99=1", "101=2300", "102=12", "103=25", "104=850");
        return link;
    }

    /// <summary>
    /// Multiline lets ^ and $ match at each line, so this returns the text after the first
    /// timestamped line's first semicolon, or an empty string when no such line exists.
    /// </summary>
    public static string Row(string output) => Regex.Match(output, $"^{Timestamp};(.*)$", RegexOptions.Multiline).Groups[1].Value;

    [Fact]
    public void PollAndMultipollPrintTheDevicesRegisters()
    {
        using var pvpoll = new Pvpoll();
        string link = Pvmon(pvpoll);
        var (code, output) = pvpoll.Run("poll", "-d", "pvmon", "1", link, "9600N1");
        Assert.Equal(0, code);
        Assert.Contains("Timestamp;Voltage;Current;Temperature;Irradiance\n", output);
        // The row holds the four named values; Activity at 99 does not appear in it.
        Assert.Equal("2300;12;25;850", Row(output));

        pvpoll.Run("create", "-m", "pvmon", "-f", "pvmon.json");
        Assert.Equal("2300;12;25;850", Row(pvpoll.Run("poll", "-c", "pvmon.json", "1", link).Output));
        Assert.Equal("2300;12;25;850", Row(pvpoll.Run("multipoll", "pvmon.json", "1", link).Output));
    }

    [Fact]
    public void CsvHoldsFullValuesAndAppendsToAnExistingFile()
    {
        using var pvpoll = new Pvpoll();
        string link = Path.Combine(pvpoll.Dir, "ttyMS");
        // Comp. Irradiance 1000.5, Sensor temperature 23.25, Xaxis tilt 0.1f; word 0 the high half.
        pvpoll.Stub("modbus_device.py", link, "49", "0=57", "2=0x447A", "3=0x2000", "8=0x41BA", "14=0x3DCC", "15=0xCCCD");

        string output = pvpoll.Run("poll", "-d", "ms57", "49", link, "19200E1", "--csv", "-f", "ms57.csv").Output;
        // The console rounds to three decimals while the file keeps full values; there 0.1f prints
        // as 0.10000000149011612, and unset registers read 0.
        Assert.Equal("57;1000.500;23.250;0.100;0.000;0.000;0.000;0.000", Row(output));
        output = pvpoll.Run("poll", "-d", "ms57", "49", link, "19200E1", "--csv", "-f", "ms57.csv").Output;
        Assert.DoesNotContain("Timestamp", output);

        var lines = File.ReadAllLines(Path.Combine(pvpoll.Dir, "ms57.csv"));
        // Two runs on one file give one header and two rows, since the second run appends without
        // a header.
        Assert.Equal(3, lines.Length);
        Assert.Equal("Timestamp;Model;Comp. Irradiance;Sensor temperature;Xaxis tilt;Yaxis tilt;Raw Irradiance;Millivolt Irradiance;Temperature External", lines[0]);
        Assert.All(lines[1..], line => Assert.Matches($"^{Timestamp};57;1000.5;23.25;0.10000000149011612;0;0;0;0$", line));

        pvpoll.Run("poll", "-d", "ms57", "49", link, "19200E1", "--csv");
        // --csv without -f names the file by fourteen digits; it holds a header and one row.
        string named = Assert.Single(Directory.GetFiles(pvpoll.Dir, "*.csv"), file => Regex.IsMatch(Path.GetFileName(file), @"^\d{14}\.csv$"));
        Assert.Equal(2, File.ReadAllLines(named).Length);
    }

    [Fact]
    public async Task IntervalTakesAReadingEverySecond()
    {
        using var pvpoll = new Pvpoll();
        var process = pvpoll.Start("poll", "-d", "pvmon", "1", Pvmon(pvpoll), "-i", "1");
        var lines = new List<string>();
        while (lines.Count < 4)
            lines.Add((await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!);
        // The first two lines are skipped; the next two are rows whose second-resolution
        // timestamps must be exactly one second apart.
        Assert.All(lines[2..], row => Assert.EndsWith(";2300;12;25;850", row));
        var times = lines[2..].Select(row => DateTime.Parse(row.Split(';')[0])).ToList();
        Assert.Equal(TimeSpan.FromSeconds(1), times[1] - times[0]);
    }

    [Fact]
    public void BadArgumentsAndASilentUnitAreReported()
    {
        using var pvpoll = new Pvpoll();
        string link = Pvmon(pvpoll);
        foreach (var (args, message) in new (string, string)[] {
            ("poll 1 PORT", "Please specify configuration file or device name"),
            ("poll -c pvmon.json -d pvmon 1 PORT", "Please specify configuration file or device name, not both!"),
            ("poll -d PVMON 1 PORT", "Devicename does not exist"),
            ("poll -d pvmon 1 PORT -f a.csv", "Please add --csv option when filename is specified."),
            ("poll -d pvmon 1 PORT --influxdb -h localhost -o org -b bucket", "Please specify all data for influxdb: hostname, organisation, bucket and token"),
            ("multipoll pvmon.json 1 PORT -f a.csv", "Please add --csv option when filename is specified."),
            ("multipoll pvmon.json 1 PORT --influxdb -o org -b bucket -t token", "Please specify all data for influxdb: hostname, organisation, bucket and token"),
            ("poll -d pvmon 1 PORT 9600X1", "Error in serial settings: 9600X1") })
        {
            var (code, output) = pvpoll.Run(args.Replace("PORT", link).Split(' '));
            Assert.NotEqual(0, code);
            // Whitespace is collapsed so a message broken over several lines still matches.
            Assert.Contains(message, Regex.Replace(output, @"\s+", " "));
        }

        // A unit that does not answer gives its error and no row, on the console or in the file.
        pvpoll.Run("create", "-m", "pvmon", "-f", "pvmon.json");
        foreach (string command in new[] { "poll -d pvmon", "multipoll pvmon.json" })
        {
            var (silent, timedOut) = pvpoll.Run($"{command} 2 {link} --csv -f silent.csv".Split(' '));
            Assert.Equal(0, silent);
            Assert.Contains("The operation has timed out.", timedOut);
            Assert.Empty(Row(timedOut));
        }
        // After both runs silent.csv holds only its header.
        Assert.Single(File.ReadAllLines(Path.Combine(pvpoll.Dir, "silent.csv")));
    }
}

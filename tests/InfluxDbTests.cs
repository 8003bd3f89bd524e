using System.Net;
using System.Net.Sockets;

namespace PvPoll.Tests;

/// <summary>
/// --influxdb against the InfluxDB 2 write endpoint stand-in, which keeps each bucket in DATADIR/BUCKET.lp.
/// </summary>
public class InfluxDbTests
{
    [Fact]
    public void ReadingsReachTheBucketOnlyWithTheRightToken()
    {
        using var pvpoll = new Pvpoll();
        string link = PollTests.Pvmon(pvpoll);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string host = "localhost:" + port;
        string data = Path.Combine(pvpoll.Dir, "influx");
        pvpoll.Stub("influxdb.py", port.ToString(), "secret", data);
        pvpoll.Environment["SSL_CERT_FILE"] = Path.Combine(data, "cert.pem");

        var (code, output) = pvpoll.Run("poll", "-d", "pvmon", "1", link, "--influxdb", "-h", host, "-o", "org", "-b", "tagged", "-t", "secret", "--tag", "site1");
        Assert.Equal(0, code);
        Assert.Contains("Uploading to influxdb: " + host, output);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each line splits on spaces into the measurement with its tags, one field and a timestamp
        // in Unix seconds, such as pvpoll,id=site1 then Voltage=2300 then the seconds.
        var points = File.ReadAllLines(Path.Combine(data, "tagged.lp")).Select(line => line.Split(' ')).ToList();
        Assert.Equal(["Voltage=2300", "Current=12", "Temperature=25", "Irradiance=850"], points.Select(point => point[1]));
        Assert.All(points, point => Assert.Equal("pvpoll,id=site1", point[0]));
        Assert.All(points, point => Assert.InRange(now - long.Parse(point[2]), 0, 60));

        pvpoll.Run("create", "-m", "pvmon", "-f", "pvmon.json");
        pvpoll.Run("multipoll", "pvmon.json", "1", link, "--influxdb", "-h", host, "-o", "org", "-b", "untagged", "-t", "secret");
        var untagged = File.ReadAllLines(Path.Combine(data, "untagged.lp"));
        Assert.Equal(4, untagged.Length);
        // Without --tag no id tag follows the measurement name.
        Assert.All(untagged, line => Assert.StartsWith("pvpoll ", line));

        (code, output) = pvpoll.Run("poll", "-d", "pvmon", "1", link, "--influxdb", "-h", host, "-o", "org", "-b", "refused", "-t", "wrong");
        Assert.Equal(0, code);
        Assert.Contains("WriteErrorEvent: unauthorized access", output);
        Assert.Equal("2300;12;25;850", PollTests.Row(output));
        Assert.False(File.Exists(Path.Combine(data, "refused.lp")));
    }
}

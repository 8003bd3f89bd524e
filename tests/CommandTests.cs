/*
 * Runs the built program to check list devices and create: the catalogue prints one name per line,
 * and create writes a model's definition to the -f file, prints it when no file is given, or exits
 * 1 for an unknown model.
 */
using System.Text.Json;
using DordaLor.PvBlocks.PvPoll;
using mbregdef;

namespace PvPoll.Tests;

public class CommandTests
{
    [Fact]
    public void ListDevicesPrintsTheCatalogueInOrderAfterAnyDebugArguments()
    {
        using var pvpoll = new Pvpoll();
        var (code, output) = pvpoll.Run("list", "devices");
        Assert.Equal(0, code);
        Assert.Equal(["pvmon", "ms57", "mc20", "tsh330", "rr1070"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries));

        (code, output) = pvpoll.Run("list", "devices", "--debug-arguments");
        Assert.Equal(0, code);
        Assert.Equal(["list", "devices", "--debug-arguments", "pvmon", "ms57", "mc20", "tsh330", "rr1070"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void CreateWritesPrintsOrRejectsTheModel()
    {
        using var pvpoll = new Pvpoll();
        var (code, output) = pvpoll.Run("create", "-m", "ms57", "-f", "ms57.json");
        Assert.Equal(0, code);
        Assert.Contains("Example configuration written to ms57.json.", output);
        // The program runs in pvpoll.Dir, so the relative -f name lands there; the file is checked
        // against the in-process catalogue entry by label, format and export flag.
        var written = JsonSerializer.Deserialize<ModbusDefinition>(File.ReadAllText(Path.Combine(pvpoll.Dir, "ms57.json")))!;
        var ms57 = new Instruments().ModbusDevices.Single(device => device.Name == "ms57");
        Assert.Equal(0, written.StartAddress);
        Assert.Equal(ms57.MbRegisters.Select(r => (r.Label, r.Format, r.EnableExport)), written.MbRegisters.Select(r => (r.Label, r.Format, r.EnableExport)));
        Assert.Equal(26, written.WordLength);

        (code, output) = pvpoll.Run("create", "-m", "pvmon");
        Assert.Equal(0, code);
        Assert.Contains("Create example modbus", output);
        Assert.Contains("\"StartAddress\": 99", output);
        Assert.Contains("\"Irradiance\"", output);
        // Without -f the definition only goes to the output, so the folder still holds just the
        // ms57.json from the first run.
        Assert.Single(Directory.GetFiles(pvpoll.Dir));

        (code, output) = pvpoll.Run("create", "-m", "nosuch");
        Assert.Equal(1, code);
        Assert.Contains("Unknown model: nosuch", output);
    }
}

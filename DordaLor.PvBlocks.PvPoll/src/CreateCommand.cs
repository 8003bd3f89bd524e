/*
 * Builds a Modbus register definition for one named instrument model, serializes it to indented
 * JSON, and then either shows it in a console panel or writes it to a file. Execute picks the
 * register list by matching the model string in a switch, and the serialize and output steps then
 * run the same way for every accepted model. The four lists here repeat the ones that Instruments
 * returns under the same names, but they are built separately, so editing one does not change the
 * other.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using System.Text.Json.Serialization;
using mbregdef;
using DordaLor.PvBlocks.PvPoll;
using System.Text.Json;

namespace DordaLor.PvBlocks.PvPoll;

public class CreateCommand : Command<CreateCommand.Settings>
{
    /// <summary>
    /// Spectre.Console.Cli fills these from the command line. Filename defaults to an empty string,
    /// which sends the output to the console instead of a file, and Model defaults to rr1070.
    /// </summary>
    public class Settings : CommandSettings
    {
        [CommandOption("-f|--file <FILE>")]
        [Description("The modbus register configuration output file.")]
        public string Filename { get; set; } = "";

        [CommandOption("-m|--model")]
        [Description("The instrument model to create confirguation for")]
        public string Model { get; set; } = "rr1070";
    }

    /// <summary>
    /// Returns 1 for an unknown model without serializing anything, and 0 after the JSON has been
    /// shown or written. Exceptions thrown by File.WriteAllText are not caught here.
    /// </summary>
    public override int Execute(CommandContext context, Settings settings)
    {
        ModbusDefinition def = new ModbusDefinition();
        // Matching is exact and case-sensitive, so "RR1070" falls into the default branch, as does
        // any name other than the four cases.
        switch (settings.Model)
        {
            case "pvmon":
                // Entries are appended in order, and that order is kept in the list and in the
                // serialized JSON, so inserting or removing a line shifts every later entry. pvmon
                // gives six entries: two UINT8 marked not for export, then four UINT16.
                def.StartAddress = 99;
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Activity", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT16, Label = "Voltage" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT16, Label = "Current" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT16, Label = "Temperature" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT16, Label = "Irradiance" });
                break;
            // rr1070 gives 18 entries, 10 of them UINT8 and 8 FLOAT32. Runs of four UINT8
            // "Reserved" entries sit between Comp. Irradiance and Sensor temperature, and again
            // between Sensor temperature and Xaxis tilt.
            case "rr1070":
                def.StartAddress = 0;
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Model" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Fixed Zero", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Comp. Irradiance" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Sensor temperature" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Xaxis tilt" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Yaxis tilt" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Raw Irradiance" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Millivolt Irradiance" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature External" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Humidity", EnableExport = false });
                break;
            // The ms57 list is the same as the rr1070 list, entry for entry, with the same start
            // address of 0.
            case "ms57":
                def.StartAddress = 0;
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Model" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Fixed Zero", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Comp. Irradiance" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Sensor temperature" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.UINT8, Label = "Reserved", EnableExport = false });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Xaxis tilt" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Yaxis tilt" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Raw Irradiance" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Millivolt Irradiance" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature External" });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Humidity", EnableExport = false });
                break;
            case "mc20":
                def.StartAddress = 20;
                // Only mc20 sets Endianness here; the other models leave each register's
                // Endianness at whatever MbRegister supplies.
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Millivolts", Endianness = Endianness.BADCFEHG });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Irradiance", Endianness = Endianness.BADCFEHG });
                def.MbRegisters.Add(new MbRegister { Format = RegisterType.FLOAT32, Label = "Temperature", Endianness = Endianness.BADCFEHG });
                break;
            default:
                // The rejected model text is echoed inside the red markup, and nothing is written
                // to a file.
                AnsiConsole.MarkupLine($"[red]Unknown model: {settings.Model}[/]");
                return 1;

        }
        // WriteIndented spreads the JSON over several lines, and the panel and the file both
        // receive that text unchanged.
        var options = new JsonSerializerOptions { WriteIndented = true };
        var output = JsonSerializer.Serialize(def, options);
        // Both null and an empty Filename select console output, so leaving out -f ends up in this
        // branch because of the "" default.
        if (String.IsNullOrEmpty(settings.Filename))
        {
            AnsiConsole.WriteLine("Example configuration output (use -f to write to file)");
            // Collapse keeps the panel as wide as its content rather than stretching it to the
            // full console width.
            AnsiConsole.Write(
                new Panel(new Spectre.Console.Json.JsonText(output))
                    .Header("Create example modbus configuration file")
                    .Collapse()
                    .RoundedBorder()
                    .BorderColor(Color.Yellow));
        }
        else
        {
            // WriteAllText creates the file or replaces an existing one entirely. A missing
            // directory or denied access throws out of Execute before the confirmation line is
            // printed.
            File.WriteAllText(settings.Filename, output);
            AnsiConsole.WriteLine($"Example configuration written to {settings.Filename}.");
        }

        return 0;
    }
}

/*
 * Reads one Modbus RTU device over a serial port and logs each reading to the console, and
 * optionally to a CSV file and an InfluxDB bucket. The register map comes either from a JSON file
 * given with -c or from a named entry of Instruments given with -d. Spectre.Console.Cli fills
 * Settings, runs Validate, then ExecuteAsync, which resolves the map, parses the port settings
 * once, prints a header and loops over Poll. Poll fills the map's register objects in place, and
 * those objects then feed the CSV row, the console row and the InfluxDB points. Without --interval
 * only one reading is taken.
 */
using System.ComponentModel;
using System.Text.Json;
using mbregdef;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Core;
using InfluxDB.Client.Writes;
using NModbus;
using Spectre.Console;
using Spectre.Console.Cli;
using System.IO.Ports;
using NModbus.Serial;

namespace DordaLor.PvBlocks.PvPoll
{
    public class PollCommand : AsyncCommand<PollCommand.Settings>
    {
        /// <summary>
        /// Each Poll call replaces this with a new port; only Poll reads it.
        /// </summary>
        private SerialPort _serialPort;
        private byte _nodeId;

        public class Settings : CommandSettings
        {
            /// <summary>
            /// Exactly one of -c and -d must be given. Both default to an empty string, which
            /// Validate treats the same as an absent option.
            /// </summary>
            [CommandOption("-c|--config")]
            public string? ConfigFile { get; init; } = "";

            [CommandOption("-d|--device")]
            public string? DeviceName { get; init; } = "";

            /// <summary>
            /// The node id is cast to byte before polling, so in the default unchecked context 256
            /// becomes 0.
            /// </summary>
            [CommandArgument(0, "<nodeid>")]
            public int NodeId { get; init; } = 1;

            [CommandArgument(1, "<port>")]
            public string Port { get; init; } = "";

            /// <summary>
            /// Baud rate followed by one parity letter and one stop-bit digit, such as 19200E2;
            /// ConvertSerialSettings parses it from the end.
            /// </summary>
            [CommandArgument(2, "[portsettings]")]
            public string PortSettings { get; init; } = "9600N1";

            [CommandOption("-i|--interval")]
            [Description("The measurement interval in seconds")]
            public int? Interval { get; set; }

            /// <summary>
            /// Only null is tested, so passing the option with any value starts the wait for the
            /// whole minute.
            /// </summary>
            [CommandOption("--sync")]
            [Description("Sync to system clock (start on whole minute)")]
            public bool? Sync { get; set; }

            [CommandOption("--influxdb")]
            [Description("Send data to influxdb server")]
            public bool Influxdb { get; set; }

            [CommandOption("-h|--hostname")]
            [Description("Influxdb server hostname")]
            public string? Hostname { get; set; }

            [CommandOption("-b|--bucket")]
            [Description("Influxdb bucket name")]
            public string? Bucket { get; set; }

            [CommandOption("-o|--organisation")]
            [Description("Influxdb organisation name")]
            public string? Organisation { get; set; }

            [CommandOption("-t|--token")]
            [Description("Influxdb token")]
            public string? Token { get; set; }

            [CommandOption("--tag")]
            [Description("Influxdb tag")]
            public string? Tag { get; set; } 
            
            [CommandOption("--csv")]
            [Description("Save data in csv-file, when no filename is specified using the -f option, a filename will be generated")]
            public bool Csv { get; set; }

            [CommandOption("-f|--file")]
            [Description("CSV filename")]
            public string? Filename { get; set; }
        }

        /// <summary>
        /// Checks run in order and the first failure is returned alone. The config source must be
        /// exactly one of file or device, InfluxDB needs all four connection values, and -f is
        /// refused without --csv.
        /// </summary>
        public override ValidationResult Validate(CommandContext context, Settings settings)
        {
            if (string.IsNullOrEmpty(settings.ConfigFile)  && string.IsNullOrEmpty(settings.DeviceName))
            {
                return ValidationResult.Error(
                    "Please specify configuration file or device name");
            }

            if (!string.IsNullOrEmpty(settings.ConfigFile) && !string.IsNullOrEmpty(settings.DeviceName))
            {
                return ValidationResult.Error(
                    "Please specify configuration file or device name, not both!");
            }

            // A fresh Instruments is built only for this check; names are compared with ==, so the
            // match is exact and case-sensitive.
            if (!string.IsNullOrEmpty(settings.DeviceName))
            {
                Instruments instruments = new Instruments();

                if (!instruments.ModbusDevices.Exists(x => x.Name == settings.DeviceName))
                {
                    return ValidationResult.Error(
                        "Devicename does not exist");
                }
            }

            if (settings.Influxdb)
            { 
                if(string.IsNullOrEmpty(settings.Bucket) || string.IsNullOrEmpty(settings.Organisation) || string.IsNullOrEmpty(settings.Token) || string.IsNullOrEmpty(settings.Hostname))
                {
                    return ValidationResult.Error(
                        "Please specify all data for influxdb: hostname, organisation, bucket and token");
                }
            }

            if (!string.IsNullOrEmpty(settings.Filename) && !settings.Csv)
            {
                return ValidationResult.Error(
                    "Please add --csv option when filename is specified.");
            }

            return ValidationResult.Success();
        }

        public override async Task<int> ExecuteAsync(
            CommandContext context, Settings settings)
        {
            ModbusDefinition? mb;

            // An empty DeviceName means the config file is used; Validate has already made sure
            // exactly one source was given.
            if (string.IsNullOrEmpty(settings.DeviceName))
            {
                AnsiConsole.MarkupLine("Using [bold yellow]" + settings.ConfigFile + "[/]");

                string configJson = await File.ReadAllTextAsync(settings.ConfigFile);

                // Malformed JSON or a missing file throws out of ExecuteAsync; a JSON literal null
                // leaves mb null.
                mb = JsonSerializer.Deserialize<ModbusDefinition>(configJson);
            }
            else
            {
                AnsiConsole.MarkupLine("Using [bold yellow]" + settings.DeviceName + "[/]");

                Instruments instruments = new Instruments();

                // Takes the first non-null entry with this exact name; the returned object is
                // polled and its registers are overwritten in place.
                mb = instruments.ModbusDevices.FirstOrDefault(x => x != null && x.Name == settings.DeviceName);
            }

            // With mb null nothing is polled or written and the command still returns 0.
            if (mb != null)
            {
                (int baudrate, Parity parity, StopBits stopbits) = ConvertSerialSettings(settings.PortSettings);

                // Stays false without --csv, so the console always gets the header row in that
                // case.
                bool fileExists = false;
                StreamWriter? sw = null;

                if (settings.Csv)
                {
                    // The generated name is a 14-digit local timestamp with .csv in the working
                    // directory, written back into settings so the message below shows it.
                    if (string.IsNullOrEmpty(settings.Filename))
                    {
                        string now = DateTime.Now.ToString("yyyyMMddHHmmss");
                        settings.Filename = now + ".csv";
                    }

                    fileExists = File.Exists(settings.Filename);

                    AnsiConsole.MarkupLine("Writing data to CSV file: [bold yellow]" + settings.Filename + "[/]");

                    // Opens in append mode when the file exists, so a repeated -f adds rows to one
                    // file and skips the header below.
                    sw = new StreamWriter(settings.Filename, fileExists);
                    
                }

                if (settings.Influxdb)
                {
                    AnsiConsole.MarkupLine("Uploading to influxdb: [bold yellow]" + settings.Hostname + "[/]");
                }

                bool keepRunning = true;
                // Only used for the next wake-up time; without --interval the loop ends after one
                // pass, so this default never delays anything.
                int interval = 1;

                if (settings.Interval != null)
                {
                    interval = (int)settings.Interval;
                }

                if (settings.Sync != null)
                {
                    AnsiConsole.MarkupLine("Waiting for start of system clock minute...");
                }

                if (settings.Sync != null)
                {
                    // Waits, checking every 15 ms, until the seconds field is 0 or 1; started at
                    // second 50 this takes about 10 seconds, started at second 0 or 1 there is no
                    // wait.
                    while (DateTime.Now.Second > 1)
                    {
                        await Task.Delay(15);
                    }
                }

                string txt = "";

                if (!fileExists)
                {
                    txt = "Timestamp";
                    if (settings.Csv)
                    {
                        await sw.WriteAsync(txt);
                    }

                    Console.Write(txt);

                    // Only registers with EnableExport become columns, in map order; the data rows
                    // use the same filter and order, so values stay under their labels.
                    foreach (var reg in mb.MbRegisters.Where(reg => reg.EnableExport))
                    {
                        txt = ";" + reg.Label;
                        if (settings.Csv)
                        {
                            await sw.WriteAsync(txt);
                        }

                        Console.Write(txt);
                    }

                    if (settings.Csv)
                    {
                        await sw.WriteLineAsync();
                    }

                    Console.WriteLine();
                }

                while (keepRunning)
                {
                    var currentdateTime = DateTime.Now;
                

                    //wait for next offical interval
                    var next = currentdateTime + TimeSpan.FromSeconds(interval);
                    // Truncating to whole seconds aligns wake-ups: at 14:30:07.800 with interval
                    // 5, next becomes 14:30:12. Next is fixed before the poll, so poll and export
                    // time are part of the interval.
                    next = new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, next.Second);

                    // A failed poll prints its error and returns null. No row is written for it, so
                    // old register values are never passed off as a new reading.
                    if (await Poll(mb, (byte)settings.NodeId,settings.Port, baudrate, parity, stopbits) != null)
                    {
                        // The timestamp is the pre-poll time at one-second resolution, and the
                        // same value goes to InfluxDB.
                        txt = currentdateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        if (settings.Csv)
                        {
                            await sw.WriteAsync(txt);
                        }

                        Console.Write(txt);

                        foreach (var reg in mb.MbRegisters)
                        {
                            if (reg.EnableExport)
                            {
                                if (settings.Csv)
                                {
                                    // CSV rows use ValueString while the console uses
                                    // ValueStringShort, so the same reading may be formatted
                                    // differently in each.
                                    await sw.WriteAsync(";" + reg.ValueString);
                                }

                                Console.Write(";" + reg.ValueStringShort);
                            }

                        }

                        Console.WriteLine();
                        if (settings.Csv)
                        {
                            await sw.WriteLineAsync();
                            // Flushing each row before the wait means rows already written are on
                            // disk if the process is stopped between polls.
                            await sw.FlushAsync();
                        }

                        if (settings.Influxdb)
                        {
                            // Called synchronously after every successful row, building a new
                            // client each time.
                            ExportToInfluxDb(settings, mb.MbRegisters, currentdateTime);
                        }
                    }

                    if (settings.Interval == null)
                    {
                        keepRunning = false;
                    }
                    else
                    {
                        // Sleeps in 1 ms steps until the truncated target; a poll longer than the
                        // interval leaves next in the past, so the next poll begins at once.
                        while (next > DateTime.Now)
                        {
                            Thread.Sleep(1);
                        }
                    }
                }

                // Only reached after a single pass, since with --interval keepRunning is never
                // cleared; the null-conditional covers runs without CSV.
                sw?.Close();
            }



            return 0;
        }

        /// <summary>
        /// Creates one point per exported register, all in measurement pvpoll and sharing one
        /// timestamp at second precision, and hands them to the write API. The host always gets an
        /// https prefix. Write failures are delivered to the event handler and printed, not thrown
        /// to ExecuteAsync.
        /// </summary>
        private void ExportToInfluxDb(Settings settings, List<MbRegister> registers, DateTime timestamp)
        {
            using var client = new InfluxDBClient("https://" + settings.Hostname, settings.Token);
            using var write = client.GetWriteApi();

            //error handling
            write.EventHandler += (sender, eventArgs) =>
            {
                // Success events are ignored; the three failure kinds print the exception message,
                // and the two write-error kinds also print the rejected line protocol.
                switch (eventArgs)
                {
                    case WriteSuccessEvent successEvent:
                        break;

                    case WriteErrorEvent errorEvent:
                        Console.WriteLine("WriteErrorEvent: " + errorEvent.Exception.Message);
                        Console.WriteLine("  - " + errorEvent.LineProtocol);

                        Console.WriteLine("-----------------------------------------------------------------------");

                        break;

                    case WriteRetriableErrorEvent retriable:
                        Console.WriteLine("WriteErrorEvent: " + retriable.Exception.Message);
                        Console.WriteLine("  - " + retriable.LineProtocol);

                        Console.WriteLine("-----------------------------------------------------------------------");

                        break;
                    case WriteRuntimeExceptionEvent exceptionEvent:
                        Console.WriteLine("WriteRuntimeExceptionEvent: " + exceptionEvent.Exception.Message);
                        Console.WriteLine("-----------------------------------------------------------------------");

                        break;

                }
            };

            List<PointData> dpList = new();

            foreach (var reg in registers)
            {
                if (reg.EnableExport) //we uploaden alleen registers waarop export = true
                {
                    // With --tag each point also carries tag id set to that value; without it the
                    // points have no tag.
                    if (settings.Tag == null)
                    {
                        dpList.Add(PointData.Measurement("pvpoll")
                            .Field(reg.Label, Convert.ToDouble(reg.ValueString))
                            .Timestamp(timestamp, WritePrecision.S));
                    }
                    else
                    {
                        dpList.Add(PointData.Measurement("pvpoll").Tag("id", settings.Tag)
                            .Field(reg.Label, Convert.ToDouble(reg.ValueString))
                            .Timestamp(timestamp, WritePrecision.S));
                    }
                }
            }

            // Bucket and organisation are non-empty here, because Validate requires them whenever
            // --influxdb is set.
            write.WritePoints(dpList, settings.Bucket, settings.Organisation);
        }

        /// <summary>
        /// Splits from the end: the final character is stop bits, the one before is parity, and the
        /// rest is the baud rate. 9600N1 gives 9600, Parity.None, StopBits.One; 38400o2 gives
        /// 38400, Parity.Odd, StopBits.Two.
        /// </summary>
        private (int, Parity, StopBits) ConvertSerialSettings(string settingsPortSettings)
        {
            // A string of fewer than two characters makes Substring throw, and exactly two
            // characters gives an empty baud string that Convert.ToInt32 rejects; nothing here or
            // in ExecuteAsync catches these.
            int length = settingsPortSettings.Length;

            string baudrateStr = settingsPortSettings.Substring(0,length - 2);
            string parityStr = settingsPortSettings.Substring(length - 2,1);
            string stopbitsStr = settingsPortSettings.Substring(length - 1,1);

            int baudrate = Convert.ToInt32(baudrateStr);

            Parity parity;

            // Parity letters match in either case; any other letter throws, so only none, even and
            // odd are selectable.
            switch (parityStr)
        {
                case "N" or "n":
                    parity = Parity.None;
                    break;
                case "E" or "e":
                    parity = Parity.Even;
                    break;
                case "O" or "o":
                    parity = Parity.Odd;
                    break;
                default:
                    throw new Exception("Error in serial settings: " + settingsPortSettings);
            }

            StopBits stopBits;
            // Only the digits 0, 1 and 2 are accepted; 1.5 stop bits cannot be written in this
            // one-character field.
            switch (stopbitsStr)
            {
                case "0":
                    stopBits = StopBits.None;
                    break;
                case "1":
                    stopBits = StopBits.One;
                    break;
                case "2":
                    stopBits = StopBits.Two;
                    break;
                default:
                    throw new Exception("Error in serial settings: " + settingsPortSettings);
            }



            return (baudrate,parity,stopBits);
        }


        /// <summary>
        /// Opens the port for this call only, reads mb.WordLength holding registers starting at
        /// mb.StartAddress from the node as an RTU master, and stores the words in the map's
        /// registers. Any exception, including a timeout, is printed and turned into a null return.
        /// </summary>
        public async Task<ushort[]?> Poll(ModbusDefinition mb,byte nodeAdress = 0x7F, string comport = "", int baudrate = 9600,Parity parity = Parity.None,StopBits stopbits = StopBits.One)
        {
            ushort[]? response = null;
            try
            {
                _serialPort = new SerialPort(comport);
                _serialPort.BaudRate = baudrate;
                _serialPort.DataBits = 8;
                _serialPort.Parity = parity;
                _serialPort.StopBits = stopbits;
                // If the slave does not answer within these timeouts, the read throws and the
                // catch below handles it.
                _serialPort.ReadTimeout = 500;
                _serialPort.WriteTimeout = 500;
                _nodeId = nodeAdress;
                _serialPort.Open();

                using var adapter = new SerialPortAdapter(_serialPort);

                var factory = new ModbusFactory();

                IModbusMaster master = factory.CreateRtuMaster(adapter);

                response = await master.ReadHoldingRegistersAsync(_nodeId, mb.StartAddress, mb.WordLength);

                // Words are assigned in map order: each register takes one, and a register with
                // WordLength 2 takes the next as well, so lengths 1, 2, 2 use indices 0, 1-2 and
                // 3-4. The registers must lie contiguously from StartAddress, and mb.WordLength
                // must be at least the total consumed, or indexing throws and null is returned.
                int i = 0;
                foreach (var reg in mb.MbRegisters)
                {
                    reg.Ushorts[0] = response[i];
                    i++;
                    if (reg.WordLength == 2)
                    {
                        reg.Ushorts[1] = response[i];
                        i++;
                    }
                }
                // Closing frees the port so the next Poll can open it again through a new
                // SerialPort.
                _serialPort.Close();
            }
            catch (Exception ex)
            {
                // Escape stops square brackets in the exception message from being read as Spectre
                // markup.
                AnsiConsole.MarkupLine("[red]" + Markup.Escape(ex.Message) + "[/]");
                return null;
            }

            return response;
        }



    }
}

/*
 * Lists the serial port names the operating system reports through SerialPort.GetPortNames,
 * printing a header line and then one name per line, so with no ports only the header appears. Raw
 * arguments are echoed first when DebugArguments is set, and the exit code is always 0.
 */
using Spectre.Console.Cli;
using System.IO.Ports;

namespace DordaLor.PvBlocks.PvPoll
{
    public class ListSerialportsCommand : Command<ListSerialportsCommand.Settings>
    {
        public class Settings : SystemSettings
        {
        }

        public override int Execute(CommandContext context, Settings settings)
        {
            if (settings.DebugArguments)
            {
                Console.WriteLine(string.Join(Environment.NewLine, context.Arguments));
            }
            // The names come back in whatever order the system supplies, and they are printed
            // without sorting.
            string[]  supportedPorts = SerialPort.GetPortNames();
            Console.WriteLine("The following serial ports were found:");

            // Display each port name to the console.
            foreach (string port in supportedPorts)
            {
                Console.WriteLine(port);
            }
            return 0;
        }
    }
}

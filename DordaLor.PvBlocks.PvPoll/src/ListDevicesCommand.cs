/*
 * Prints the Name of each definition from Instruments, one per line in catalogue order, after
 * first echoing the raw command arguments one per line when DebugArguments is set. It always
 * returns 0.
 */
using Spectre.Console.Cli;
using mbregdef;

namespace DordaLor.PvBlocks.PvPoll
{
    public class ListDevicesCommand : Command<ListDevicesCommand.Settings>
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
            Instruments instruments = new Instruments();
            foreach(ModbusDefinition definition in instruments.ModbusDevices)
            {
                Console.WriteLine(definition.Name);
            }
            return 0;
        }
    }
}

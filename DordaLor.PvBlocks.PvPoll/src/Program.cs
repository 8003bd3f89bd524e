/*
 * Builds a Spectre.Console.Cli command-line app that registers the poll, multipoll and create
 * commands plus a list branch with two subcommands. It then hands the raw arguments to the app and
 * returns the chosen command's exit code. SystemSettings is an empty abstract settings base.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System.Collections.Concurrent;
using System.IO.Ports;

namespace DordaLor.PvBlocks.PvPoll
{
  internal class Program
  {
    static int Main(string[] args)
    {
      var app = new CommandApp();

      app.Configure(config =>
      {
        config.SetApplicationName("PVPOLL");
        // The version shown in help comes from the executing assembly's metadata.
        config.SetApplicationVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        // Each WithExample is parsed against its command's settings, so changing a command's
        // arguments or options means updating its examples too.
        config.ValidateExamples();

        config.AddCommand<PollCommand>("poll")
          .WithExample("poll", "-c", "config.json", "1", "COM3", "9600N1")
          .WithExample("poll", "-d", "ms57", "49", "/dev/tty.usbserial-AU05T7YK", "19200E1")          
          .WithExample("poll", "-d", "ms57", "49", "/dev/tty.usbserial-AU05T7YK", "19200E1" , "--csv")
          .WithExample("poll", "-d", "ms57", "49", "/dev/tty.usbserial-AU05T7YK", "19200E1", "--csv", "-i","10","--sync")
          .WithDescription("Polls modbus registers specified in config file.");
        config.AddCommand<MultiPollCommand>("multipoll")
          .WithExample("multipoll", "config.json", "1", "COM3", "9600N1")
          .WithDescription("Polls modbus registers specified in the config file given first.");
        config.AddCommand<CreateCommand>("create")
          .WithExample("create", "-m", "pvmon", "-f", "config.json")
          .WithDescription("Creates example config output.");

        // Commands under "list" take settings derived from SystemSettings, so both list commands
        // share one settings base. The branch itself has no settings, so each list command owns
        // --debug-arguments and binds it when it is given after the command's name.
        config.AddBranch("list",sys => {
          sys.SetDescription("list items");

          sys.AddCommand<ListSerialportsCommand>("serialports")
                  .WithExample("list", "serialports")
                  .WithDescription("Lists available serialports");
          sys.AddCommand<ListDevicesCommand>("devices")
                  .WithExample("list", "devices")
                  .WithDescription("Lists available modbus defined instruments");
        });
      });

      
      // Run parses args, picks the matching command, and returns that command's result as the
      // process exit code.
      return app.Run(args);
    }

  }

  /// <summary>
  /// Adds no members of its own, so derived settings carry only what DefaultSettings declares plus
  /// their own.
  /// </summary>
  public  abstract class SystemSettings : DefaultSettings
  {
    protected SystemSettings()
    {
    }
  }
}

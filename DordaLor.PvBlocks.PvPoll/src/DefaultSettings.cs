/*
 * Abstract base settings that add a --debug-arguments flag, which is false unless given, to any
 * derived command settings.
 */
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DordaLor.PvBlocks.PvPoll
{
    public abstract class DefaultSettings : CommandSettings
    {
        [CommandOption("--debug-arguments")]
        [Description("Show arguments to debug application")]
        [DefaultValue(false)]
        public bool DebugArguments { get; set; }
    }
}

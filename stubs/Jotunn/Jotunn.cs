// Stand-in for Jotunn (the Valheim modding library): console commands, and the manager that registers
// them with the game's console, so that "pb cell" runs Run(new[] { "cell" }).
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);

        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(Entities.ConsoleCommand command)
        {
            global::Console.s_commands[command.Name] = command.Run;
        }
    }
}

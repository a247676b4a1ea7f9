/*
 * Adds a console command, pb, that dispatches on its first argument to the batcher, the
 * diagnostics, the loop probes or the method profiler. Each result is printed to both the log and
 * the in-game console.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace PieceBatcher
{
    internal sealed class PbCommand : ConsoleCommand
    {
        public override string Name => "pb";
        public override string Help => "PieceBatcher: pb [stats|scene|loop|prof on|prof off|prof|cell|on|off|rebuild]";

        public override void Run(string[] args)
        {
            // Arguments are lowercased. With no arguments the command acts as stats, and any
            // unknown subcommand falls through to the same default branch.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "stats";
            // Only prof uses the second argument: on and off start and stop the profiler, and
            // anything else prints a report.
            string arg = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            switch (sub)
            {
                case "on":
                    Plugin.Enabled.Value = true;
                    Print("PieceBatcher включён, ячейки пересобираются");
                    break;
                case "off":
                    Plugin.Enabled.Value = false;
                    Print("PieceBatcher выключен, детали рисуются как в игре");
                    break;
                case "rebuild":
                    Batcher.MarkAllDirty(true);
                    Print("все ячейки будут пересобраны");
                    break;
                case "cell":
                    // Cell stats need the local player's position, so without a player only a
                    // notice is printed.
                    Print(Player.m_localPlayer != null ? Batcher.CellStats(Player.m_localPlayer.transform.position) : "нет игрока");
                    break;
                case "scene":
                    Print(Batcher.Stats());
                    Print(Diag.FrameLine());
                    Print(Diag.SceneLine());
                    break;
                case "loop":
                    Print(Diag.FrameLine());
                    Print(LoopProbes.Report());
                    break;
                case "prof":
                    if (arg == "on") { Print(MethodProfiler.Start()); break; }
                    if (arg == "off") { Print(MethodProfiler.Stop()); break; }
                    Print(Diag.FrameLine());
                    Print(MethodProfiler.Report());
                    break;
                default:
                    Print(Batcher.Stats());
                    Print(Diag.FrameLine());
                    break;
            }
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "stats", "scene", "loop", "prof", "cell", "on", "off", "rebuild" };
        }

        private static void Print(string s)
        {
            Plugin.Log.LogInfo(s);
            // The log line is always written; the console copy is printed only when a console
            // instance exists.
            if (Console.instance != null) Console.instance.Print(s);
        }
    }
}

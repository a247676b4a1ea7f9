/*
 * Entry point loaded by BepInEx. Awake binds the settings into static ConfigEntry fields that the
 * rest of the mod reads, hooks their change events, applies every Harmony patch in the assembly
 * and registers the pb console command. Each frame, Unity's Update calls Diag.Tick before
 * Batcher.Update, and LateUpdate calls Batcher.LateUpdate. Application quit only sets
 * Batcher.Quitting.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace PieceBatcher
{
    [BepInPlugin(Guid, "PieceBatcher", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This string serves both as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string Guid = "ellezo.valheim.piecebatcher";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> CellSize;
        internal static ConfigEntry<float> RebuildDelay;
        internal static ConfigEntry<float> FrameBudgetMs;
        internal static ConfigEntry<int> MaxVertices;
        internal static ConfigEntry<int> MinParts;
        internal static ConfigEntry<string> Shaders;
        internal static ConfigEntry<string> ExcludePrefabs;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<bool> LoopProbes;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "склеивать меши деталей (pb on / pb off)");
            CellSize = Config.Bind("General", "CellSize", 32f, "сторона ячейки сетки, м");
            RebuildDelay = Config.Bind("General", "RebuildDelay", 0.5f, "сколько секунд изменённая ячейка ждёт пересборки");
            FrameBudgetMs = Config.Bind("General", "FrameBudgetMs", 2f, "сколько мс за кадр можно тратить на запуск пересборок");
            MaxVertices = Config.Bind("General", "MaxVertices", 100000, "наибольшее число вершин в одном склеенном меше");
            MinParts = Config.Bind("General", "MinParts", 2, "склеивать материал ячейки, только если его делят столько частей");
            Shaders = Config.Bind("Filters", "Shaders", "Custom/Piece", "шейдеры, материалы на которых склеиваются (через запятую)");
            ExcludePrefabs = Config.Bind("Filters", "ExcludePrefabs", "", "префабы, которые не склеиваются (через запятую)");
            Verbose = Config.Bind("Debug", "Verbose", false, "писать в лог строку о каждой пересобранной ячейке");
            LoopProbes = Config.Bind("Debug", "LoopProbes", false, "пробы цикла кадра для pb loop");

            // Changes to cell size, shaders or excluded prefabs alter how pieces are grouped or
            // filtered, so they reset the batcher. RebuildDelay, FrameBudgetMs, MaxVertices,
            // MinParts and Verbose get no handler here.
            Enabled.SettingChanged += (s, e) => Batcher.OnEnabledChanged();
            CellSize.SettingChanged += (s, e) => Batcher.Reset();
            Shaders.SettingChanged += (s, e) => Batcher.Reset();
            ExcludePrefabs.SettingChanged += (s, e) => Batcher.Reset();
            LoopProbes.SettingChanged += (s, e) =>
            {
                if (LoopProbes.Value) PieceBatcher.LoopProbes.Install();
                else PieceBatcher.LoopProbes.Uninstall();
            };

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            CommandManager.Instance.AddConsoleCommand(new PbCommand());
            // SettingChanged fires only on a change, so a value that is already true at load has
            // to be installed here.
            if (LoopProbes.Value) PieceBatcher.LoopProbes.Install();
        }

        private void Update()
        {
            Diag.Tick();
            Batcher.Update();
        }

        private void LateUpdate()
        {
            Batcher.LateUpdate();
        }

        private void OnApplicationQuit()
        {
            Batcher.Quitting = true;
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using PieceBatcher.Example;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace PieceBatcher.Tests
{
    public class DiagTests
    {
        /// <summary>
        /// Runs a command and returns one line of its reply by zero-based index, so Line("pb", 1)
        /// is the second line; an index past the last line throws and fails the test.
        /// </summary>
        private static string Line(string command, int index) => Host.Run(command).Split('\n')[index];

        /// <summary>
        /// The comma is replaced before an invariant parse, so "16,7" and "16.7" both read as 16.7,
        /// whichever decimal separator the reply used.
        /// </summary>
        private static double Number(Match m, int group) => double.Parse(m.Groups[group].Value.Replace(',', '.'), CultureInfo.InvariantCulture);

        [Fact]
        public void PbCellTellsThePlayersCell()
        {
            World.Reset();
            World.Piece(1f, 1f);
            World.Piece(3f, 1f);
            World.Settle();
            // Pieces at x 1 and 3 share cell 0,0 of a 32 m grid, and 48 vertices are two pieces of
            // 24 each, the per-part count the other tests also rely on.
            Assert.Equal("ячейка 0,0 (32 м): деталей 2, склеено 2, временно сами 0, не подлежат 0, мешей 1, вершин 48, собрана", Host.Run("pb cell"));
            Player player = Player.m_localPlayer;
            // Player.m_localPlayer is static and seen by every test, so the finally block puts the
            // player and its position back even when an assert fails.
            try
            {
                // With 32 m cells, x and z of 100 fall in the cell starting at 96, which holds no
                // pieces.
                player.transform.position = new Vector3(100f, 0f, 100f);
                Assert.Equal("в этой ячейке деталей нет", Host.Run("pb cell"));
                Player.m_localPlayer = null;
                Assert.Equal("нет игрока", Host.Run("pb cell"));
            }
            finally
            {
                Player.m_localPlayer = player;
                // Puts the player back at (8,0,4), inside cell 0,0, where the first assert of this
                // test needed it.
                player.transform.position = new Vector3(8f, 0f, 4f);
            }
        }

        [Fact]
        public void FrameLineReportsFpsGarbageCollectionsAndEngineTime()
        {
            World.Reset();
            new GameObject("busy").AddComponent<Busy>();
            World.Settle();
            // The later reply must report a window within 10% of the time measured from just after
            // this call, so the test relies on this first "pb" starting the window.
            Host.Run("pb");
            Stopwatch sw = Stopwatch.StartNew();
            // Each of the 600 frames sleeps 2 ms, which keeps the average under about 500 FPS; the
            // generation-0 collection at frame 300 makes the GC count at least 1.
            for (int i = 0; i < 600; i++)
            {
                EngineStandIn.RunFrame();
                Thread.Sleep(2);
                if (i == 300) GC.Collect(0);
            }
            double seconds = sw.Elapsed.TotalSeconds;
            // Groups: 1 window seconds, 2 average FPS, 3 worst-1% FPS, 4 GC count, 5 main-thread
            // ms; the pattern fixes render-thread and GPU time at 0.0.
            Match m = Regex.Match(Line("pb", 1), @"^кадры за ([\d.,]+) с: среднее (\d+) FPS \([\d.,]+ мс\), 1% худших (\d+) FPS \([\d.,]+ мс\); "
                + @"сборок мусора (\d+) за \d+ с; движок: CPU [\d.,]+ мс \(главный поток ([\d.,]+), поток рендера 0[.,]0\), GPU 0[.,]0 мс$");
            Assert.True(m.Success);
            // If the loop took 1.5 s, the window must lie in 1.35..1.65 s and the average in
            // 360..440 FPS.
            Assert.InRange(Number(m, 1), seconds * 0.9, seconds * 1.1);
            Assert.InRange(Number(m, 2), 600 / seconds * 0.9, 600 / seconds * 1.1);
            Assert.True(Number(m, 3) <= Number(m, 2));
            Assert.True(Number(m, 4) >= 1);
            Assert.True(Number(m, 5) >= 1.0);
        }

        [Fact]
        public void PbSceneCountsTheWorld()
        {
            World.Reset();
            World.Piece(1f, 1f);
            World.Piece(3f, 1f);
            GameObject rocks = new GameObject("rocks");
            rocks.transform.position = new Vector3(0f, 0f, -60f);
            // The rocks sit at z −60, the spot the follow tests use for a piece outside the
            // camera's view.
            Host.Part(rocks, "rock", Host.PieceMaterial);
            GameObject fire = new GameObject("fire");
            fire.AddComponent<SkinnedMeshRenderer>();
            // Only the fire light has soft shadows and a LightLod, and the lamp has neither, which
            // gives "2 lights, 1 with shadows, 1 game point light, 1 of them with shadows".
            fire.AddComponent<Light>().shadows = LightShadows.Soft;
            fire.AddComponent<LightLod>();
            new GameObject("lamp").AddComponent<Light>();
            // Only the first of the two particle systems is played and emits 3 particles, and the
            // expected particle count is 1.
            ParticleSystem sparks = fire.AddComponent<ParticleSystem>();
            sparks.Play();
            sparks.Emit(3);
            fire.AddComponent<ParticleSystem>();
            fire.AddComponent<Smoke>();
            // This Character plus the local player, a Character too, make the two creatures
            // expected.
            fire.AddComponent<Character>();
            World.Settle();
            // The two network objects are the two WearNTear pieces, which their Awake added to
            // ZNetScene's instance set.
            Assert.Equal("сцена: рендереров 2 (в кадре 1, на слое piece 1), скелетных 1, источников света 2 (с тенями 1; "
                + "точечных игры 1, из них с тенями 1), частиц 1, существ 2, дыма 1, деталей WearNTear 2, сетевых объектов 2", Line("pb scene", 2));
        }

        [Fact]
        public void PbLoopFollowsTheLoopProbesSetting()
        {
            World.Reset();
            new GameObject("busy").AddComponent<Busy>();
            Assert.Equal("пробы цикла кадра выключены (LoopProbes в конфиге)", Line("pb loop", 1));
            Plugin.LoopProbes.Value = true;
            // Setting the value alone rewrites the loop: the Update stage, index 1 of the default
            // loop, goes from one system to three.
            Assert.Equal(3, PlayerLoop.GetCurrentPlayerLoop().subSystemList[1].subSystemList.Length);
            Assert.Equal("пробы цикла кадра: мало данных, подожди секунду и повтори", Line("pb loop", 1));
            Host.Frames(20, false);
            // Twenty frames yield a report over 19, and the heaviest entry must be
            // ScriptRunBehaviourUpdate with a timing starting with a nonzero digit.
            Assert.Matches(@"^цикл кадра за 19 кадров: .* Самое тяжёлое: Update\.ScriptRunBehaviourUpdate \(скрипты Update\) [1-9]", Line("pb loop", 1));

            Plugin.LoopProbes.Value = false;
            // Switching off takes the probes out again, leaving ScriptRunBehaviourUpdate alone in
            // the stage.
            Assert.Single(PlayerLoop.GetCurrentPlayerLoop().subSystemList[1].subSystemList);
            Assert.Equal("пробы цикла кадра выключены (LoopProbes в конфиге)", Line("pb loop", 1));
        }

        [Fact]
        public void PbProfPatchesTheGamesMethodsRanksThemAndUnpatches()
        {
            World.Reset();
            Host.Base(200);
            var update = AccessTools.Method(typeof(WearNTearUpdater), "Update");
            Assert.Equal("замер методов не включён: pb prof on", Line("pb prof", 1));
            Assert.Equal("замер методов не включён", Host.Run("pb prof off"));
            // The reply names 2 methods, and the report below ranks exactly
            // WearNTearUpdater.Update and WearNTear.UpdateWear.
            Assert.StartsWith("замер методов включён: 2 методов.", Host.Run("pb prof on"));
            // A second "on" while profiling runs is refused rather than patching twice.
            Assert.StartsWith("замер уже идёт", Host.Run("pb prof on"));
            // The profiler's patches are owned by the Harmony id Plugin.Guid + ".prof", which is
            // how this test and the one after "off" find them.
            Assert.Contains(Plugin.Guid + ".prof", Harmony.GetPatchInfo(update).Owners);
            Assert.Equal("замер методов: мало кадров, подожди", Line("pb prof", 1));
            World.Settle();
            // The counts (1) and (200) match one WearNTearUpdater.Update per frame calling
            // UpdateWear on each of the 200 WearNTear instances Host.Base(200) is expected to
            // leave.
            Assert.Matches(@": WearNTearUpdater\.Update [\d.,]+ мс \(1\); WearNTear\.UpdateWear [\d.,]+ мс \(200\)$", Line("pb prof", 1));

            Assert.EndsWith("\nзамер методов выключен", Host.Run("pb prof off"));
            // Harmony's GetPatchInfo gives null for a method with no patches left, hence the ?.
            // and the empty fallback.
            Assert.DoesNotContain(Plugin.Guid + ".prof", (System.Collections.Generic.IEnumerable<string>)Harmony.GetPatchInfo(update)?.Owners ?? new string[0]);
        }
    }
}

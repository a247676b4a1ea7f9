/*
 * Runs the mod headless with a console. Main builds the scene with Start and lays out pieces with
 * Base. It then steps 120 paced frames, feeds each standard-input line to the game's console
 * through Run, steps 30 more frames after each line, and quits at end of input. Start adds the
 * Plugin object before any WearNTear exists, so the plugin's Awake has bound its config and
 * applied its patches before Base creates a piece. Every part of every piece shares one material
 * and one cube mesh.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace PieceBatcher.Example
{
    // Часть хоста, и только она: что делают BepInEx и игра вокруг мода. Загружает плагин, строит
    // мир (камера, сетевая сцена, консоль, игрок, база из деталей), гоняет кадры и передаёт
    // строки со стандартного ввода в консоль игры.
    public static class Host
    {
        /// <summary>
        /// The shader name matches the default of Plugin.Shaders, so these pieces pass that filter
        /// unless the setting is changed.
        /// </summary>
        public static readonly Material PieceMaterial = new Material(Shader.Find("Custom/Piece"));
        public static readonly Mesh Cube = MakeCube();

        private static void Main(string[] args)
        {
            Start();
            // The piece count comes from the first argument, or 40 without one; a non-numeric
            // argument makes int.Parse throw.
            Base(args.Length > 0 ? int.Parse(args[0]) : 40);
            // 120 frames with a 16 ms sleep each give the mod roughly two seconds of frames before
            // input is read.
            Frames(120, true);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine(Run(line));
                Frames(30, true);
            }
            EngineStandIn.Quit();
        }

        // BepInEx: объект с компонентом плагина; игра: камера, сетевая сцена, консоль, игрок
        public static void Start()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameObject cam = new GameObject("Main Camera");
            cam.transform.position = new Vector3(10f, 15f, -20f);
            cam.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
            cam.AddComponent<Camera>();
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ZNetScene>();
            game.AddComponent<WearNTearUpdater>();
            game.AddComponent<Console>();
            GameObject player = new GameObject("Player");
            player.transform.position = new Vector3(8f, 0f, 4f);
            Player.m_localPlayer = player.AddComponent<Player>();
        }

        // ряды по 10 деталей через 2 м
        public static void Base(int count)
        {
            // Piece i goes to x = 1 + (i % 10)·2, z = 1 + (i / 10)·2, y = 1; i = 23 gives (7, 1,
            // 5), and 40 pieces fill four rows from x 1 to 19.
            for (int i = 0; i < count; i++) Piece("wood_wall", new Vector3(1f + i % 10 * 2f, 1f, 1f + i / 10 * 2f));
        }

        // деталь, как её создаёт игра: варианты new / worn / broken, каждый кубом
        public static WearNTear Piece(string prefab, Vector3 position)
        {
            GameObject root = new GameObject(prefab + "(Clone)");
            // Set before the parts are made, since Part copies the parent's layer.
            root.layer = LayerMask.NameToLayer("piece");
            root.transform.position = position;
            GameObject[] v = { Part(root, "new", PieceMaterial), Part(root, "worn", PieceMaterial), Part(root, "broken", PieceMaterial) };
            v[1].SetActive(false);
            v[2].SetActive(false);
            // AddComponent runs WearNTear's Awake, and with it the Awake postfix in Patches,
            // before the three variant fields below are assigned.
            WearNTear w = root.AddComponent<WearNTear>();
            w.m_new = v[0];
            w.m_worn = v[1];
            w.m_broken = v[2];
            return w;
        }

        public static GameObject Part(GameObject parent, string name, Material material)
        {
            GameObject go = new GameObject(name);
            go.layer = parent.layer;
            // With worldPositionStays false the part keeps a zero local position, so each variant
            // sits exactly at the piece's origin.
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = Cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        public static void Frames(int count, bool paced)
        {
            for (int i = 0; i < count; i++)
            {
                EngineStandIn.RunFrame();
                if (paced) Thread.Sleep(16);
            }
        }

        // строка, набранная в консоли игры; возвращает новые строки консоли
        public static string Run(string line)
        {
            List<string> lines = Console.instance.m_lines;
            // The count is taken before the command so only lines it appends are returned; a
            // command that adds none gives an empty string, and one that leaves fewer lines than
            // before makes GetRange throw.
            int seen = lines.Count;
            Console.instance.TryRunCommand(line);
            return string.Join("\n", lines.GetRange(seen, lines.Count - seen));
        }

        // куб 1×1×1: по 4 вершины на грань, с нормалями и UV
        private static Mesh MakeCube()
        {
            List<Vector3> pos = new List<Vector3>(), nrm = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            Vector3[] axes = { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
            // Faces 0..2 are +X, +Y, +Z and faces 3..5 are −X, −Y, −Z; a takes the face's sign, so
            // the negative faces keep their winding facing outward.
            for (int f = 0; f < 6; f++)
            {
                float s = f < 3 ? 0.5f : -0.5f;
                Vector3 n = axes[f % 3] * (s * 2f), a = axes[(f + 1) % 3] * s, b = axes[(f + 2) % 3] * 0.5f;
                int i0 = pos.Count;
                for (int k = 0; k < 4; k++)
                {
                    // Corners k = 0..3 are (−a,−b), (+a,−b), (+a,+b), (−a,+b); for f = 0 that
                    // gives (0.5,−0.5,−0.5), (0.5,0.5,−0.5), (0.5,0.5,0.5), (0.5,−0.5,0.5), and
                    // the UVs trace the same square.
                    pos.Add(n * 0.5f + a * (k == 1 || k == 2 ? 1f : -1f) + b * (k >= 2 ? 1f : -1f));
                    nrm.Add(n);
                    uv.Add(new Vector2(k == 1 || k == 2 ? 1f : 0f, k >= 2 ? 1f : 0f));
                }
                // Two triangles per face, (0,2,1) and (0,3,2), run clockwise seen from outside,
                // which Unity treats as the front; the cube has 24 vertices and 36 indices in all.
                tris.AddRange(new[] { i0, i0 + 2, i0 + 1, i0, i0 + 3, i0 + 2 });
            }
            Mesh m = new Mesh();
            m.SetVertices(pos);
            m.SetNormals(nrm);
            m.SetUVs(0, uv);
            m.SetTriangles(tris.ToArray(), 0, true);
            return m;
        }
    }
}

/*
 * Merges the meshes of registered building pieces into one combined mesh per material group and
 * square world cell, so that many small renderers draw as a few large ones. Register, Unregister
 * and the change hooks mark cells dirty and bump their Version. Once a cell has been quiet for
 * RebuildDelay seconds, Update runs StartJob on the main thread to pick eligible renderers. A
 * thread-pool worker then packs their geometry into vertex-capped builders, and a later Update
 * applies the finished job: it creates the combined GameObjects and disables the source renderers.
 * Release undoes this for one piece, and LateUpdate rewrites the triangle lists of the groups it
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace PieceBatcher
{
    internal static class Batcher
    {
        /// <summary>
        /// Maps each piece to its Entry. s_entryList holds the same entries densely, and
        /// Entry.Index stores each one's slot so Unregister can swap-remove it and ValidateSlice
        /// can walk the list round-robin.
        /// </summary>
        private static readonly Dictionary<WearNTear, Entry> s_entries = new Dictionary<WearNTear, Entry>();
        private static readonly List<Entry> s_entryList = new List<Entry>();
        /// <summary>
        /// Cells are keyed by CellKey, which packs the floored cell coordinates into one long.
        /// </summary>
        private static readonly Dictionary<long, Cell> s_cells = new Dictionary<long, Cell>();
        /// <summary>
        /// Cells waiting for a rebuild. Update only starts a cell's job once it has no job in
        /// flight and its debounce delay has passed.
        /// </summary>
        private static readonly HashSet<Cell> s_dirtyCells = new HashSet<Cell>();
        /// <summary>
        /// Groups that lost index ranges through Release. LateUpdate rewrites their triangles once
        /// per frame instead of once per released piece.
        /// </summary>
        private static readonly HashSet<Group> s_dirtyGroups = new HashSet<Group>();
        /// <summary>
        /// Jobs that have been started but not yet applied, including ones the worker already
        /// finished. Update polls this list.
        /// </summary>
        private static readonly List<RebuildJob> s_jobs = new List<RebuildJob>();
        /// <summary>
        /// Scratch lists that let Update and LateUpdate iterate a snapshot while the underlying
        /// sets change.
        /// </summary>
        private static readonly List<Cell> s_tmpCells = new List<Cell>();
        private static readonly List<Group> s_tmpGroups = new List<Group>();
        private static readonly Stopwatch s_sw = new Stopwatch();

        /// <summary>
        /// Caches eligibility by prefab name, so the component scan in IsIneligible runs once per
        /// prefab and not once per placed piece.
        /// </summary>
        private static readonly Dictionary<string, bool> s_prefabIneligible = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// A piece is skipped if any object in its hierarchy, inactive ones included, carries one
        /// of these component types.
        /// </summary>
        private static readonly Type[] s_ineligibleTypes =
        {
            typeof(Rigidbody), typeof(Animator), typeof(SkinnedMeshRenderer), typeof(ZSyncTransform), typeof(StaticPhysics),
            typeof(Floating), typeof(Door), typeof(TeleportWorld), typeof(ShieldGenerator), typeof(ItemStand),
            typeof(ArmorStand), typeof(Windmill), typeof(MaterialFader), typeof(Vagon), typeof(Ship), typeof(Turret),
            typeof(Catapult), typeof(Trap), typeof(RandomMaterialValues), typeof(MaterialVariation),
            typeof(MaterialVariationWorld), typeof(ToggleSwitch)
        };

        internal static bool Quitting;
        /// <summary>
        /// Set to true only while Clear runs, and reset in its finally block.
        /// </summary>
        internal static bool Clearing;

        /// <summary>
        /// Parsed from config on first use by EnsureFilters. Null means not parsed yet, and Reset
        /// sets both back to null so they are parsed again.
        /// </summary>
        private static HashSet<string> s_shaders;
        private static HashSet<string> s_excludePrefabs;

        private static Transform s_root;
        /// <summary>
        /// Created on demand. Unity's null check is also true for a destroyed object, so a
        /// destroyed root is simply recreated.
        /// </summary>
        private static Transform Root
        {
            get
            {
                if (s_root == null) s_root = new GameObject("PieceBatcher_Root").transform;
                return s_root;
            }
        }

        /// <summary>
        /// Position in s_entryList where the next ValidateSlice call continues. It wraps to zero at
        /// the end of the list.
        /// </summary>
        private static int s_validateCursor;

        internal static int RebuildCount;
        internal static int DiscardedCount;
        internal static double LastRebuildMs;
        internal static double TotalRebuildMs;
        internal static double TotalWorkerMs;
        internal static double UpdateMs;
        /// <summary>
        /// Milliseconds spent in Update and LateUpdate since the last average. Every 60 Update
        /// calls this sum is divided by the frame count into UpdateMs.
        /// </summary>
        private static double s_updateAcc;
        private static int s_updateFrames;

        /// <summary>
        /// LOD objects that OnBeforeFragments deactivated. OnAfterFragments reactivates them.
        /// </summary>
        private static readonly List<GameObject> s_fragmentsHiddenLods = new List<GameObject>();
        private static bool s_forceFragments;

        /// <summary>
        /// Runs before a piece spawns fragments. For a combined piece it checks whether any hidden
        /// renderer's bounds intersect the main camera frustum, restores the piece's own renderers,
        /// and deactivates its active higher-LOD objects. The visibility result is then left for
        /// ConsumeForceFragments.
        /// </summary>
        internal static void OnBeforeFragments(WearNTear wnt)
        {
            // Cleared first so that a piece that is not combined never inherits a stale true from
            // an earlier call.
            s_forceFragments = false;
            Entry e;
            if (wnt == null || !s_entries.TryGetValue(wnt, out e) || !e.Combined) return;

            bool visible = false;
            Camera cam = Camera.main;
            if (cam != null)
            {
                Plane[] planes = GeometryUtility.CalculateFrustumPlanes(cam);
                foreach (Renderer r in e.Hidden)
                    if (r != null && GeometryUtility.TestPlanesAABB(planes, r.bounds)) { visible = true; break; }
            }

            // Copied because Release clears e.LodExtra.
            List<GameObject> lods = new List<GameObject>(e.LodExtra);
            Release(e);
            // Dropping the plan makes the next StartJob call CollectParts again for this piece.
            e.Parts = null;

            foreach (GameObject lod in lods)
                if (lod != null && lod.activeSelf)
                {
                    lod.SetActive(false);
                    s_fragmentsHiddenLods.Add(lod);
                }

            s_forceFragments = visible;
        }

        /// <summary>
        /// Must follow OnBeforeFragments. It reactivates every LOD object that was hidden and
        /// forgets them.
        /// </summary>
        internal static void OnAfterFragments()
        {
            s_forceFragments = false;
            foreach (GameObject go in s_fragmentsHiddenLods)
                if (go != null) go.SetActive(true);
            s_fragmentsHiddenLods.Clear();
        }

        /// <summary>
        /// Read-and-clear, so each true result is seen by exactly one caller.
        /// </summary>
        internal static bool ConsumeForceFragments()
        {
            bool v = s_forceFragments;
            s_forceFragments = false;
            return v;
        }

        /// <summary>
        /// Bitmask: 1 when the open object is active, 2 when the closed object is active. For
        /// example, both active gives 3 and neither gives 0.
        /// </summary>
        internal static int ContainerState(Container c)
        {
            int s = 0;
            if (c.m_open != null && c.m_open.activeSelf) s |= 1;
            if (c.m_closed != null && c.m_closed.activeSelf) s |= 2;
            return s;
        }

        /// <summary>
        /// Adds a piece to the cell that holds its current position and marks that cell dirty. A
        /// piece that is already registered is ignored.
        /// </summary>
        internal static void Register(WearNTear wnt)
        {
            if (wnt == null || s_entries.ContainsKey(wnt)) return;
            Entry e = new Entry();
            e.Wnt = wnt;
            e.Root = wnt.gameObject;
            e.Tr = wnt.transform;
            e.Pos = wnt.transform.position;
            e.Prefab = e.Root.name;
            // Strips Unity's clone suffix so instances share a prefab key, e.g. "wall(Clone)"
            // becomes "wall". The check i > 0 leaves a name that begins with the suffix unchanged.
            int i = e.Prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i > 0) e.Prefab = e.Prefab.Substring(0, i);
            e.Cell = GetOrCreateCell(e.Pos);
            e.Cell.Entries.Add(e);
            s_entries[wnt] = e;
            e.Index = s_entryList.Count;
            s_entryList.Add(e);
            MarkDirty(e.Cell);
        }

        /// <summary>
        /// Restores the piece's renderers and removes it from all indexes. A cell left without
        /// entries is destroyed along with its combined meshes; otherwise the cell is marked dirty.
        /// </summary>
        internal static void Unregister(WearNTear wnt)
        {
            Entry e;
            if (wnt == null || !s_entries.TryGetValue(wnt, out e)) return;
            Release(e);
            e.Parts = null;
            s_entries.Remove(wnt);

            int last = s_entryList.Count - 1;
            // O(1) removal: the last entry moves into the freed slot and takes over its Index. A
            // linear Remove is used only when the stored Index does not point at this entry.
            if (e.Index >= 0 && e.Index <= last && ReferenceEquals(s_entryList[e.Index], e))
            {
                Entry lastEntry = s_entryList[last];
                s_entryList[e.Index] = lastEntry;
                lastEntry.Index = e.Index;
                s_entryList.RemoveAt(last);
            }
            else s_entryList.Remove(e);
            e.Index = -1;

            // Captured before e.Cell is nulled, because the cell is still needed below.
            Cell cell = e.Cell;
            e.Wnt = null;
            e.Cell = null;
            cell.Entries.Remove(e);
            if (cell.Entries.Count == 0)
            {
                DestroyCell(cell);
                return;
            }
            MarkDirty(cell);
        }

        /// <summary>
        /// Bitmask of the active wear variants: 1 new, 2 worn, 4 broken. For example, only worn
        /// active gives 2.
        /// </summary>
        internal static int VariantState(WearNTear w)
        {
            int s = 0;
            if (w.m_new != null && w.m_new.activeSelf) s |= 1;
            if (w.m_worn != null && w.m_worn.activeSelf) s |= 2;
            if (w.m_broken != null && w.m_broken.activeSelf) s |= 4;
            return s;
        }

        /// <summary>
        /// Any reported change restores the piece's own renderers and drops its cached plan. Its
        /// cell is then rebuilt after the delay.
        /// </summary>
        internal static void OnChanged(WearNTear wnt)
        {
            Entry e;
            if (wnt == null || !s_entries.TryGetValue(wnt, out e)) return;
            Release(e);
            e.Parts = null;
            MarkDirty(e.Cell);
        }

        internal static void OnPartDisabled(Entry e)
        {
            Release(e);
            e.Parts = null;
            // Cell is null after Unregister, so a late notification for a removed entry only
            // releases it.
            if (e.Cell != null) MarkDirty(e.Cell);
        }

        /// <summary>
        /// Repeated calls with the same value do nothing. Turning the highlight on releases the
        /// piece at once so its own renderers show; both directions mark the cell so the next
        /// rebuild reconsiders it.
        /// </summary>
        internal static void SetHighlighted(WearNTear wnt, bool on)
        {
            Entry e;
            if (wnt == null || !s_entries.TryGetValue(wnt, out e) || e.Highlighted == on) return;
            e.Highlighted = on;
            if (on) Release(e);
            MarkDirty(e.Cell);
        }

        /// <summary>
        /// Same pattern as SetHighlighted, driven by whether the piece's materials have been
        /// modified.
        /// </summary>
        internal static void SetMaterialTouched(WearNTear wnt, bool touched)
        {
            Entry e;
            if (wnt == null || !s_entries.TryGetValue(wnt, out e) || e.MaterialTouched == touched) return;
            e.MaterialTouched = touched;
            if (touched) Release(e);
            MarkDirty(e.Cell);
        }

        /// <summary>
        /// Floors each coordinate divided by size, so negative positions go to negative cells. For
        /// example, x = -5 with size 32 gives cx = -1. cx fills the high 32 bits; cz is cast to
        /// uint so its sign does not spread into them. cx = -1 and cz = 2 give 0xFFFFFFFF00000002.
        /// </summary>
        private static long CellKey(Vector3 p, float size, out int cx, out int cz)
        {
            cx = Mathf.FloorToInt(p.x / size);
            cz = Mathf.FloorToInt(p.z / size);
            return ((long)cx << 32) ^ (uint)cz;
        }

        private static Cell GetOrCreateCell(Vector3 p)
        {
            // The size is read on every call. Reset reassigns all entries using the current value.
            float size = Plugin.CellSize.Value;
            int cx, cz;
            long key = CellKey(p, size, out cx, out cz);
            Cell c;
            if (!s_cells.TryGetValue(key, out c))
            {
                c = new Cell();
                c.Key = key;
                // The origin is the cell's minimum x/z corner at y = 0. Combined meshes are built
                // relative to this point.
                c.Origin = new Vector3(cx * size, 0f, cz * size);
                s_cells[key] = c;
            }
            return c;
        }

        /// <summary>
        /// Returns null when no cell exists at that position; lookups never create cells.
        /// </summary>
        internal static Cell FindCell(Vector3 p)
        {
            int cx, cz;
            long key = CellKey(p, Plugin.CellSize.Value, out cx, out cz);
            Cell c;
            s_cells.TryGetValue(key, out c);
            return c;
        }

        /// <summary>
        /// Bumping Version makes any job already collected for this cell stale, and Update discards
        /// it. DirtyTime restarts the rebuild delay.
        /// </summary>
        private static void MarkDirty(Cell cell)
        {
            if (cell == null) return;
            cell.Version++;
            cell.Dirty = true;
            cell.DirtyTime = Time.time;
            s_dirtyCells.Add(cell);
        }

        /// <summary>
        /// With now set, DirtyTime becomes -1000 so the delay check in Update passes on the next
        /// frame.
        /// </summary>
        internal static void MarkAllDirty(bool now = false)
        {
            foreach (Cell c in s_cells.Values)
            {
                MarkDirty(c);
                if (now) c.DirtyTime = -1000f;
            }
        }

        /// <summary>
        /// Bumping Version and removing the key both cause Update to discard a job still running
        /// for this cell.
        /// </summary>
        private static void DestroyCell(Cell cell)
        {
            foreach (Group g in cell.Groups) DestroyGroupObjects(g);
            cell.Groups.Clear();
            cell.Version++;
            s_dirtyCells.Remove(cell);
            s_cells.Remove(cell.Key);
        }

        private static void DestroyGroupObjects(Group g)
        {
            // Removed from the dirty set so LateUpdate never rewrites a destroyed group.
            s_dirtyGroups.Remove(g);
            if (g.Go != null) UnityEngine.Object.Destroy(g.Go);
            if (g.Mesh != null) UnityEngine.Object.Destroy(g.Mesh);
            g.Go = null;
            g.Mesh = null;
        }

        /// <summary>
        /// Hands a combined piece back to its own renderers. Repeated calls do nothing. Gen is
        /// bumped; ApplyJob stamps each Watcher with the Gen current when it was added. The piece's
        /// index ranges are cut from every shared group and those groups are queued for LateUpdate.
        /// Other pieces in the same groups stay combined.
        /// </summary>
        internal static void Release(Entry e)
        {
            if (!e.Combined) return;
            e.Combined = false;
            e.Gen++;
            foreach (Renderer r in e.Hidden)
            {
                if (r == null) continue;
                r.enabled = true;
                Watcher w = r.GetComponent<Watcher>();
                if (w != null) UnityEngine.Object.Destroy(w);
            }
            e.Hidden.Clear();
            e.LodExtra.Clear();
            foreach (Group g in e.Groups)
            {
                g.Ranges.RemoveAll(x => ReferenceEquals(x.E, e));
                // Only groups that still own a GameObject are queued.
                if (g.Go != null) s_dirtyGroups.Add(g);
            }
            e.Groups.Clear();
        }

        /// <summary>
        /// Rebuilds submesh 0 from the group's full index array, keeping only the ranges still
        /// listed. For example, ranges (0,36) and (72,36) give 72 indices. Vertices are left in
        /// place, and bounds are not recalculated. When no range remains, the group is removed from
        /// its cell and destroyed.
        /// </summary>
        private static void ApplyIndices(Group g)
        {
            if (g.Go == null || g.Mesh == null) return;
            if (g.Ranges.Count == 0)
            {
                g.Cell?.Groups.Remove(g);
                DestroyGroupObjects(g);
                return;
            }
            int n = 0;
            foreach (RangeRef r in g.Ranges) n += r.Count;
            int[] m = new int[n];
            int p = 0;
            foreach (RangeRef r in g.Ranges)
            {
                Array.Copy(g.Master, r.Start, m, p, r.Count);
                p += r.Count;
            }
            g.Mesh.SetTriangles(m, 0, false);
        }

        /// <summary>
        /// The set is copied and cleared before processing, so groups queued during this pass wait
        /// until the next frame.
        /// </summary>
        internal static void LateUpdate()
        {
            long t0 = Stopwatch.GetTimestamp();
            if (s_dirtyGroups.Count > 0)
            {
                s_tmpGroups.Clear();
                s_tmpGroups.AddRange(s_dirtyGroups);
                s_dirtyGroups.Clear();
                foreach (Group g in s_tmpGroups) ApplyIndices(g);
                s_tmpGroups.Clear();
            }
            AccountTime(t0);
        }

        private static void AccountTime(long t0)
        {
            // Converts Stopwatch ticks to milliseconds.
            s_updateAcc += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Per-frame driver. It applies finished jobs, starts new jobs for quiet dirty cells within
        /// the frame budget, and validates a slice of entries.
        /// </summary>
        internal static void Update()
        {
            if (Quitting) return;
            long t0 = Stopwatch.GetTimestamp();
            s_updateFrames++;
            if (s_updateFrames >= 60)
            {
                UpdateMs = s_updateAcc / s_updateFrames;
                s_updateAcc = 0.0;
                s_updateFrames = 0;
            }
            double budget = Plugin.FrameBudgetMs.Value;
            s_sw.Restart();

            // At most one job is applied per frame because of the break below. Failed or stale
            // jobs are dropped without counting against that limit.
            for (int i = 0; i < s_jobs.Count; i++)
            {
                RebuildJob j = s_jobs[i];
                if (!j.Done) continue;
                s_jobs.RemoveAt(i);
                i--;
                // Clears the cell's job slot only when it still points at this job, so a newer job
                // is not lost.
                if (ReferenceEquals(j.Cell.Job, j)) j.Cell.Job = null;
                // A failed job is logged and dropped. The cell is not marked dirty again, so it
                // keeps its previous state until the next change.
                if (j.Error != null)
                {
                    Plugin.Log.LogWarning("фоновая сборка ячейки " + j.Cell.Origin.x.ToString("0") + "," + j.Cell.Origin.z.ToString("0")
                        + " не удалась: " + j.Error.GetType().Name + ": " + j.Error.Message);
                    continue;
                }
                // Stale when the cell changed after collection or no longer exists. A changed cell
                // is already back in s_dirtyCells through MarkDirty.
                if (j.Version != j.Cell.Version || !s_cells.ContainsKey(j.Cell.Key))
                {
                    DiscardedCount++;
                    continue;
                }
                ApplyJob(j);
                break;
            }

            // The budget is checked before each start, and the stopwatch also covers the ApplyJob
            // above. A slow apply can therefore defer every start to later frames. Cells that are
            // not started stay in s_dirtyCells.
            if (s_dirtyCells.Count > 0 && Plugin.Enabled.Value)
            {
                float now = Time.time;
                float delay = Plugin.RebuildDelay.Value;
                s_tmpCells.Clear();
                foreach (Cell c in s_dirtyCells) if (c.Job == null && now - c.DirtyTime >= delay) s_tmpCells.Add(c);
                foreach (Cell c in s_tmpCells)
                {
                    if (s_sw.Elapsed.TotalMilliseconds > budget) break;
                    s_dirtyCells.Remove(c);
                    c.Dirty = false;
                    StartJob(c);
                }
                s_tmpCells.Clear();
            }

            ValidateSlice();
            AccountTime(t0);
        }

        /// <summary>
        /// Checks n/60 + 1 entries per call, so each entry is seen about once every 60 frames. For
        /// example, 1200 entries gives 21 per frame. A combined piece that has moved more than 0.01
        /// units, or whose transform is gone, is released.
        /// </summary>
        private static void ValidateSlice()
        {
            int n = s_entryList.Count;
            if (n == 0) return;
            int slice = n / 60 + 1;
            for (int i = 0; i < slice; i++)
            {
                if (s_validateCursor >= s_entryList.Count) s_validateCursor = 0;
                Entry e = s_entryList[s_validateCursor++];
                if (!e.Combined) continue;
                // A destroyed transform compares equal to null. The piece is released and its plan
                // dropped.
                if (e.Tr == null)
                {
                    Release(e);
                    e.Parts = null;
                    continue;
                }
                // 0.0001 is the squared value of a 0.01-unit tolerance.
                if ((e.Tr.position - e.Pos).sqrMagnitude <= 0.0001f) continue;
                e.Moved = true;
                Release(e);
                e.Parts = null;
                MarkDirty(e.Cell);
            }
        }

        private static void EnsureFilters()
        {
            if (s_shaders != null) return;
            s_shaders = Split(Plugin.Shaders.Value);
            s_excludePrefabs = Split(Plugin.ExcludePrefabs.Value);
        }

        /// <summary>
        /// Splits a comma list into a set of trimmed, non-empty, case-sensitive names. A null input
        /// gives an empty set, and " a, ,b" gives {a, b}.
        /// </summary>
        private static HashSet<string> Split(string s)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string p in (s ?? "").Split(','))
            {
                string t = p.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// Cached per entry through Checked, which Reset clears. A piece parented under another
        /// transform is always ineligible, and that case is not cached per prefab. Otherwise the
        /// first instance of a prefab name decides for all of them, based on the exclude list and
        /// the component scan.
        /// </summary>
        private static bool IsIneligible(Entry e)
        {
            if (e.Checked) return e.Ineligible;
            e.Checked = true;
            EnsureFilters();

            if (e.Tr != null && e.Tr.parent != null)
            {
                e.Ineligible = true;
                return true;
            }

            bool ineligible;
            if (!s_prefabIneligible.TryGetValue(e.Prefab, out ineligible))
            {
                ineligible = s_excludePrefabs.Contains(e.Prefab);
                if (!ineligible)
                    foreach (Type t in s_ineligibleTypes)
                        if (e.Root.GetComponentInChildren(t, true) != null) { ineligible = true; break; }
                s_prefabIneligible[e.Prefab] = ineligible;
            }
            e.Ineligible = ineligible;
            return ineligible;
        }

        /// <summary>
        /// Main-thread half of a rebuild. It gathers each eligible piece's part plans, filters them
        /// by group size and LOD completeness, and records which renderers each piece must hide.
        /// The job is then queued for the thread pool, or marked done at once if no part survived.
        /// </summary>
        private static void StartJob(Cell cell)
        {
            long t0 = Stopwatch.GetTimestamp();
            // Update has already removed the cell from the dirty set, so returning here leaves it
            // idle until it is marked again.
            if (!Plugin.Enabled.Value) return;
            EnsureFilters();

            RebuildJob job = new RebuildJob();
            job.Cell = cell;
            job.Version = cell.Version;
            job.MaxVertices = Plugin.MaxVertices.Value;

            // Scratch state shared with CollectParts and BuildLodPlan. It is cleared before and
            // after so nothing carries over between cells.
            s_lods.Clear();
            s_counts.Clear();
            s_lodOwner.Clear();
            foreach (Entry e in cell.Entries)
            {
                if (e.Wnt == null || e.Root == null || e.Excluded || IsIneligible(e)) continue;
                // A cached plan is dropped when a renderer is gone, inactive, or disabled by
                // something other than this batcher.
                if (e.Parts != null && !PartsStillValid(e)) e.Parts = null;
                if (e.Parts == null)
                {
                    // Releasing first re-enables the piece's renderers. CollectParts skips
                    // disabled renderers, so without this it would find nothing.
                    if (e.Combined) Release(e);
                    e.Parts = CollectParts(e, cell);
                }
                else
                {
                    // s_lods was cleared above, so the LOD plans behind a cached plan must be
                    // rebuilt.
                    foreach (PartPlan p in e.Parts)
                        if (p.Lod != null && !s_lods.ContainsKey(p.Lod)) s_lods[p.Lod] = BuildLodPlan(p.Lod, e);
                }
                foreach (PartPlan p in e.Parts)
                {
                    if (p.R == null) continue;
                    if (p.Lod != null && !s_lods.ContainsKey(p.Lod)) continue;
                    // Reset because PartPlan objects are reused across rebuilds through e.Parts.
                    p.Accepted = false;
                    job.Parts.Add(p);
                }
            }

            // A part is kept only if every one of its group keys, one per material, appears in at
            // least MinParts parts in this cell. For example, with MinParts 3, a key used by only
            // 2 parts rejects both parts, including their other materials.
            int minParts = Plugin.MinParts.Value;
            foreach (PartPlan p in job.Parts)
                foreach (GroupKey k in p.Keys)
                {
                    int c;
                    s_counts.TryGetValue(k, out c);
                    s_counts[k] = c + 1;
                }

            foreach (PartPlan p in job.Parts)
            {
                p.Accepted = true;
                foreach (GroupKey k in p.Keys)
                    if (s_counts[k] < minParts) { p.Accepted = false; break; }
                if (p.Accepted && p.Lod != null) s_lods[p.Lod].Lod0Accepted++;
            }
            // A LOD group is combined all or nothing. If it has 3 active LOD0 renderers and only 2
            // were accepted, all of them are dropped.
            foreach (PartPlan p in job.Parts)
            {
                if (!p.Accepted || p.Lod == null) continue;
                LodPlan pl = s_lods[p.Lod];
                if (pl.Lod0Accepted != pl.Lod0Active) p.Accepted = false;
            }
            job.Parts.RemoveAll(p => !p.Accepted);

            // Builds each piece's hide set: its accepted renderers plus, for LOD parts, the active
            // higher-LOD renderers, so those levels do not draw next to the combined mesh.
            // ToHideExtra remembers which renderers came from higher levels.
            foreach (PartPlan p in job.Parts)
            {
                HashSet<Renderer> hide;
                if (!job.ToHide.TryGetValue(p.E, out hide))
                {
                    hide = new HashSet<Renderer>();
                    job.ToHide[p.E] = hide;
                }
                hide.Add(p.R);
                if (p.Lod == null) continue;
                HashSet<Renderer> extra;
                if (!job.ToHideExtra.TryGetValue(p.E, out extra))
                {
                    extra = new HashSet<Renderer>();
                    job.ToHideExtra[p.E] = extra;
                }
                foreach (Renderer r in s_lods[p.Lod].Extra) { hide.Add(r); extra.Add(r); }
            }
            s_lods.Clear();
            s_counts.Clear();
            s_lodOwner.Clear();

            // Main-thread collection time. ApplyJob adds it to its own time to give LastRebuildMs.
            job.CollectMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // While Job is set, Update will not start another job for this cell.
            cell.Job = job;
            s_jobs.Add(job);

            // An empty job is still applied. Applying it releases every combined piece and
            // destroys the cell's old groups.
            if (job.Parts.Count == 0)
            {
                job.Done = true;
                return;
            }
            ThreadPool.QueueUserWorkItem(RunJob, job);
        }

        /// <summary>
        /// A disabled renderer is acceptable only when this batcher hid it as part of a combined
        /// piece.
        /// </summary>
        private static bool PartsStillValid(Entry e)
        {
            foreach (PartPlan p in e.Parts)
            {
                if (p.R == null || !p.R.gameObject.activeInHierarchy) return false;
                if (!p.R.enabled && (!e.Combined || !e.Hidden.Contains(p.R))) return false;
            }
            return true;
        }

        /// <summary>
        /// Set equality by count and membership. It relies on hidden having no duplicates, which
        /// holds because ApplyJob fills it from a HashSet.
        /// </summary>
        private static bool SameRenderers(List<Renderer> hidden, HashSet<Renderer> wanted)
        {
            if (hidden.Count != wanted.Count) return false;
            foreach (Renderer r in hidden) if (!wanted.Contains(r)) return false;
            return true;
        }

        /// <summary>
        /// Counts LOD0 renderers that are in active objects and either enabled or hidden by this
        /// batcher. Matching renderers of higher levels go into Extra. A group with no LODs gives
        /// an empty plan with zero counts.
        /// </summary>
        private static LodPlan BuildLodPlan(LODGroup lg, Entry e)
        {
            LodPlan pl = new LodPlan();
            LOD[] lods = lg.GetLODs();
            if (lods == null || lods.Length == 0) return pl;
            foreach (Renderer r in lods[0].renderers)
            {
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                if (r.enabled || (e.Combined && e.Hidden.Contains(r))) pl.Lod0Active++;
            }
            for (int i = 1; i < lods.Length; i++)
                foreach (Renderer r in lods[i].renderers)
                {
                    if (r == null || !r.gameObject.activeInHierarchy) continue;
                    if (r.enabled || (e.Combined && e.Hidden.Contains(r))) pl.Extra.Add(r);
                }
            return pl;
        }

        /// <summary>
        /// Builds one PartPlan per usable MeshRenderer in the piece's active hierarchy. It also
        /// fills s_lods for the piece's LOD groups, which StartJob then reads.
        /// </summary>
        private static List<PartPlan> CollectParts(Entry e, Cell cell)
        {
            List<PartPlan> list = new List<PartPlan>();
            GameObject root = e.Root;
            s_lod0.Clear();
            s_lodOther.Clear();
            foreach (LODGroup lg in root.GetComponentsInChildren<LODGroup>(false))
            {
                LOD[] lods = lg.GetLODs();
                if (lods == null || lods.Length == 0) continue;
                s_lods[lg] = BuildLodPlan(lg, e);
                // A renderer listed in LOD0 belongs to that group. One listed only in higher
                // levels goes into s_lodOther and is never combined itself.
                foreach (Renderer r in lods[0].renderers) if (r != null) s_lod0[r] = lg;
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null && !s_lod0.ContainsKey(r)) s_lodOther.Add(r);
            }

            // The combined GameObject sits at the cell origin, so vertices are mapped into
            // cell-relative space.
            Matrix4x4 toCell = Matrix4x4.Translate(-cell.Origin);
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!mr.enabled || s_lodOther.Contains(mr)) continue;
                if (mr.GetComponent<RenderGroupSubscriber>() != null) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Mesh mesh = mf.sharedMesh;
                Material[] mats = mr.sharedMaterials;
                // Each submesh needs exactly one material, and each material gets its own group
                // key.
                if (mats == null || mats.Length == 0 || mats.Length != mesh.subMeshCount) continue;
                bool ok = true;
                foreach (Material m in mats)
                    if (m == null || m.shader == null || !s_shaders.Contains(m.shader.name) || m.renderQueue > 2500) { ok = false; break; }
                if (!ok) continue;
                MeshData d = MeshCache.Get(mesh);
                if (!d.Ok) continue;
                Matrix4x4 localToCell = toCell * mr.transform.localToWorldMatrix;
                GroupKey[] keys = new GroupKey[mats.Length];
                for (int i = 0; i < mats.Length; i++) keys[i] = GroupKey.Of(mr, mats[i], d.Signature);
                LODGroup own;
                s_lod0.TryGetValue(mr, out own);
                // Nm is the inverse transpose used for normals. Flip records a mirroring transform
                // (negative determinant) for the builder.
                list.Add(new PartPlan { E = e, R = mr, D = d, M = localToCell, Nm = localToCell.inverse.transpose, Flip = localToCell.determinant < 0f, Keys = keys, Lod = own });
            }
            s_lod0.Clear();
            s_lodOther.Clear();
            return list;
        }

        /// <summary>
        /// Runs on a thread-pool thread. It packs each part's submeshes into builders per group key
        /// and starts a new builder once adding the part would exceed MaxVertices. An empty builder
        /// always takes the part, so one oversized mesh still gets its own builder. For example,
        /// with a 65000 cap, a builder at 60000 and a part of 8000 vertices start a new builder.
        /// </summary>
        private static void RunJob(object state)
        {
            RebuildJob job = (RebuildJob)state;
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                Dictionary<GroupKey, List<GroupBuilder>> byKey = new Dictionary<GroupKey, List<GroupBuilder>>();
                foreach (PartPlan p in job.Parts)
                {
                    for (int i = 0; i < p.Keys.Length; i++)
                    {
                        GroupKey key = p.Keys[i];
                        List<GroupBuilder> list;
                        if (!byKey.TryGetValue(key, out list)) { list = new List<GroupBuilder>(); byKey[key] = list; }
                        GroupBuilder b = list.Count > 0 ? list[list.Count - 1] : null;
                        if (b == null || (b.Pos.Count > 0 && b.Pos.Count + p.D.Pos.Length > job.MaxVertices))
                        {
                            b = new GroupBuilder { Key = key };
                            list.Add(b);
                        }
                        b.Add(p, i);
                    }
                }
                foreach (List<GroupBuilder> list in byKey.Values)
                    foreach (GroupBuilder b in list)
                        if (b.Pos.Count > 0) { b.Master = b.Idx.ToArray(); job.Builders.Add(b); }
            }
            catch (Exception ex)
            {
                // Exceptions are stored on the job and logged by Update on the main thread.
                job.Error = ex;
            }
            job.WorkerMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // The barrier makes the builders and timings visible before Done is set, because the
            // main thread polls Done without a lock.
            Thread.MemoryBarrier();
            job.Done = true;
        }

        /// <summary>
        /// Installs a finished job. It releases combined pieces whose hide set changed, builds the
        /// new groups, and hides renderers for newly combined pieces. The old groups are destroyed
        /// last. A piece whose hide set is unchanged stays combined, and only the meshes behind its
        /// disabled renderers are swapped.
        /// </summary>
        private static void ApplyJob(RebuildJob job)
        {
            long t0 = Stopwatch.GetTimestamp();
            Cell cell = job.Cell;

            foreach (Entry e in cell.Entries)
                if (e.Combined && (!job.ToHide.ContainsKey(e) || !SameRenderers(e.Hidden, job.ToHide[e]))) Release(e);
            // Old groups are about to be destroyed, so each entry's group list is rebuilt by
            // BuildGroup.
            foreach (Entry e in cell.Entries) e.Groups.Clear();

            List<Group> list = new List<Group>(job.Builders.Count);
            int verts = 0;
            foreach (GroupBuilder b in job.Builders)
            {
                Group g = BuildGroup(b, cell, list.Count);
                list.Add(g);
                verts += g.VertexCount;
            }

            int sharers = 0;
            foreach (KeyValuePair<Entry, HashSet<Renderer>> kv in job.ToHide)
            {
                Entry e = kv.Key;
                // Skips pieces unregistered (Wnt null) or moved to another cell since collection.
                if (e.Wnt == null || !ReferenceEquals(e.Cell, cell)) continue;
                HashSet<Renderer> lodExtra;
                job.ToHideExtra.TryGetValue(e, out lodExtra);
                if (!e.Combined)
                {
                    e.Combined = true;
                    // Refreshed so ValidateSlice measures movement from the moment of combining.
                    e.Pos = e.Tr.position;
                    foreach (Renderer r in kv.Value)
                    {
                        if (r == null) continue;
                        r.enabled = false;
                        e.Hidden.Add(r);
                        if (lodExtra != null && lodExtra.Contains(r)) e.LodExtra.Add(r.gameObject);
                        Watcher w = r.gameObject.AddComponent<Watcher>();
                        w.E = e;
                        w.Gen = e.Gen;
                    }
                }
                // Counts already-combined pieces too, for the log line below.
                sharers++;
            }

            foreach (Group g in cell.Groups) DestroyGroupObjects(g);
            cell.Groups.Clear();
            cell.Groups.AddRange(list);

            RebuildCount++;
            LastRebuildMs = job.CollectMs + (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            TotalRebuildMs += LastRebuildMs;
            TotalWorkerMs += job.WorkerMs;

            if (Plugin.Verbose.Value)
                Plugin.Log.LogInfo("ячейка " + cell.Origin.x.ToString("0") + "," + cell.Origin.z.ToString("0")
                    + ": деталей " + cell.Entries.Count + ", склеено " + sharers + ", мешей " + list.Count
                    + ", вершин " + verts
                    + ", главный поток " + LastRebuildMs.ToString("0.0") + " мс, фон " + job.WorkerMs.ToString("0.0") + " мс");
        }

        /// <summary>
        /// Turns one builder into a Mesh and a GameObject at the cell origin. Optional vertex
        /// attributes are set only when every vertex has them. UV channels are narrowed to the size
        /// recorded by the builder's first part, and renderer settings are copied from the group
        /// key.
        /// </summary>
        private static Group BuildGroup(GroupBuilder b, Cell cell, int index)
        {
            Mesh m = new Mesh();
            m.name = "PieceBatcher";
            // 16-bit indices address at most 65535 vertices, so larger groups switch to 32-bit.
            m.indexFormat = b.Pos.Count > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(b.Pos);
            int n = b.Pos.Count;
            if (b.Nrm.Count == n) m.SetNormals(b.Nrm);
            if (b.Tan.Count == n) m.SetTangents(b.Tan);
            if (b.Col.Count == n) m.SetColors(b.Col);
            for (int c = 0; c < 4; c++)
            {
                if (b.Uv[c].Count != n) continue;
                int dim = b.First.UvDim[c];
                if (dim == 2)
                {
                    List<Vector2> l = new List<Vector2>(n);
                    foreach (Vector4 v in b.Uv[c]) l.Add(new Vector2(v.x, v.y));
                    m.SetUVs(c, l);
                }
                else if (dim == 3)
                {
                    List<Vector3> l = new List<Vector3>(n);
                    foreach (Vector4 v in b.Uv[c]) l.Add(new Vector3(v.x, v.y, v.z));
                    m.SetUVs(c, l);
                }
                else m.SetUVs(c, b.Uv[c]);
            }
            int[] idx = b.Master ?? b.Idx.ToArray();
            m.SetTriangles(idx, 0, true);
            // False keeps the CPU copy, leaving the mesh readable for the later SetTriangles calls
            // in ApplyIndices.
            m.UploadMeshData(false);

            GameObject go = new GameObject("PB_" + cell.Origin.x.ToString("0") + "_" + cell.Origin.z.ToString("0") + "_" + index);
            go.layer = b.Key.Layer;
            go.transform.SetParent(Root, false);
            go.transform.position = cell.Origin;
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = b.Key.Mat;
            r.shadowCastingMode = b.Key.Cast;
            r.receiveShadows = b.Key.Receive;
            r.lightProbeUsage = b.Key.Lp;
            r.reflectionProbeUsage = b.Key.Rp;
            r.motionVectorGenerationMode = b.Key.Mv;
            r.renderingLayerMask = b.Key.RenderingLayerMask;
            r.allowOcclusionWhenDynamic = b.Key.Occl;

            Group g = new Group();
            g.Key = b.Key;
            g.Cell = cell;
            g.Go = go;
            g.Mesh = m;
            g.Master = idx;
            g.VertexCount = n;
            g.Ranges.AddRange(b.Ranges);
            // The back-reference lets Release find and cut this piece's ranges.
            foreach (RangeRef rr in b.Ranges)
                if (!rr.E.Groups.Contains(g)) rr.E.Groups.Add(g);
            return g;
        }

        /// <summary>
        /// Disabling releases everything at once. Enabling marks all cells dirty with no delay.
        /// </summary>
        internal static void OnEnabledChanged()
        {
            if (Plugin.Enabled.Value) MarkAllDirty(now: true);
            else ReleaseAll();
        }

        /// <summary>
        /// Restores every piece and destroys all combined meshes, but keeps cells and entries
        /// registered. Bumping Version and clearing s_jobs mean that workers still running finish
        /// with results nobody applies.
        /// </summary>
        private static void ReleaseAll()
        {
            foreach (Entry e in s_entryList) Release(e);
            foreach (Cell c in s_cells.Values)
            {
                foreach (Group g in c.Groups) DestroyGroupObjects(g);
                c.Groups.Clear();
                c.Dirty = false;
                c.Version++;
                c.Job = null;
            }
            s_jobs.Clear();
            s_dirtyCells.Clear();
            s_dirtyGroups.Clear();
        }

        /// <summary>
        /// Reassigns every entry to a cell from its current position, e.g. after the cell size
        /// changed. It also re-reads the filters and forgets all eligibility and plan caches.
        /// </summary>
        internal static void Reset()
        {
            ReleaseAll();
            s_shaders = null;
            s_excludePrefabs = null;
            s_prefabIneligible.Clear();
            foreach (Cell c in s_cells.Values) c.Entries.Clear();
            s_cells.Clear();
            foreach (Entry e in s_entryList)
            {
                e.Checked = false;
                e.Ineligible = false;
                e.Moved = false;
                e.Parts = null;
                if (e.Tr != null) e.Pos = e.Tr.position;
                e.Cell = GetOrCreateCell(e.Pos);
                e.Cell.Entries.Add(e);
                MarkDirty(e.Cell);
            }
        }

        /// <summary>
        /// Full teardown. The finally block empties every collection even if ReleaseAll throws.
        /// </summary>
        internal static void Clear()
        {
            Clearing = true;
            try
            {
                ReleaseAll();
            }
            finally
            {
                s_entries.Clear();
                s_entryList.Clear();
                s_cells.Clear();
                s_dirtyCells.Clear();
                s_dirtyGroups.Clear();
                s_jobs.Clear();
                MeshCache.Clear();
                s_validateCursor = 0;
                Clearing = false;
            }
        }

        /// <summary>
        /// One-line summary of the counters and timings kept above.
        /// </summary>
        internal static string Stats()
        {
            int sharers = 0, hidden = 0, verts = 0, groups = 0;
            foreach (Entry e in s_entryList) if (e.Combined) { sharers++; hidden += e.Hidden.Count; }
            foreach (Cell c in s_cells.Values)
            {
                groups += c.Groups.Count;
                foreach (Group g in c.Groups) verts += g.VertexCount;
            }
            string on = Plugin.Enabled.Value ? "вкл" : "выкл";
            return "PieceBatcher " + on
                + ": деталей " + s_entryList.Count + ", склеено " + sharers + " (рендереров выключено " + hidden + ")"
                + ", ячеек " + s_cells.Count + ", мешей " + groups + ", вершин " + verts
                + ", ждут пересборки " + s_dirtyCells.Count + ", в фоне " + s_jobs.Count
                + "; пересборок " + RebuildCount + " (выброшено " + DiscardedCount + "), последняя "
                + LastRebuildMs.ToString("0.0") + " мс в главном потоке, всего главный " + TotalRebuildMs.ToString("0")
                + " мс / фон " + TotalWorkerMs.ToString("0") + " мс"
                + "; свои Update+LateUpdate " + UpdateMs.ToString("0.00") + " мс/кадр"
                + "; мешей в кэше " + MeshCache.Count;
        }

        /// <summary>
        /// Summary for the cell containing p, or a fixed message when that cell does not exist.
        /// </summary>
        internal static string CellStats(Vector3 p)
        {
            Cell c = FindCell(p);
            if (c == null) return "в этой ячейке деталей нет";
            int sharers = 0, manual = 0, skipped = 0;
            foreach (Entry e in c.Entries)
            {
                if (e.Combined) sharers++;
                if (e.Highlighted || e.MaterialTouched || e.Moved) manual++;
                if (e.Ineligible) skipped++;
            }
            int verts = 0;
            foreach (Group g in c.Groups) verts += g.VertexCount;
            string state = c.Job != null ? "собирается в фоне" : (c.Dirty ? "ждёт пересборки" : "собрана");
            return "ячейка " + c.Origin.x.ToString("0") + "," + c.Origin.z.ToString("0")
                + " (" + Plugin.CellSize.Value.ToString("0") + " м): деталей " + c.Entries.Count
                + ", склеено " + sharers
                + ", временно сами " + manual
                + ", не подлежат " + skipped
                + ", мешей " + c.Groups.Count + ", вершин " + verts
                + ", " + state;
        }

        /// <summary>
        /// Scratch collections used only on the main thread by StartJob, CollectParts and
        /// BuildLodPlan.
        /// </summary>
        private static readonly Dictionary<LODGroup, LodPlan> s_lods = new Dictionary<LODGroup, LodPlan>();
        private static readonly Dictionary<GroupKey, int> s_counts = new Dictionary<GroupKey, int>();
        private static readonly HashSet<Renderer> s_lodOther = new HashSet<Renderer>();
        private static readonly Dictionary<Renderer, LODGroup> s_lod0 = new Dictionary<Renderer, LODGroup>();
        private static readonly Dictionary<LODGroup, Entry> s_lodOwner = new Dictionary<LODGroup, Entry>();

        /// <summary>
        /// Per-LOD-group tally for one StartJob call: active LOD0 renderers, how many were
        /// accepted, and the higher-level renderers to hide with them.
        /// </summary>
        private sealed class LodPlan
        {
            public int Lod0Active;
            public int Lod0Accepted;
            public readonly List<Renderer> Extra = new List<Renderer>();
        }
    }
}

// Stand-in for the game Valheim (assembly_valheim, global namespace as in the game): the pieces
// (WearNTear) with their health visual and destruction, containers, fragments, the network scene, the
// console, and the other types that the mod names, most of them plain components. It does what the mod
// and its hosts rely on and no more; nothing here is the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    private float m_health = 1f;    // 0..1

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    private void Awake()
    {
        s_allInstances.Add(this);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances.Add(gameObject);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(gameObject);
    }

    // new above 0.75, worn above 0.25, else broken
    public void SetHealthVisual(float health, bool triggerEffects)
    {
        Show(m_new, health > 0.75f);
        Show(m_worn, health <= 0.75f && health > 0.25f);
        Show(m_broken, health <= 0.25f);
    }

    private static void Show(GameObject go, bool on)
    {
        if (go != null) go.SetActive(on);
    }

    public void ApplyDamage(float damage)
    {
        m_health -= damage;
        if (m_health > 0f) SetHealthVisual(m_health, true);
        else Destroy();
    }

    public void Remove()
    {
        Destroy();
    }

    private void Destroy()
    {
        RPC_CreateFragments(0L);
        Destroy(gameObject);
    }

    private void RPC_CreateFragments(long sender)
    {
        Destructible.CreateFragments(gameObject);
    }

    public void UpdateWear()
    {
        SetHealthVisual(m_health, false);
    }

    // the game tints the piece's material instances; the stand-in draws nothing
    public void Highlight()
    {
    }

    public void ResetHighlight()
    {
    }

    public void SetAshlandsMaterialValue(float v)
    {
    }
}

public class WearNTearUpdater : MonoBehaviour
{
    private void Update()
    {
        foreach (WearNTear w in WearNTear.GetAllInstances()) w.UpdateWear();
    }
}

public class Destructible : MonoBehaviour
{
    // one fragment object, on the effect layer, for each active (and, if asked, visible) mesh renderer under root
    public static void CreateFragments(GameObject rootObject, bool visibleOnly = true)
    {
        foreach (MeshRenderer r in rootObject.GetComponentsInChildren<MeshRenderer>(false))
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || (visibleOnly && !r.isVisible)) continue;
            GameObject go = new GameObject(r.gameObject.name + "_fragment");
            go.layer = LayerMask.NameToLayer("effect");
            go.transform.position = r.transform.position;
            go.transform.rotation = r.transform.rotation;
            go.transform.localScale = r.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
        }
    }
}

public class Container : MonoBehaviour
{
    public GameObject m_open;
    public GameObject m_closed;
    private bool m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        UpdateUseVisual();
    }

    private void UpdateUseVisual()
    {
        if (m_open != null) m_open.SetActive(m_inUse);
        if (m_closed != null) m_closed.SetActive(!m_inUse);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly HashSet<GameObject> m_instances = new HashSet<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public int NrOfInstances() => m_instances.Count;

    public void Shutdown()
    {
        foreach (GameObject go in new List<GameObject>(m_instances)) Destroy(go);
        m_instances.Clear();
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public static List<Character> GetAllCharacters() => s_characters;

    private void Awake()
    {
        s_characters.Add(this);
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class Smoke : MonoBehaviour
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();

    public static int GetTotalSmoke() => s_smoke.Count;

    private void Awake()
    {
        s_smoke.Add(this);
    }

    private void OnDestroy()
    {
        s_smoke.Remove(this);
    }
}

public class LightLod : MonoBehaviour
{
    private static HashSet<LightLod> m_lights = new HashSet<LightLod>();
    private Light m_light;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_lights.Add(this);
    }

    private void OnDestroy()
    {
        m_lights.Remove(this);
    }
}

// the game's console: Print keeps the line, TryRunCommand runs a registered command with its words
public class Console : MonoBehaviour
{
    public static Console instance;
    internal static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>();
    public readonly List<string> m_lines = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void Print(string text)
    {
        m_lines.Add(text);
    }

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Action<string[]> run;
        if (words.Length == 0) return;
        if (s_commands.TryGetValue(words[0], out run)) run(words[1..]);
        else Print("unknown command: " + words[0]);
    }
}

public class RenderGroupSubscriber : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }
public class StaticPhysics : MonoBehaviour { }
public class Floating : MonoBehaviour { }
public class Door : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class ShieldGenerator : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class ArmorStand : MonoBehaviour { }
public class Windmill : MonoBehaviour { }
public class MaterialFader : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class Catapult : MonoBehaviour { }
public class Trap : MonoBehaviour { }
public class RandomMaterialValues : MonoBehaviour { }
public class MaterialVariation : MonoBehaviour { }
public class MaterialVariationWorld : MonoBehaviour { }
public class ToggleSwitch : MonoBehaviour { }

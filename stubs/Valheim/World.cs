// Stand-in for the game Valheim: item and status database, world settings, language, HUD, camera, small components. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

// Flat world: one ground height and one water level, both set by the host.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public float m_groundHeight = 31f;

    void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public enum LiquidType { Water }

public class Floating : MonoBehaviour
{
    /// <summary>
    /// p, waveFactor and type are ignored, giving one flat level with no waves. The game samples
    /// the water surface at the given point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Localization
{
    static Localization s_instance;

    string m_language = "English";
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage("English");
            }
            return s_instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        // Only clears the words and records the name. Unlike the game, no translation file is
        // loaded, so words come only from AddWord.
        m_words.Clear();
        m_language = language;
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_words[key] = value;

    // Each $token becomes its word; unknown tokens stay as they are.
    public string Localize(string text) => text == null ? "" :
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public int m_eitrFlashes;

    void Awake() => instance = this;

    /// <summary>
    /// Only counts the call in m_eitrFlashes; no bar is drawn or flashed.
    /// </summary>
    public void EitrBarEmptyFlash() => m_eitrFlashes++;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
}

// Sits at the local player's eyes, looking where the player looks.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    void Awake() => instance = this;

    void LateUpdate() => Follow();

    internal void Follow()
    {
        Player player = Player.m_localPlayer;
        if (player != null) transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(player.GetLookDir()));
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    void Awake()
    {
        if (m_triggerOnAwake) Object.Destroy(gameObject, m_timeout);
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f, m_maxVol = 1f;
}

public class CamShaker : MonoBehaviour { }

public class LightFlicker : MonoBehaviour { }

public class LightLod : MonoBehaviour { }

public class ZSyncTransform : MonoBehaviour { }

// A swing trail between two ends; plain: nothing is drawn, the settings are kept.
public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit = true;
    [SerializeField] Material _material;
    [SerializeField] Color[] _colors;
    [SerializeField] float _lifeTime = 1f;
    [SerializeField] Transform _base;
    [SerializeField] Transform _tip;
}

// Stand-in for Valheim's screens: Hud (the teleport panel, active while the local player teleports),
// MessageHud (records what it showed), Chat, Console, TextInput (the rename input), Minimap (pins, map
// modes, clicks), AudioMan and ZInput, and Splatform's PlatformUserID. Written from the plugin's calls;
// not Valheim's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each screen is reduced to fields and flags that the plugin's calls set and read, and each
/// component with a static instance sets it in Awake and clears it in OnDestroy only if it still
/// points to itself.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public GameObject m_teleportingProgress;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        var loading = new GameObject("LoadingScreen", typeof(RectTransform), typeof(CanvasGroup));
        loading.transform.SetParent(transform, false);
        m_loadingScreen = loading.GetComponent<CanvasGroup>();
        var background = new GameObject("Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        background.transform.SetParent(loading.transform, false);
        m_teleportingProgress = new GameObject("TeleportingProgress", typeof(RectTransform));
        m_teleportingProgress.transform.SetParent(loading.transform, false);
        var graphics = new GameObject("Graphics", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        graphics.transform.SetParent(m_teleportingProgress.transform, false);
        var spinner = new GameObject("Spinner", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        spinner.transform.SetParent(graphics.transform, false);
        var text = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        text.transform.SetParent(m_teleportingProgress.transform, false);
        text.GetComponent<TextMeshProUGUI>().text = "Teleporting";
        m_teleportingProgress.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        bool teleporting = Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
        if (m_teleportingProgress.activeSelf != teleporting) m_teleportingProgress.SetActive(teleporting);
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Every message shown, in order.</summary>
    public readonly List<(MessageType type, string text)> Shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only type and text are used and nothing is drawn; Valheim shows top-left messages with their
    /// icon and count.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool showInCenter = false)
    {
        Shown.Add((type, text));
        System.Console.WriteLine($"[message {type}] {text}");
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    public string m_topic = "";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    /// <summary>
    /// charLimit is ignored and no panel opens; Valheim's input field limits the typed text to it.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
    }

    /// <summary>The player typed <paramref name="text"/> and pressed Enter.</summary>
    public void Submit(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text);
    }

    public void Hide() => m_queuedSign = null;
}

public static class ZInput
{
    public static Vector3 pointerPosition;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_guiMixer;
    private void Awake()
    {
        instance = this;
        m_guiMixer = new UnityEngine.Audio.AudioMixerGroup { name = "GUI" };
    }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public MapMode m_mode = MapMode.Small;
    /// <summary>World metres per screen pixel on the large map, centred on the world's origin.</summary>
    public float m_pixelSize = 1f;
    /// <summary>How many clicks the map handled itself.</summary>
    public int m_ownClicks;
    private readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    public float PinInteractRadius => 10f * m_pixelSize;

    public Sprite GetSprite(PinType type)
    {
        if (!m_icons.TryGetValue(type, out Sprite sprite))
            m_icons[type] = sprite = Sprite.Create(new Texture2D(32, 32) { name = "mapicon_" + type }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        return sprite;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
                          Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked,
                                m_ownerID = ownerID, m_author = author, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos) =>
        new Vector3((mousePos.x - Screen.width / 2f) * m_pixelSize, 0f, (mousePos.y - Screen.height / 2f) * m_pixelSize);

    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3(world.x / m_pixelSize + Screen.width / 2f, world.z / m_pixelSize + Screen.height / 2f, 0f);

    public PinData GetClosestPin(Vector3 pos, float radius, bool mergeOverlapping = true)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            float d = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(pos.x, pos.z));
            if (d < bestDistance) { best = pin; bestDistance = d; }
        }
        return best;
    }

    /// <summary>A left click on the large map at this point of the world.</summary>
    public void ClickAt(Vector3 world)
    {
        ZInput.pointerPosition = WorldToScreenPoint(world);
        OnMapLeftClick();
    }

    // The map's own handling of a click: it ticks the pin under the pointer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        m_ownClicks++;
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }
}

namespace Splatform
{
    public struct PlatformUserID { }
}

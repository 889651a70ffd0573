// Stand-in for the CRIWARE sound middleware (not CRI's code): sources, players and playbacks, logged instead of heard.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public struct CriAtomExPlayback
{
    public readonly uint id;

    internal CriAtomExPlayback(uint id)
    {
        this.id = id;
    }
}

public class CriAtomExPlayer
{
    internal readonly Dictionary<string, string> selectorLabels = new Dictionary<string, string>();

    public void SetSelectorLabel(string selector, string label)
    {
        selectorLabels[selector] = label;
    }

    // Applies the current labels to what is playing; here that is reported in the log.
    public void UpdateAll()
    {
        Debug.Log("CRI UpdateAll" + CriAtomSource.Format("selector", selectorLabels));
    }
}

public class CriAtomSource : MonoBehaviour
{
    private static uint lastPlaybackId;

    [SerializeField] private float m_Volume = 1f;
    private CriAtomExPlayer m_Player;
    private readonly Dictionary<string, string> aisac = new Dictionary<string, string>();

    public float volume
    {
        get { return m_Volume; }
        set { m_Volume = value; }
    }

    public CriAtomExPlayer player
    {
        get { return m_Player; }
    }

    protected virtual void Awake()
    {
        if (m_Player == null)
        {
            m_Player = new CriAtomExPlayer();
        }
    }

    public void SetAisacControl(string controlName, float value)
    {
        aisac[controlName] = value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public CriAtomExPlayback Play(string cueName)
    {
        Debug.Log("CRI Play " + cueName + " on " + name + Format("selector", m_Player?.selectorLabels) + Format("aisac", aisac)
            + " volume=" + m_Volume.ToString("0.00", CultureInfo.InvariantCulture));
        // Playback ids here come from one static counter shared by every source, so the first Play
        // gives 1 and the next gives 2, whereas CRIWARE gets them from its native library when a
        // cue starts.
        return new CriAtomExPlayback(++lastPlaybackId);
    }

    internal static string Format(string title, Dictionary<string, string> values)
    {
        if (values == null || values.Count == 0)
        {
            return "";
        }
        StringBuilder sb = new StringBuilder(" [").Append(title);
        foreach (KeyValuePair<string, string> pair in values)
        {
            sb.Append(' ').Append(pair.Key).Append('=').Append(pair.Value);
        }
        return sb.Append(']').ToString();
    }
}

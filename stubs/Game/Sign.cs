// Stand-in for the game's sign (plain, not the game's code): its text lives in the object's saved
// data, shows on its text widget, and is written through the game's own text input.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Sign : MonoBehaviour
{
    public TextMeshProUGUI m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "";
    public int m_characterLimit = 50;
    private ZNetView m_nview;
    private string m_currentText;
    /// <summary>Whether this player may read what was written on it.</summary>
    private bool m_isViewable = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        UpdateText();
    }

    private void Update() { if (m_nview.IsValid()) UpdateText(); }

    /// <summary>Puts the saved text on the widget when it has changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateText()
    {
        string text = m_nview.GetZDO().GetString("text", m_defaultText);
        if (text == m_currentText) return;
        m_currentText = text;
        m_textWidget.text = m_isViewable ? text : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText() => m_isViewable ? m_currentText : "";

    public void SetText(string text)
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("text", text.Length > m_characterLimit ? text.Substring(0, m_characterLimit) : text);
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize("\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] Write");

    /// <summary>E (or Shift+E) opens the game's text input for the sign; holding does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Character user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        TextInput.instance.RequestText(this, m_characterLimit);
        return true;
    }
}

/// <summary>The game's text input box for writing a sign.</summary>
public class TextInput
{
    public static TextInput instance;
    /// <summary>The sign being written, while the box is open.</summary>
    public Sign m_sign { get; private set; }
    private int m_limit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_sign != null;

    public void RequestText(Sign sign, int charLimit) { m_sign = sign; m_limit = charLimit; }

    /// <summary>The player types the text and presses Enter, or Esc with null.</summary>
    public void Close(string text)
    {
        Sign sign = m_sign;
        m_sign = null;
        if (text != null) sign?.SetText(text.Length > m_limit ? text.Substring(0, m_limit) : text);
    }
}

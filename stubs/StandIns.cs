// The stand-ins' shared state, for a host that starts the game more than once in one process.
public static class StandIns
{
    /// <summary>A fresh start: the scene, the libraries' registries and events, and the game's
    /// singletons and wards are as before the game first ran.</summary>
    public static void Reset()
    {
        UnityEngine.Engine.Reset();
        Jotunn.Managers.PrefabManager.Reset();
        Jotunn.Managers.PieceManager.Reset();
        BepInEx.Logging.Logger.Listeners.Clear();
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        Player.m_localPlayer = null;
        MessageHud.instance = null;
        Localization.instance = null;
        TextInput.instance = null;
    }
}

// Stands in for BepInEx's plug-in attribute and base class.
namespace BepInEx;

[System.AttributeUsage(System.AttributeTargets.Class)]
public sealed class BepInPlugin : System.Attribute
{
    /// <summary>
    /// The version is ignored here; BepInEx's attribute keeps it as a Version.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Logger = new Logging.ManualLogSource(info.Name);
        Config = new Configuration.ConfigFile(System.IO.Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    public Logging.ManualLogSource Logger { get; }
    public Configuration.ConfigFile Config { get; }
}

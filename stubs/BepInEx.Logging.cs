// Stands in for BepInEx's log source, writing to standard output as BepInEx's console does.
namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string sourceName;

    public ManualLogSource(string sourceName) => this.sourceName = sourceName;

    public void LogInfo(object data) => System.Console.WriteLine("[Info   : " + sourceName + "] " + data);
}

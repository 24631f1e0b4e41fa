namespace TunMon.Core;

/// <summary>
/// Where TunMon keeps its files under one data folder: settings and status at the top, the
/// configs it runs, the event and engine logs, and the incident bundles. The folders are made
/// here, since ConfigStore and IncidentWriter write into them without checking.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string root)
    {
        Root = root;
        foreach (var dir in new[] { Configs, Logs, CoreLogs, Incidents })
            Directory.CreateDirectory(dir);
    }

    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string StatusFile => Path.Combine(Root, "status.json");
    public string Configs => Path.Combine(Root, "configs");
    public string XrayConfig => Path.Combine(Configs, "xray.json");
    public string SingboxConfig => Path.Combine(Configs, "sing-box.json");
    public string ImportInfoFile => Path.Combine(Configs, "import-info.json");
    /// <summary>The event journal's daily files, events-yyyy-MM-dd.jsonl.</summary>
    public string Logs => Path.Combine(Root, "logs");
    /// <summary>The engines' daily logs that CoreLogWriter writes.</summary>
    public string CoreLogs => Path.Combine(Logs, "core");
    public string Incidents => Path.Combine(Root, "incidents");
}

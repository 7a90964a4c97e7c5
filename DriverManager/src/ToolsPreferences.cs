namespace DriverManager;

/// <summary>User preferences kept in %AppData%\MyTools\DriverManager.prefs.json.</summary>
public class ToolsPreferences
{
    public string DriverServerUrl { get; set; } = "";
}

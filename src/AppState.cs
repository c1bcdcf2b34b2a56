using System.IO;
using System.Text.Json;

namespace AozoraMeta3.Windows;

/// <summary>The settings kept between sessions in appstate.json.</summary>
public sealed class AppState
{
    public string LanguageTag { get; set; } = "ja";
    public string BookLanguageTag { get; set; } = "ja";

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppState Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppState>(File.ReadAllText(path)) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));
}

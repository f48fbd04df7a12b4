using System.IO;
using System.Text.Json;

namespace BeltaVik.App.Services;

/// <summary>
/// Where the GUI remembers your answer between runs — answering once is one place this app differs
/// from the self-test, which asks again. Kept next to, never mixed into, our own settings: those
/// are something we wrote once and promise to keep; this is advice we earned by being your app.
/// </summary>
public static class AppSettings
{
    public static readonly string Folder =
        Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData,
                System.Environment.SpecialFolderOption.Create), "BeltaVik");

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    public static StoredSettings Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return new StoredSettings();
            using var file = File.OpenRead(FilePath);
            return JsonSerializer.Deserialize(file, AppJsonContext.Default.StoredSettings)
                   ?? new StoredSettings();
        }
        catch (Exception error) when (error is IOException or JsonException or System.UnauthorizedAccessException)
        {
            return new StoredSettings();
        }
    }

    public static void Write(StoredSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var temporary = FilePath + ".tmp";
            using (var file = File.Create(temporary))
                JsonSerializer.Serialize(file, settings, AppJsonContext.Default.StoredSettings);
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception error) when (error is IOException or System.UnauthorizedAccessException)
        {
            // Failing to remember is not failing to run: the user is simply asked once more.
        }
    }
}

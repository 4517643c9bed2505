using System.Text.Json;
using BelraFen.Core.Abstractions;

namespace BelraFen.Core.State;

/// <summary>The service state as one JSON file.</summary>
/// <remarks>
/// A save writes a temporary file beside the record and moves it over the record, so a crash
/// mid-write leaves the previous record rather than half of a new one.
/// </remarks>
public sealed class FileServiceStateStore(string path) : IServiceStateStore
{
    public ServiceState Load()
    {
        if (!File.Exists(path))
            return ServiceState.Empty;

        return JsonSerializer.Deserialize<ServiceState>(File.ReadAllText(path)) ?? ServiceState.Empty;
    }

    public void Save(ServiceState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state));
        File.Move(temporary, path, overwrite: true);
    }
}

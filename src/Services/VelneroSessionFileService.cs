/*
 * Writes session state to a path as JSON and reads it back from a StorageFile, each in a generic
 * form and a form taking a runtime Type. Saving writes through File on a plain path while loading
 * reads through FileIO on a StorageFile. Every call uses only the options the caller passes, so
 * saving and loading with different options can change property names or casing between the two
 * sides.
 */
using System.Text.Json;
using Windows.Storage;

namespace ValbeRia.Services;

/// <summary>
/// Low-level JSON file read/write for session files.
/// Serialization and deserialization use a caller-supplied options object.
/// </summary>
internal static class VelneroSessionFileService
{
    /// <summary>
    /// Extension of session files, offered by the open and save pickers.
    /// </summary>
    internal const string SessionFileExtension = ".velnero";

    internal static Task SaveAsync<TState>(
        string path,
        TState state,
        JsonSerializerOptions serializerOptions)
    {
        // Serializing as TState uses the static type, so extra properties of a derived instance
        // are left out unless options or attributes say otherwise.
        string json = JsonSerializer.Serialize(state, serializerOptions);
        // An existing file at path is overwritten.
        return File.WriteAllTextAsync(path, json);
    }

    /// <summary>
    /// Async deserialize; any problem with the input is thrown to the caller.
    /// </summary>
    internal static async Task<TState> LoadAsync<TState>(
        StorageFile file,
        JsonSerializerOptions serializerOptions)
    {
        string json = await FileIO.ReadTextAsync(file);
        // A file holding the JSON literal null returns null here despite the non-nullable return
        // type.
        return JsonSerializer.Deserialize<TState>(json, serializerOptions)!;
    }

    /// <summary>
    /// Runtime-typed variant of LoadAsync&lt;TState&gt; for callers that
    /// know the state type only at runtime.
    /// </summary>
    internal static async Task<object?> LoadAsync(
        StorageFile file,
        Type stateType,
        JsonSerializerOptions serializerOptions)
    {
        string json = await FileIO.ReadTextAsync(file);
        return JsonSerializer.Deserialize(json, stateType, serializerOptions);
    }

    internal static async Task SaveAsync(
        string path,
        object state,
        Type stateType,
        JsonSerializerOptions serializerOptions)
    {
        // Serialization follows the contract of stateType; state must be assignable to it,
        // otherwise the serializer throws ArgumentException.
        string json = JsonSerializer.Serialize(state, stateType, serializerOptions);
        await File.WriteAllTextAsync(path, json);
    }
}

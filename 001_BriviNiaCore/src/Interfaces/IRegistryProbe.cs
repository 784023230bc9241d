/*
 * Puts registry access behind its own hive and view enums. It reads strings and DWORDs, lists
 * value names, writes values, and deletes single values or whole subkey trees.
 */
namespace BriviNia.Core.Interfaces;

public enum RegistryHive
{
    LocalMachine,
    CurrentUser
}

/// <summary>
/// The 32-bit and 64-bit views pick the registry's redirected views for 32-bit and 64-bit programs,
/// and Default leaves that choice to the platform.
/// </summary>
public enum RegistryView
{
    Default,
    Registry32,
    Registry64
}

public interface IRegistryProbe
{
    /// <summary>
    /// This overload takes no view. Only string reads, value deletes and value-name lists have one,
    /// while DWORD reads, writes, subkey checks and tree deletes always take a view.
    /// </summary>
    string? ReadString(RegistryHive hive, string subKeyPath, string valueName);

    string? ReadString(RegistryHive hive, RegistryView view, string subKeyPath, string valueName);

    /// <summary>
    /// Returns null when no DWORD can be read, matching the nullable string reads.
    /// </summary>
    int? ReadDword(RegistryHive hive, RegistryView view, string subKeyPath, string valueName);

    void DeleteValue(RegistryHive hive, string subKeyPath, string valueName);

    void DeleteValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName);

    IReadOnlyList<string> GetValueNames(RegistryHive hive, string subKeyPath);

    IReadOnlyList<string> GetValueNames(
        RegistryHive hive, RegistryView view, string subKeyPath);

    void WriteString(RegistryHive hive, RegistryView view,
        string subKeyPath, string valueName, string value);

    void WriteDword(RegistryHive hive, RegistryView view,
        string subKeyPath, string valueName, int value);

    bool SubKeyExists(RegistryHive hive, RegistryView view, string subKeyPath);

    /// <summary>
    /// Removes the subkey together with every key and value beneath it.
    /// </summary>
    void DeleteSubKeyTree(RegistryHive hive, RegistryView view, string subKeyPath);
}

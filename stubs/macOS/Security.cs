/*
 * Stands in for macOS's Security framework: the Keychain's generic passwords. Items are kept in one
 * JSON file (keychain.json) in the stand-in's folder under the home, so they last from run to run.
 */
using System.Text.Json;
using Foundation;
using MacOS.Stubs;

namespace Security;

/// <summary>The kind of Keychain item; only generic passwords here.</summary>
public enum SecKind
{
    GenericPassword = 1,
}

/// <summary>Result codes of the Keychain calls.</summary>
public enum SecStatusCode
{
    Success = 0,
    IO = -36,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
}

/// <summary>A Keychain item or query: kind, service, account and the secret.</summary>
public class SecRecord : IDisposable
{
    public SecRecord(SecKind secKind) => Kind = secKind;

    internal SecKind Kind { get; }

    public string? Service { get; set; }

    public string? Account { get; set; }

    public NSData? ValueData { get; set; }

    internal string Key => $"{Kind}/{Service}/{Account}";

    public void Dispose()
    {
    }
}

/// <summary>Finds, adds and removes Keychain items (service + account) in the stand-in's file.</summary>
public static class SecKeyChain
{
    private static readonly Lock Gate = new();

    private static string FilePath => Path.Combine(StandIn.Folder, "keychain.json");

    /// <summary>The item matching the query's kind, service and account, with its data.</summary>
    public static SecRecord? QueryAsRecord(SecRecord query, out SecStatusCode result)
    {
        lock (Gate)
        {
            var found = Load().TryGetValue(query.Key, out var data);
            result = found ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
            return found ? new SecRecord(query.Kind)
                { Service = query.Service, Account = query.Account, ValueData = NSData.FromArray(data!) } : null;
        }
    }

    /// <summary>Adds the item; DuplicateItem when one with its service and account exists.</summary>
    public static SecStatusCode Add(SecRecord record)
    {
        lock (Gate)
        {
            var items = Load();
            if (items.ContainsKey(record.Key))
                return SecStatusCode.DuplicateItem;
            items[record.Key] = record.ValueData?.ToArray() ?? [];
            return Save(items);
        }
    }

    /// <summary>Removes the item; ItemNotFound when there is none.</summary>
    public static SecStatusCode Remove(SecRecord record)
    {
        lock (Gate)
        {
            var items = Load();
            return items.Remove(record.Key) ? Save(items) : SecStatusCode.ItemNotFound;
        }
    }

    private static Dictionary<string, byte[]> Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllText(FilePath)) ?? []
        : [];

    /// <summary>Writes a temporary file, then moves it over the old one.</summary>
    private static SecStatusCode Save(Dictionary<string, byte[]> items)
    {
        try
        {
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(items));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            return SecStatusCode.Success;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SecStatusCode.IO;
        }
    }
}

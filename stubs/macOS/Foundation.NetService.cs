/*
 * Stands in for macOS's Foundation: data objects, dictionaries built from keys and objects, and
 * NSNetService. A net service records what it would publish over Bonjour and prints it
 * ("[NSNetService] publish ..."); no multicast traffic leaves this machine.
 */
using System.Text;

namespace Foundation;

/// <summary>An immutable run of bytes.</summary>
public class NSData : NSObject
{
    private readonly byte[] _bytes;

    private NSData(byte[] bytes) => _bytes = bytes;

    public static NSData FromArray(byte[] buffer) => new(buffer.ToArray());

    /// <summary>The string's UTF-8 bytes.</summary>
    public static NSData FromString(string s) => new(Encoding.UTF8.GetBytes(s));

    public byte[] ToArray() => _bytes.ToArray();
}

public partial class NSDictionary
{
    internal List<(NSObject Key, NSObject Value)> Entries { get; } = [];

    public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
    {
        var dictionary = new NSDictionary();
        dictionary.Entries.AddRange(keys.Zip(objects));
        return dictionary;
    }
}

/// <summary>A Bonjour service this process publishes; the stand-in prints it and sends nothing.</summary>
public class NSNetService : NSObject
{
    private NSData? _txt;

    public NSNetService(string domain, string type, string name, int port)
    {
        Domain = domain;
        Type = type;
        Name = name;
        Port = port;
    }

    public string Domain { get; }

    public string Type { get; }

    public string Name { get; }

    public nint Port { get; }

    /// <summary>True between Publish and Stop.</summary>
    public bool IsPublished { get; private set; }

    /// <summary>A TXT record from string keys and data values: each "key=value" after its length byte.</summary>
    public static NSData DataFromTxtRecord(NSDictionary txtDictionary)
    {
        var record = new List<byte>();
        foreach (var (key, value) in txtDictionary.Entries)
        {
            var entry = Encoding.UTF8.GetBytes(key + "=").Concat(((NSData)value).ToArray()).ToArray();
            record.Add((byte)entry.Length);
            record.AddRange(entry);
        }
        return NSData.FromArray(record.ToArray());
    }

    public bool SetTxtData(NSData data)
    {
        _txt = data;
        return true;
    }

    /// <summary>Prints the service and its TXT entries.</summary>
    public void Publish()
    {
        IsPublished = true;
        var txt = _txt?.ToArray() ?? [];
        var entries = new List<string>();
        for (var i = 0; i < txt.Length; i += txt[i] + 1)
            entries.Add(Encoding.UTF8.GetString(txt, i + 1, Math.Min(txt[i], txt.Length - i - 1)));
        Console.WriteLine($"[NSNetService] publish \"{Name}\" {Type}{Domain} port {Port} txt {string.Join(" ", entries)}");
    }

    public void Stop()
    {
        if (IsPublished)
            Console.WriteLine($"[NSNetService] stop \"{Name}\" {Type}{Domain}");
        IsPublished = false;
    }
}

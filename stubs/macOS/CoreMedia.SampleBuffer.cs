/*
 * Stands in for macOS's CoreMedia sample buffers: a buffer of audio a stream delivers, whose data
 * block can be copied out.
 */
namespace CoreMedia;

public enum CMBlockBufferError
{
    None = 0,
}

/// <summary>A block of media data.</summary>
public class CMBlockBuffer : IDisposable
{
    private readonly byte[] _data;

    internal CMBlockBuffer(byte[] data) => _data = data;

    public nuint DataLength => (nuint)_data.Length;

    /// <summary>Copies dataLength bytes from offsetToData.</summary>
    public CMBlockBufferError CopyDataBytes(nuint offsetToData, nuint dataLength, out byte[] destination)
    {
        destination = new byte[dataLength];
        Array.Copy(_data, (int)offsetToData, destination, 0, (int)dataLength);
        return CMBlockBufferError.None;
    }

    public void Dispose()
    {
    }
}

/// <summary>Media samples and their data block.</summary>
public class CMSampleBuffer : IDisposable
{
    private readonly byte[] _data;

    internal CMSampleBuffer(byte[] data) => _data = data;

    public CMBlockBuffer? GetDataBuffer() => new(_data);

    public void Dispose()
    {
    }
}

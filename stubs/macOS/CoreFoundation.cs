/*
 * Stands in for macOS's CoreFoundation dispatch queues: the program passes none (null picks the
 * framework's own queue), so the type is only named.
 */
namespace CoreFoundation;

/// <summary>A dispatch queue.</summary>
public class DispatchQueue
{
}

/*
 * The message format versions host and phone put in every header.
 */
namespace MeetingControl;

/// <summary>The major version of the messages host and phone exchange; a different major version is refused.</summary>
public enum MessageFormatMajorVersions
{
    V1 = 1,
}

/// <summary>The minor version of the messages; any minor version of the same major version is accepted.</summary>
public enum MessageFormatMinorVersions
{
    V1 = 1,
}

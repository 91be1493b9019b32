using System.IO;

namespace Talbezo.Models;

public class TalbezoActionResult
{
    public bool Success { get; set; }

    public TalbezoActionNotification Notification { get; set; }

    public object Payload { get; set; }
}

public class TalbezoActionNotification
{
    public string Title { get; set; }

    public string Description { get; set; }
}

/// <summary>An action result that is downloaded as a file: from a stream, a path on disk or bytes.</summary>
public class TalbezoFileActionResult : TalbezoActionResult
{
    public Stream FileStream { get; set; }

    public string FilePath { get; set; }

    public byte[] FileBytes { get; set; }

    public string FileType { get; set; } = "application/octet-stream";

    public string FileName { get; set; }
}

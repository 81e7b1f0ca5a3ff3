namespace SpookyDispatch;

/// <summary>One item getting sent: a file, or a whole folder.</summary>
class SendEntry
{
    /// <summary>
    /// Both start as empty strings rather than null.
    /// </summary>
    public string Path = "", Name = "";
    public bool IsFolder;
    public long Size;
    /// <summary>The file list, as (full path, path inside the folder).</summary>
    public System.Collections.Generic.List<(string Path, string InPackage)> Items = new();
}

/// <summary>
/// Attachment carries three overridable string properties; FileStoreController declares no members.
/// </summary>
public class Attachment
{
    public virtual string Path { get; set; }
    public virtual string Name { get; set; }
    public virtual string User { get; set; }
}

public class FileStoreController
{
}

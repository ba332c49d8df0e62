namespace Tordavan.Core.Safety;

/// <summary>
/// The one way analysis opens a photo: read access only, others may still read and write it.
/// </summary>
public static class ReadOnlyFile
{
    public static FileStream Open(string path, int bufferSize, FileOptions options)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize, options);

    public static FileStream OpenRandomAccess(string path, int bufferSize)
        => Open(path, bufferSize, FileOptions.RandomAccess);
}

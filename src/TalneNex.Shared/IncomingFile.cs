namespace TalneNex.Shared;

public sealed class IncomingFile:IDisposable
{
    private readonly System.Security.Cryptography.IncrementalHash _hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
    private readonly string _temporary;private readonly FileStream _stream;private readonly bool _overwriteExisting;private bool _disposed;
    public FileOffer Offer{get;}public long Received{get;private set;}public string Destination{get;}
    public IncomingFile(FileOffer offer,string destination,bool overwriteExisting=true)
    {
        Offer=offer;_overwriteExisting=overwriteExisting;Destination=Path.GetFullPath(destination);
        // The temporary file sits in the destination folder so the final File.Move stays within
        // one volume.
        _temporary=Path.Combine(Path.GetDirectoryName(Destination)!,$".draritec-{Guid.NewGuid():N}.part");
        _stream=new FileStream(_temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024);
    }
    public void Append(long offset,byte[] data)
    {
        // Blocks must arrive strictly in order, 1 to 131072 bytes each, and never exceed the
        // offered length.
        if(_disposed||offset!=Received||data.Length is<=0 or>FileProtocol.ChunkSize||Received+data.Length>Offer.Length)throw new IOException("Bloque fuera de orden o tamaño incorrecto.");
        _stream.Write(data);_hash.AppendData(data);Received+=data.Length;
    }
    public void Complete(string expectedHash)
    {
        // GetHashAndReset clears the hash, so a failed Complete cannot be retried against the same
        // data.
        if(_disposed||Received!=Offer.Length||!string.Equals(Convert.ToHexString(_hash.GetHashAndReset()),expectedHash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("El archivo recibido está incompleto o no coincide con el original.");
        // Flushing to disk before the move means the destination never appears holding unwritten
        // data.
        _stream.Flush(true);_stream.Dispose();File.Move(_temporary,Destination,_overwriteExisting);
    }
    /// <summary>
    /// Deletes the temporary file; after a successful Complete it has already been moved, so
    /// nothing remains.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;_stream.Dispose();_hash.Dispose();try{File.Delete(_temporary);}catch(IOException){}}
}

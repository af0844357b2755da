/*
 * Persists one object as XML in two files, the main path and a .mirror copy, each with a header, a
 * revision number and a SHA-256 digest. Load reads both, keeps the readable copy with the higher
 * revision, and throws rather than return an empty object when saves exist but neither copy is
 * valid. Save writes the next revision to the main file and then to the mirror, each through a
 * temporary file that replaces its target, so an interrupted write leaves the other copy
 * untouched.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace DreadRifts.Core {
  /// <summary>Dual-copy, checksummed atomic XML store with monotonic revisions.</summary>
  [Serializable]
  public sealed class AtomicStore<T> where T:class,new() {
    const int Magic=0x44524654; // DRFT
    private readonly string path;
    private long revision; private bool loaded;
    private readonly XmlSerializer serializer=new XmlSerializer(typeof(T));
    public string RecoveryNotice{get;private set;}="";

    public AtomicStore(string path){this.path=Path.GetFullPath(path);}
    /// <summary>
    /// With neither file present, the store starts at revision 0 with a new object.
    /// </summary>
    public T Load(){ RecoveryNotice=""; string backup=path+".mirror"; if(!File.Exists(path)&&!File.Exists(backup)){ loaded=true; return new T(); }
      Exception primaryError=null,mirrorError=null; Snapshot primary=null,mirror=null;
      try{primary=Read(path);}catch(Exception e){primaryError=e;}
      try{mirror=Read(backup);}catch(Exception e){mirrorError=e;}
      if(primary==null&&mirror==null)throw new InvalidDataException("Neither committed save copy is readable. "+
          "Refusing to reset stored items.",new AggregateException(primaryError,mirrorError));
      // The higher revision wins and a tie goes to the main file; main at 5 and mirror at 4 loads
      // revision 5 and sets RecoveryNotice.
      Snapshot best=primary==null?mirror:mirror==null||primary.Revision>=mirror.Revision?primary:mirror;
      if(primary==null||mirror==null||primary.Revision!=mirror.Revision)
        RecoveryNotice="Recovered committed revision "+best.Revision+
            " from the valid save copy; the next save will repair its mirror.";
      revision=best.Revision; loaded=true; return best.Value; }
    /// <summary>
    /// Loading first makes the next revision follow the one on disk even when Save is the first
    /// call.
    /// </summary>
    public void Save(T value){ if(!loaded)Load(); Directory.CreateDirectory(Path.GetDirectoryName(path));
      byte[] payload; using(MemoryStream body=new MemoryStream()){
        XmlWriterSettings xmlSettings=new XmlWriterSettings();
        xmlSettings.Encoding=new UTF8Encoding(false);
        xmlSettings.CloseOutput=false;
        using(XmlWriter xml=XmlWriter.Create(body,xmlSettings))serializer.Serialize(xml,value);
        payload=body.ToArray();
      }
      long number=checked(revision+1); byte[] hash=Digest(number,payload);
      // The main copy is committed first, so a failure before the mirror write leaves the main
      // file one revision ahead, which Load accepts.
      WriteCopy(path,number,payload,hash); revision=number; WriteCopy(path+".mirror",number,payload,hash);
      RecoveryNotice="";
    }
    private void WriteCopy(string target,long number,byte[] payload,byte[] hash){
      string temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
      try{
        using(FileStream stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
          using(BinaryWriter writer=new BinaryWriter(stream,Encoding.UTF8,true)){writer.Write(Magic); writer.Write(number); writer.Write(payload.Length); writer.Write(hash); writer.Write(payload);} stream.Flush(true);
        }
        // File.Replace swaps an existing target, a first save moves the temporary file into place,
        // and the finally block removes any leftover temporary.
        if(File.Exists(target))File.Replace(temporary,target,null); else File.Move(temporary,target);
      } finally { if(File.Exists(temporary))File.Delete(temporary); }
    }
    private Snapshot Read(string file){ using(FileStream stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)) using(BinaryReader reader=new BinaryReader(stream)){
      if(reader.ReadInt32()!=Magic)throw new InvalidDataException("Unrecognised save format.");
      // The layout is a 4-byte marker, 8-byte revision, 4-byte length, 32-byte digest and then the
      // payload; the length must match the remaining bytes exactly.
      long number=reader.ReadInt64(); int length=reader.ReadInt32(); byte[] hash=reader.ReadBytes(32); if(number<1||length<1||length!=stream.Length-stream.Position)throw new InvalidDataException("Truncated save.");
      byte[] payload=reader.ReadBytes(length); if(!Digest(number,payload).SequenceEqual(hash))throw new InvalidDataException("Save checksum mismatch.");
      using(MemoryStream body=new MemoryStream(payload)) { XmlReaderSettings readerSettings=new XmlReaderSettings(); readerSettings.DtdProcessing=DtdProcessing.Prohibit; readerSettings.XmlResolver=null; using(XmlReader xml=XmlReader.Create(body,readerSettings))return new Snapshot{Revision=number,Value=(T)serializer.Deserialize(xml)}; }
    }}
    /// <summary>
    /// The digest covers the marker, revision, length and payload together, so a copy's revision
    /// cannot be altered without the check failing.
    /// </summary>
    private static byte[] Digest(long number,byte[] payload){ using(MemoryStream body=new MemoryStream()){ using(BinaryWriter writer=new BinaryWriter(body,Encoding.UTF8,true)){writer.Write(Magic);writer.Write(number);writer.Write(payload.Length);writer.Write(payload);} body.Position=0; using(SHA256 hasher=SHA256.Create())return hasher.ComputeHash(body); } }
    private sealed class Snapshot {public long Revision; public T Value;}
  }
}

// Stand-in for Valheim's PlayerProfile: a file holding the player's id, name and data bytes (the
// character's inventory and custom data, written by Player.Save). Save writes the file, Load reads
// it back.
using System;
using System.IO;

public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource;

    private readonly string m_filename;
    private long m_playerID;
    private string m_playerName;
    private byte[] m_playerData;

    // A new profile gets a random id and is named after its file until Load reads the saved ones.
    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = Path.GetFileNameWithoutExtension(filename);
        m_playerID = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
    }

    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public bool Save()
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(m_filename));
        Directory.CreateDirectory(directory);
        using (BinaryWriter writer = new BinaryWriter(File.Create(m_filename)))
        {
            writer.Write(m_playerID);
            writer.Write(m_playerName);
            writer.Write(m_playerData != null);
            if (m_playerData != null)
            {
                writer.Write(m_playerData.Length);
                writer.Write(m_playerData);
            }
        }
        return true;
    }

    public bool Load()
    {
        if (!File.Exists(m_filename)) return false;
        using (BinaryReader reader = new BinaryReader(File.OpenRead(m_filename)))
        {
            m_playerID = reader.ReadInt64();
            m_playerName = reader.ReadString();
            m_playerData = reader.ReadBoolean() ? reader.ReadBytes(reader.ReadInt32()) : null;
        }
        return true;
    }
}

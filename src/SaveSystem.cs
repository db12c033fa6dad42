/*
 * Writes and reads PlayerData with BinaryFormatter at one fixed path; saving replaces any existing
 * file, and loading returns null when the file is absent.
 */
using UnityEngine;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

public class SaveSystem
{
    public static void SavePlayer (Player player)
    {
        BinaryFormatter formatter = new BinaryFormatter();

        string path = "C:/Users/Public/VelraRix/player.rzz";
        // GetDirectoryName strips player.rzz, so the VelraRix folder is created if missing;
        // CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        FileStream stream = new FileStream(path, FileMode.Create);

        PlayerData data = new PlayerData(player);

        formatter.Serialize(stream, data);
        stream.Close();
    }

    public static PlayerData LoadPlayer()
    {
        string path = "C:/Users/Public/VelraRix/player.rzz";

        if (File.Exists(path))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // The binder resolves only PlayerData, matched by full type name with the assembly
            // name ignored, and throws SerializationException for any other type named in the
            // file.
            formatter.Binder = new PlayerDataBinder();
            FileStream stream = new FileStream(path, FileMode.Open);

            PlayerData data = formatter.Deserialize(stream) as PlayerData;
            stream.Close();

            return data;
        }
        return null;
    }

    private sealed class PlayerDataBinder : SerializationBinder
    {
        public override System.Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(PlayerData).FullName)
            {
                return typeof(PlayerData);
            }
            throw new SerializationException("Unexpected type in save file: " + typeName);
        }
    }
}

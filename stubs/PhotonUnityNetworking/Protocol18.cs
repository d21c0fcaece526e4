// Stand-in for the Photon client library's serialisation protocol (IProtocol / Protocol18): a
// binary encoding of the values Photon can send, read back into the same types. Player and
// PhotonView go as their actor number / view id, as the custom types registered for them do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public abstract class IProtocol
    {
        public abstract byte[] Serialize(object obj);

        public abstract object Deserialize(byte[] serializedData);
    }

    /// <summary>
    /// This byte layout is the stub's own: one type-code byte from the enum below before each
    /// value, fixed-width numbers as BinaryWriter writes them, and strings with BinaryWriter's
    /// length prefix. Photon's real Protocol18 uses other type codes and compresses integers, so
    /// only this class can read these bytes back, and no real Photon client or server can.
    /// </summary>
    public class Protocol18 : IProtocol
    {
        private enum GpType : byte
        {
            Object = 0,
            Boolean = 1,
            Byte = 2,
            Short = 3,
            Integer = 4,
            Long = 5,
            Float = 6,
            Double = 7,
            String = 8,
            Vector2 = 9,
            Vector3 = 10,
            Quaternion = 11,
            Player = 12,
            PhotonView = 18,
            Hashtable = 13,
            Dictionary = 14,
            ByteArray = 15,
            ObjectArray = 16,
            Array = 17,
            Null = 42
        }

        public override byte[] Serialize(object obj)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                Write(writer, obj);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public override object Deserialize(byte[] serializedData)
        {
            using (var reader = new BinaryReader(new MemoryStream(serializedData), Encoding.UTF8))
            {
                return Read(reader, (GpType)reader.ReadByte());
            }
        }

        private static void Write(BinaryWriter writer, object value)
        {
            if (value == null)
            {
                writer.Write((byte)GpType.Null);
                return;
            }
            var type = value.GetType();
            if (type == typeof(byte[]))
            {
                var bytes = (byte[])value;
                writer.Write((byte)GpType.ByteArray);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            else if (type == typeof(object[]))
            {
                var items = (object[])value;
                writer.Write((byte)GpType.ObjectArray);
                writer.Write(items.Length);
                foreach (var item in items)
                {
                    Write(writer, item);
                }
            }
            else if (type.IsArray)
            {
                var array = (Array)value;
                writer.Write((byte)GpType.Array);
                WriteType(writer, type.GetElementType());
                writer.Write(array.Length);
                foreach (var item in array)
                {
                    Write(writer, item);
                }
            }
            else if (value is Hashtable table)
            {
                writer.Write((byte)GpType.Hashtable);
                writer.Write(table.Count);
                foreach (var pair in (Dictionary<object, object>)table)
                {
                    Write(writer, pair.Key);
                    Write(writer, pair.Value);
                }
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dictionary = (IDictionary)value;
                var args = type.GetGenericArguments();
                writer.Write((byte)GpType.Dictionary);
                WriteType(writer, args[0]);
                WriteType(writer, args[1]);
                writer.Write(dictionary.Count);
                foreach (DictionaryEntry entry in dictionary)
                {
                    Write(writer, entry.Key);
                    Write(writer, entry.Value);
                }
            }
            else
            {
                writer.Write((byte)CodeOf(type));
                switch (value)
                {
                    case bool b: writer.Write(b); break;
                    case byte b: writer.Write(b); break;
                    case short s: writer.Write(s); break;
                    case int i: writer.Write(i); break;
                    case long l: writer.Write(l); break;
                    case float f: writer.Write(f); break;
                    case double d: writer.Write(d); break;
                    case string s: writer.Write(s); break;
                    case Vector2 v: writer.Write(v.x); writer.Write(v.y); break;
                    case Vector3 v: writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); break;
                    case Quaternion q: writer.Write(q.w); writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); break;
                    case Player p: writer.Write(p.ActorNumber); break;
                    case PhotonView v: writer.Write(v.ViewID); break;
                }
            }
        }

        private static GpType CodeOf(Type type)
        {
            if (type == typeof(object)) return GpType.Object;
            if (type == typeof(bool)) return GpType.Boolean;
            if (type == typeof(byte)) return GpType.Byte;
            if (type == typeof(short)) return GpType.Short;
            if (type == typeof(int)) return GpType.Integer;
            if (type == typeof(long)) return GpType.Long;
            if (type == typeof(float)) return GpType.Float;
            if (type == typeof(double)) return GpType.Double;
            if (type == typeof(string)) return GpType.String;
            if (type == typeof(Vector2)) return GpType.Vector2;
            if (type == typeof(Vector3)) return GpType.Vector3;
            if (type == typeof(Quaternion)) return GpType.Quaternion;
            if (type == typeof(Player)) return GpType.Player;
            if (type == typeof(PhotonView)) return GpType.PhotonView;
            if (type == typeof(Hashtable)) return GpType.Hashtable;
            if (type == typeof(byte[])) return GpType.ByteArray;
            if (type == typeof(object[])) return GpType.ObjectArray;
            if (type.IsArray) return GpType.Array;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return GpType.Dictionary;
            throw new InvalidDataException("cannot serialize(): " + type);
        }

        private static void WriteType(BinaryWriter writer, Type type)
        {
            var code = CodeOf(type);
            writer.Write((byte)code);
            if (code == GpType.Array)
            {
                WriteType(writer, type.GetElementType());
            }
            else if (code == GpType.Dictionary)
            {
                var args = type.GetGenericArguments();
                WriteType(writer, args[0]);
                WriteType(writer, args[1]);
            }
        }

        private static Type ReadType(BinaryReader reader)
        {
            var code = (GpType)reader.ReadByte();
            switch (code)
            {
                case GpType.Object: return typeof(object);
                case GpType.Boolean: return typeof(bool);
                case GpType.Byte: return typeof(byte);
                case GpType.Short: return typeof(short);
                case GpType.Integer: return typeof(int);
                case GpType.Long: return typeof(long);
                case GpType.Float: return typeof(float);
                case GpType.Double: return typeof(double);
                case GpType.String: return typeof(string);
                case GpType.Vector2: return typeof(Vector2);
                case GpType.Vector3: return typeof(Vector3);
                case GpType.Quaternion: return typeof(Quaternion);
                case GpType.Player: return typeof(Player);
                case GpType.PhotonView: return typeof(PhotonView);
                case GpType.Hashtable: return typeof(Hashtable);
                case GpType.ByteArray: return typeof(byte[]);
                case GpType.ObjectArray: return typeof(object[]);
                case GpType.Array: return ReadType(reader).MakeArrayType();
                case GpType.Dictionary:
                    var keyType = ReadType(reader);
                    return typeof(Dictionary<,>).MakeGenericType(keyType, ReadType(reader));
                default: throw new InvalidDataException("unknown type code " + (byte)code);
            }
        }

        private static object Read(BinaryReader reader, GpType code)
        {
            switch (code)
            {
                case GpType.Null: return null;
                case GpType.Boolean: return reader.ReadBoolean();
                case GpType.Byte: return reader.ReadByte();
                case GpType.Short: return reader.ReadInt16();
                case GpType.Integer: return reader.ReadInt32();
                case GpType.Long: return reader.ReadInt64();
                case GpType.Float: return reader.ReadSingle();
                case GpType.Double: return reader.ReadDouble();
                case GpType.String: return reader.ReadString();
                case GpType.Vector2: return new Vector2(reader.ReadSingle(), reader.ReadSingle());
                case GpType.Vector3: return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                case GpType.Quaternion:
                    float w = reader.ReadSingle(), x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle();
                    return new Quaternion(x, y, z, w);
                case GpType.Player:
                    int actor = reader.ReadInt32();
                    return PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                case GpType.PhotonView:
                    return PhotonNetwork.GetPhotonView(reader.ReadInt32());
                case GpType.Hashtable:
                    int tableCount = reader.ReadInt32();
                    var table = new Hashtable(tableCount);
                    for (int i = 0; i < tableCount; i++)
                    {
                        var key = Read(reader, (GpType)reader.ReadByte());
                        table[key] = Read(reader, (GpType)reader.ReadByte());
                    }
                    return table;
                case GpType.Dictionary:
                    var keyType = ReadType(reader);
                    var valueType = ReadType(reader);
                    var dictionary = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(keyType, valueType));
                    int dictionaryCount = reader.ReadInt32();
                    for (int i = 0; i < dictionaryCount; i++)
                    {
                        var key = Read(reader, (GpType)reader.ReadByte());
                        dictionary[key] = Read(reader, (GpType)reader.ReadByte());
                    }
                    return dictionary;
                case GpType.ByteArray:
                    return reader.ReadBytes(reader.ReadInt32());
                case GpType.ObjectArray:
                    var items = new object[reader.ReadInt32()];
                    for (int i = 0; i < items.Length; i++)
                    {
                        items[i] = Read(reader, (GpType)reader.ReadByte());
                    }
                    return items;
                case GpType.Array:
                    var elementType = ReadType(reader);
                    var array = Array.CreateInstance(elementType, reader.ReadInt32());
                    for (int i = 0; i < array.Length; i++)
                    {
                        array.SetValue(Read(reader, (GpType)reader.ReadByte()), i);
                    }
                    return array;
                default:
                    throw new InvalidDataException("unknown type code " + (byte)code);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace ImageDownloaderSettings
{
    /// <summary>
    /// Writes the public [DataMember] properties of one type (int, bool, string or List of string)
    /// in binary, after the type's full name and in the order of the property names. Reading stops
    /// at the end of its own data, so bytes left after it by a longer earlier file are ignored.
    /// </summary>
    public class CustomBinarySerializer
    {
        private Type type;
        private PropertyInfo[] properties;

        public CustomBinarySerializer(Type type)
        {
            this.type = type;
            properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.IsDefined(typeof(DataMemberAttribute), true))
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// A null string or list is written as a flag, so it reads back as null; a null item of a
        /// list reads back as empty. The stream stays open.
        /// </summary>
        public void WriteObject(Stream stream, object graph)
        {
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(type.FullName);
                foreach (PropertyInfo property in properties)
                {
                    object value = property.GetValue(graph, null);
                    if (property.PropertyType == typeof(int))
                        writer.Write((int)value);
                    else if (property.PropertyType == typeof(bool))
                        writer.Write((bool)value);
                    else if (property.PropertyType == typeof(string))
                    {
                        writer.Write(value != null);
                        if (value != null)
                            writer.Write((string)value);
                    }
                    else if (property.PropertyType == typeof(List<string>))
                    {
                        List<string> list = (List<string>)value;
                        writer.Write(list == null ? -1 : list.Count);
                        if (list != null)
                        {
                            foreach (string item in list)
                                writer.Write(item ?? string.Empty);
                        }
                    }
                    else
                        throw new NotSupportedException(property.Name);
                }
            }
        }

        /// <summary>
        /// Creates the object with its parameterless constructor, then sets each property. Throws
        /// when the stream does not begin with the type's name or ends early.
        /// </summary>
        public object ReadObject(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (reader.ReadString() != type.FullName)
                    throw new SerializationException("Not a stream of " + type.FullName);

                object graph = Activator.CreateInstance(type);
                foreach (PropertyInfo property in properties)
                {
                    object value;
                    if (property.PropertyType == typeof(int))
                        value = reader.ReadInt32();
                    else if (property.PropertyType == typeof(bool))
                        value = reader.ReadBoolean();
                    else if (property.PropertyType == typeof(string))
                        value = reader.ReadBoolean() ? reader.ReadString() : null;
                    else if (property.PropertyType == typeof(List<string>))
                    {
                        int count = reader.ReadInt32();
                        List<string> list = count < 0 ? null : new List<string>();
                        for (int i = 0; i < count; i++)
                            list.Add(reader.ReadString());
                        value = list;
                    }
                    else
                        throw new NotSupportedException(property.Name);
                    property.SetValue(graph, value, null);
                }
                return graph;
            }
        }
    }
}

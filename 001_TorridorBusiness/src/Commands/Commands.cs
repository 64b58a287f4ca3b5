/*
 * Stores a command payload as a dictionary of named JSON entries that is itself serialized to one
 * string. The provider hands out an empty serializer for writing or one rebuilt from saved data
 * for reading. A writer calls SerializeObject for each entry and then reads SerializationData. A
 * reader parses that string back into the dictionary and deserializes each entry by name into
 * whatever type it asks for.
 */
using Torridor.Business.DTO;
using System;
using Torridor.Business.Exceptions;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Torridor.Common.Extensions;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Commands
{
    public class DefaultCommandSerializerProvider : ICommandSerializerProvider
    {
        public ICommandSerializer GetDeserializer()
        {
            return new DefaultCommandSerializer();
        }
        public ICommandSerializer GetDeserializer(string SerializedData)
        {
            return new DefaultCommandSerializer(SerializedData);
        }
    }

    public class DefaultCommandSerializer : ICommandSerializer
    {
        /// <summary>
        /// Keys are entry names and each value is that entry's own JSON text, so entries
        /// deserialize independently of one another.
        /// </summary>
        Dictionary<string, string> SerializationDictionary { get; set; }

        public DefaultCommandSerializer() {
            SerializationDictionary = new Dictionary<string, string>();
        }

        /// <summary>
        /// Goes through the SerializationData setter, which replaces the dictionary with the one
        /// parsed from the string.
        /// </summary>
        public DefaultCommandSerializer(string? SerializationData){
            this.SerializationData = SerializationData;
        }

        public string SerializationData {
            get{
            // Re-serialized on every read, so entries written after a read appear only in a later
            // read.
            return StringExtensions.SerializeFromObject(SerializationDictionary);
            }
            set
            {
                // Replaces the whole dictionary, so any entries written before this assignment are
                // discarded.
                SerializationDictionary = StringExtensions.DeserializeToObject<Dictionary<string, string>>(value);
            }
        }

        public F DeSerializeObject<F>(string Name)
        {
            // The indexer throws KeyNotFoundException for a name that was never written; use
            // TryDeSerializeObject for optional entries.
            return DeserializeEntry<F>(Name, SerializationDictionary[Name]);
        }

        public bool TryDeSerializeObject<F>(string Name, out F value)
        {
            if (SerializationDictionary.TryGetValue(Name, out var data))
            {
                value = DeserializeEntry<F>(Name, data);
                return true;
            }
            // A missing entry gives default(F) and false, while a stored null of a nullable type
            // gives null and true, so callers can tell the two apart.
            value = default(F);
            return false;
        }

        private static F DeserializeEntry<F>(string Name, string data)
        {
            // A null command entry is stored as the literal JSON "null" (written by
            // SerializeObject). Only a nullable F may legitimately deserialize to null.
            if (data.Trim() == "null")
            {
                // default(F) is non-null only for non-nullable value types, so a stored null read
                // as int throws instead of quietly becoming 0.
                if (default(F) is not null)
                {
                    throw new System.InvalidOperationException(
                        $"Command payload entry '{Name}' is null but its type is not nullable.");
                }
                return default(F);
            }
            return StringExtensions.DeserializeToObject<F>(data);
        }

        public void SerializeObject<F>(F theObject, string Name)
        {
            // Writing the same name again overwrites its earlier entry.
            SerializationDictionary[Name] = StringExtensions.SerializeFromObject(theObject);
        }


    }


    

}

/*
 * Keeps named objects in one string, SerializationData, so a command can store them and read them
 * back; the provider's second overload starts a serializer from saved data.
 */
namespace Torridor.Business.Commands
{
    public interface ICommandSerializer
    {
        string SerializationData { get; set; }
        void SerializeObject<F>(F theObject, string Name);
        F DeSerializeObject<F>(string Name);
        bool TryDeSerializeObject<F>(string Name, out F? value);
    }

    public interface ICommandSerializerProvider
    {
        ICommandSerializer GetDeserializer();
        ICommandSerializer GetDeserializer(string SerializedData);
    }
}

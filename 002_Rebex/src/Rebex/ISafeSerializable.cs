/*
 * Declares an object that writes and reads itself through a SafeSerializer and also receives a
 * deserialization callback.
 */
using System.Runtime.Serialization;

namespace Rebex
{
	internal interface ISafeSerializable : IDeserializationCallback
	{
		SafeSerializer Serializer { get; }

		void Serialize(SafeSerializer serializer);

		void Deserialize(SafeSerializer serializer);
	}
}

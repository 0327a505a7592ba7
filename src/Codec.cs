/*
 * Turns objects into pipe payloads and back. Encode serializes the object with type names, then
 * stamps an id, both pids and both roles taken from IStreamInfo. Decode reads Data back as the
 * requested type without honoring embedded type names.
 */
using Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace WelroLia.NamedPipe
{
    public class Codec
    {
        /// <summary>
        /// TypeNameHandling.Objects writes a $type property, with the type and simple assembly
        /// name, into each object. Replace makes deserialization create new collections and objects
        /// instead of filling existing ones.
        /// </summary>
        JsonSerializer serializer = new JsonSerializer
        {
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            TypeNameHandling = TypeNameHandling.Objects,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>
        /// Ignores any $type in the data, so the target type comes only from the caller's T.
        /// </summary>
        JsonSerializer decoder = new JsonSerializer
        {
            TypeNameHandling = TypeNameHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public T Decode<T>(INamedPipePayload payload)
        {
            T data;

            // Data still in JObject form is converted with the decoder. Anything else is cast
            // directly, which throws InvalidCastException when the type differs.
            if (payload.Data.GetType() == typeof(JObject))
            {
                data = ((JObject)payload.Data).ToObject<T>(decoder);
            }
            else
            {
                data = (T)payload.Data;
            }

            return data;
        }


        public INamedPipePayload Encode(object data, IStreamInfo info, string trackerId = null)
        {
            JObject converted = JObject.FromObject(data, serializer);

            // A fresh GUID unless trackerId is given, as Send does for a MessageTracker so that
            // its acknowledgement can be matched.
            string id = Guid.NewGuid().ToString();

            if (trackerId != null)
            {
                id = trackerId;
            }

            INamedPipePayload payload = new NamedPipePayload
            {
                Id = id,
                Pid = info.Pid,
                RemotePid = info.RemotePid,
                Version = "",
                DataObjectType = data.GetType(),
                Sender = info.Sender,
                Receiver = info.Receiver,
                Data = converted
            };

            return payload;
        }
    }
}

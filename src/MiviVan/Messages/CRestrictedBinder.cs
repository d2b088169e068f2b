/*
 * A SerializationBinder that lets BinaryFormatter resolve only the types given to its constructor.
 * It matches by full type name, ignores the assembly name, and throws SerializationException for
 * any other name.
 */
using System;
using System.Runtime.Serialization;

namespace MiviVan.Messages
{
    internal sealed class CRestrictedBinder : SerializationBinder
    {
        private readonly Type[] allowedTypes;

        public CRestrictedBinder(params Type[] allowedTypes)
        {
            this.allowedTypes = allowedTypes ?? new Type[0];
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type t in allowedTypes)
            {
                if (t.FullName == typeName)
                    return t;
            }

            throw new SerializationException("Unexpected type in message: " + typeName);
        }
    }
}

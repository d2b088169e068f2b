/*
 * Wraps a CAgentMousePosition.CursorDetails value for sending. ToByteArray serializes it with
 * BinaryFormatter behind a 4-byte length. FromByteArray reads the length at pos, advances pos past
 * the payload and deserializes it. The binder's allow list is built by reflection from the fields
 * of CursorDetails, so a field of a new type added there widens what may be deserialized without
 * any change in this class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;

using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Security.Permissions;

using DalroMex;


namespace MiviVan.Messages
{
    public class CMsgMouseDetails : CMessage, IMessage
    {
        public MiviVan.Agents.CAgentMousePosition.CursorDetails cd;

        private CMsgMouseDetails()
        {
            ThisMessageType = MessageType.MouseDetails;
        }
        ~CMsgMouseDetails()
        {
        }



        public CMsgMouseDetails(MiviVan.Agents.CAgentMousePosition.CursorDetails cd)
        {
            ThisMessageType = MessageType.MouseDetails;
            this.cd = cd;
        }
        public Byte[] ToByteArray()
        {
            byte[] abDetails = null;
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bformatter = new BinaryFormatter();
                bformatter.Serialize(ms, this.cd);
                abDetails = ms.ToArray();
            }

            byte[] ab = new byte[abDetails.Length + 4];
            Buffer.BlockCopy(abDetails, 0, ab, 4, abDetails.Length);

            byte[] abLen = BitConverter.GetBytes(abDetails.Length);
            Buffer.BlockCopy(abLen, 0, ab, 0, abLen.Length);

            return ab;
        }

        public void FromByteArray(byte[] ab, ref int pos)
        {
            int uiLength = BitConverter.ToInt32(ab, pos);
            pos += 4;

            byte[] data = new byte[uiLength];
            Buffer.BlockCopy(ab, pos, data, 0, uiLength);
            pos += uiLength;

            using (MemoryStream ms = new MemoryStream(data))
            {
                BinaryFormatter bformatter = new BinaryFormatter();
                bformatter.Binder = new CRestrictedBinder(CursorDetailsTypes());
                this.cd = (MiviVan.Agents.CAgentMousePosition.CursorDetails)bformatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// Starts the field walk at CursorDetails, so the result includes CursorDetails itself.
        /// </summary>
        private static Type[] CursorDetailsTypes()
        {
            List<Type> types = new List<Type>();
            AddFieldTypes(typeof(MiviVan.Agents.CAgentMousePosition.CursorDetails), types);
            return types.ToArray();
        }

        /// <summary>
        /// Adds t and, recursively, the types of all its instance fields, public and private.
        /// Arrays are reduced to their element type, so byte[] adds Byte. Reaching object, or a
        /// type already in the list, stops the recursion, which also ends cycles where types refer
        /// back to each other.
        /// </summary>
        private static void AddFieldTypes(Type t, List<Type> types)
        {
            while (t.IsArray)
                t = t.GetElementType();

            if (t == typeof(object) || types.Contains(t))
                return;

            types.Add(t);

            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                AddFieldTypes(f.FieldType, types);
        }

        public static CMsgMouseDetails CreateFromByteArray(byte[] ab, ref int pos)
        {
            CMsgMouseDetails msg = new CMsgMouseDetails();
            msg.FromByteArray(ab, ref pos);

            return msg;
        }
    }
}

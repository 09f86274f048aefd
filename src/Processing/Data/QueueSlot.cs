/*
 * One bucket of queue items, serialized by custom ISerializable code as a single byte array under
 * key "v". The layout is a 32-bit count, then per item 16 contact id bytes and two 64-bit
 * DateTime.ToBinary values for due time and last request time. That makes 32 bytes per item, read
 * back in the same order by the deserializing constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using Sitecore.EngagementAutomation.LiveSessionAgent.Data;

namespace Sitecore.EngagementAutomation.LiveSessionAgent.Processing.Data
{
    [Serializable]
    public class QueueSlot : ISerializable
    {
        private readonly List<QueueItem> items = new List<QueueItem>();

        public QueueSlot()
        {
        }

        /// <summary>
        /// Exposes the live list, so adds and removes through it change what GetObjectData writes.
        /// </summary>
        public ICollection<QueueItem> Items => this.items;

        [UsedImplicitly]
        protected QueueSlot(SerializationInfo info, StreamingContext context)
        {
            using (var reader = new BinaryReader(new MemoryStream(info.GetValue("v", typeof (byte[])) as byte[]), Encoding.UTF8, true))
            {
                // The count comes first so the loop knows how many records follow; three items
                // make a 4 + 96 = 100 byte array.
                var count = reader.ReadInt32();

                for (var i = 0; i < count; i++)
                {
                    var contactId = new Guid(reader.ReadBytes(16));
                    // ToBinary and FromBinary keep the DateTimeKind, so UTC times stay UTC after a
                    // round trip.
                    var dueTime = DateTime.FromBinary(reader.ReadInt64());
                    var lastRequestTime = DateTime.FromBinary(reader.ReadInt64());
                    this.Items.Add(new QueueItem(contactId, dueTime, lastRequestTime));
                }
            }
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var stream = new MemoryStream();

            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(this.Items.Count);
                foreach (var item in this.Items)
                {
                    writer.Write(item.ContactSessionId.ToByteArray());
                    writer.Write(item.DueTime.ToBinary());
                    writer.Write(item.LastRequestTime.ToBinary());
                }
            }

            info.AddValue("v", stream.ToArray());
        }
    }
}

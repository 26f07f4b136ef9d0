/*
 * Holds a named attachment's bytes; the collection is a plain List, so it keeps adding order and
 * accepts duplicates and nulls, while its interface exposes only Add and enumeration.
 */
using System.Collections.Generic;

namespace Sollavo.Taxes.ElectronicFiling
{
    public interface IBinaryAttachment
    {
        string DocumentName { get; }
        byte[] Data { get; }
    }

    public class BinaryAttachment : IBinaryAttachment
    {
        public string DocumentName { get; set; }
        public byte[] Data { get; set; }
    }

    public interface IBinaryAttachmentCollection : IEnumerable<IBinaryAttachment>
    {
        void Add(IBinaryAttachment attachment);
    }

    public class BinaryAttachmentCollection : List<IBinaryAttachment>, IBinaryAttachmentCollection
    {
    }
}

/*
 * Describes an accessibility element either by a map of attributes or by a path of indexes. Each
 * constructor sets Type to match the form it was given and leaves the other form and Pointer null,
 * so callers should check Type before reading Attributes or IndexPath.
 */
using System.Collections.Generic;
using NativeMac.Native;

namespace BeldaZo.Native
{
    public class AXDescriptor
    {
        public string Id { get; set; }

        public Dictionary<AXAttribute, string> Attributes { get; set; }

        public List<int> IndexPath { get; set; }

        public DisposablePointer Pointer;

        public AXDescriptorType Type { get; set; }

        public AXDescriptor(string id, Dictionary<AXAttribute, string> attributes)
        {
            this.Id = id;
            this.Pointer = null;
            this.IndexPath = null;
            this.Type = AXDescriptorType.Attributes;
            this.Attributes = attributes;
        }

        public AXDescriptor(string id, List<int> indexPath)
        {
            this.Id = id;
            this.Pointer = null;
            this.Type = AXDescriptorType.List;
            this.Attributes = null;
            this.IndexPath = indexPath;
        }
    }
}

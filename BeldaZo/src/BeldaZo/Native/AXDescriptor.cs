/*
 * Describes one element by an identifier plus exactly one way of locating it: either a map of
 * attribute values or a list of integer indexes. Each constructor fills one of these, sets the
 * other to null and records which one applies in Type. Callers should check Type before reading
 * Attributes or IndexPath, since the unused one is null. Pointer starts null.
 */
using System;
using System.Collections.Generic;
using NativeMac.Native;

namespace BeldaZo.Native
{
    public class AXDescriptor
    {
        private String _id;
        private Dictionary<AXAttribute, String> _attributes;
        private List<Int32> _indexPath;
        public DisposablePointer Pointer;
        private AXDescriptorType _type;

        public String Id
        {
            get => this._id;
            set => this._id = value;
        }

        public Dictionary<AXAttribute, String> Attributes
        {
            get => this._attributes;
            set => this._attributes = value;
        }

        public List<Int32> IndexPath
        {
            get => this._indexPath;
            set => this._indexPath = value;
        }

        public AXDescriptorType Type
        {
            get => this._type;
            set => this._type = value;
        }

        /// <summary>
        /// Builds an attribute-based descriptor. IndexPath stays null and Type is Attributes.
        /// </summary>
        public AXDescriptor(String id, Dictionary<AXAttribute, String> attributes)
        {
            this.Id = id;
            this.Attributes = attributes;
            this.IndexPath = null;
            this.Pointer = null;
            this.Type = AXDescriptorType.Attributes;
        }

        /// <summary>
        /// Builds a path-based descriptor. Attributes stays null and Type is IndexPath.
        /// </summary>
        public AXDescriptor(String id, List<Int32> indexPath)
        {
            this.Id = id;
            this.Attributes = null;
            this.IndexPath = indexPath;
            this.Pointer = null;
            this.Type = AXDescriptorType.IndexPath;
        }
    }
}

namespace BeldaZo.Native
{
    /// <summary>
    /// The kinds of <see cref="AXDescriptor"/> under the names AXFeatures compares them by.
    /// </summary>
    public static class AXDescriptorTypes
    {
        public const AXDescriptorType AttributesType = AXDescriptorType.Attributes;

        public const AXDescriptorType IndexPathType = AXDescriptorType.IndexPath;
    }
}

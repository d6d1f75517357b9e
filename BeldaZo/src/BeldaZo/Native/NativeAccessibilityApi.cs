/*
 * Integer enums for accessibility attributes and descriptor kinds, numbered from zero in
 * declaration order.
 */
namespace BeldaZo.Native
{
    using System;

    public enum AXDescriptorType : int
    {

        Attribute,
        Ind,
        Attributes = Attribute,
        IndexPath = Ind
    }

    public enum AXAttribute : int
    {

        AXTitle,
        AXIdentifier,
        AXParentDescription,
        AXDescription,
        AXRoleDescription,
        AXRole,
        AXHelp,
        AXValue,
        AXParent,
        /// <summary>
        /// These aliases share values with AXValue, AXDescription and AXParent, so comparing either
        /// name gives equal results.
        /// </summary>
        kAXValueAttribute = AXValue,
        kAXDescriptionAttribute = AXDescription,
        kAXParentAttribute = AXParent
    }
}

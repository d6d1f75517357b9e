/*
 * Carries the element type and name of a profile layout change to event handlers; both are set
 * once in the constructor and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class ApplicationProfileLayoutModifiedEventArgs : EventArgs
    {
        private readonly Object _elementType;

        public Object ElementType => _elementType;

        private readonly String _elementName;

        public String ElementName => _elementName;

        public ApplicationProfileLayoutModifiedEventArgs(Object elementType, String elementName)
        {
            _elementType = elementType;
            _elementName = elementName;
        }
    }
}

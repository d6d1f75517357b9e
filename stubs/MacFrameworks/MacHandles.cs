// Stand-in for the Objective-C runtime's and Core Foundation's object references: every object of the
// framework stand-ins gets a handle (what native code passes around as id / CFTypeRef), and a handle
// leads back to its object.
namespace MacFrameworks
{
    using System;
    using System.Collections.Generic;

    public static class MacHandles
    {
        private static readonly Dictionary<IntPtr, Object> _objects = new Dictionary<IntPtr, Object>();

        private static readonly Dictionary<Object, IntPtr> _handles = new Dictionary<Object, IntPtr>(ReferenceEqualityComparer.Instance);

        private static Int64 _next = 0x10000;

        public static IntPtr GetHandle(Object obj)
        {
            if (obj == null)
            {
                return IntPtr.Zero;
            }

            lock (_objects)
            {
                if (!_handles.TryGetValue(obj, out var handle))
                {
                    _next += 0x10;
                    handle = new IntPtr(_next);
                    _handles[obj] = handle;
                    _objects[handle] = obj;
                }

                return handle;
            }
        }

        public static Object Get(IntPtr handle)
        {
            lock (_objects)
            {
                return _objects.TryGetValue(handle, out var obj) ? obj : null;
            }
        }

        public static T Get<T>(IntPtr handle) where T : class => Get(handle) as T;
    }
}

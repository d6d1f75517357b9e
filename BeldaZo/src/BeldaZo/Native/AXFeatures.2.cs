namespace BeldaZo.Native {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using AppKit;
    using CoreFoundation;
    using CoreGraphics;
    using Foundation;
    using Zalbevan;
    using NativeMac.Native;

    public class AXFeatures {
        // Naming convention is that names should match Apple's.

        private enum AXError {
            kAXErrorAPIDisabled = -25211,
            kAXErrorActionUnsupported = -25206,
            kAXErrorAttributeUnsupported = -25205,
            kAXErrorCannotComplete = -25204,
            kAXErrorFailure = -25200,
            kAXErrorIllegalArgument = -25201,
            kAXErrorInvalidUIElement = -25202,
            kAXErrorInvalidUIElementObserver = -25203,
            kAXErrorNoValue = -25212,
            kAXErrorNotEnoughPrecision = -25214,
            kAXErrorNotImplemented = -25208,
            kAXErrorNotificationAlreadyRegistered = -25209,
            kAXErrorNotificationNotRegistered = -25210,
            kAXErrorNotificationUnsupported = -25207,
            kAXErrorParameterizedAttributeUnsupported = -25213,
            kAXErrorSuccess = 0,
            kAXErrorUknown = -50,
            /// <summary>
            /// This is a local code, not one the accessibility API returns. It marks an attribute
            /// that exists but reports itself as not settable.
            /// </summary>
            ValueNotSettable = -1
        }

        private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";

        [DllImport(ApplicationServices, EntryPoint = "AXAPIEnabled")]
        private static extern Boolean AXAPIEnabled();

        [DllImport(ApplicationServices, EntryPoint = "AXIsProcessTrusted")]
        private static extern Boolean AXIsProcessTrusted();

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementCreateApplication")]
        private static extern IntPtr AXUIElementCreateApplication(Int32 owningApplicationPID);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementCopyAttributeValue")]
        private static extern AXError AXUIElementCopyAttributeValue(IntPtr element, IntPtr attribute, ref IntPtr value);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementCopyActionNames")]
        private static extern AXError AXUIElementCopyActionNames(IntPtr uiElement, ref IntPtr names);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementCopyAttributeValues")]
        private static extern AXError AXUIElementCopyAttributeValues(IntPtr element, IntPtr attribute, int index, int maxValues, ref IntPtr values);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementCopyAttributeNames")]
        private static extern AXError AXUIElementCopyAttributeNames(IntPtr element, ref IntPtr names);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementPerformAction")]
        private static extern AXError AXUIElementPerformAction(IntPtr element, IntPtr action);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementSetAttributeValue")]
        private static extern AXError AXUIElementSetAttributeValue(IntPtr element, IntPtr attribute, IntPtr value);

        [DllImport(ApplicationServices, EntryPoint = "AXUIElementIsAttributeSettable")]
        private static extern AXError AXUIElementIsAttributeSettable(IntPtr element, IntPtr attribute, ref Boolean settable);

        [DllImport(ApplicationServices, EntryPoint = "AXValueCreate")]
        private static extern IntPtr AXValueCreate(Int32 p, ref Boolean value);

        [DllImport(ApplicationServices, EntryPoint = "AXValueGetValue")]
        private static extern IntPtr AXValueGetValue(IntPtr value, Int32 r, ref Boolean boolp);

        [DllImport(ApplicationServices, EntryPoint = "AXValueCreate")]
        private static extern IntPtr AXValueCreate(Int32 p, ref CGRect value);

        [DllImport(ApplicationServices, EntryPoint = "AXValueGetValue")]
        private static extern IntPtr AXValueGetValue(IntPtr value, Int32 r, ref CGRect boolp);

        [DllImport(ApplicationServices, EntryPoint = "AXValueGetValue")]
        private static extern IntPtr AXValueGetValue(IntPtr value, Int32 r, ref CGPoint boolp);

        [DllImport(ApplicationServices, EntryPoint = "AXValueCreate")]
        private static extern IntPtr AXValueCreate(Int32 p, ref CGPoint value);

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Versions/A/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CFArrayGetValueAtIndex")]
        private static extern IntPtr CFArrayGetValueAtIndex(IntPtr handle, Int32 p);

        [DllImport(ApplicationServices, EntryPoint = "AXValueGetType")]
        private static extern IntPtr AXValueGetType(IntPtr value);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFGetTypeID")]
        private static extern IntPtr GetTypeID(IntPtr cf);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        public static extern void CFRelease(IntPtr cf);

        public Boolean Enabled {
            get {
                // Both checks must pass: the accessibility API must be on and this process must be
                // trusted. AXIsProcessTrusted is only called when the API is on.
                return AXAPIEnabled() ? AXIsProcessTrusted() : false;
            }
        }

        public enum AXAction {
            AXCancel,
            AXPress,
            AXIncrease,
            AXDecrease,
            AXConfirm,
            AXShowMenu
        }

        private enum AXValueType {
            String = 0,
            CGSize = 1,
            CFRange = 2,
            CGPoint = 3,
            Boolean = 4,
            Number = 5,
            unknown = 6
        }

        private Int32 atPID;

        private readonly Dictionary<String, AXDescriptor> ids;

        private DisposablePointer rootPtr;

        public Int32 PID { get => this.atPID; set => this.atPID = value; }

        public DisposablePointer RootPtr { get => this.rootPtr; set => this.rootPtr = value; }

        private readonly Object _controlModeChangedLock = new Object();

        /// <summary>
        /// Descriptor Ids must be unique. Dictionary.Add throws ArgumentException on a duplicate
        /// Id, so one repeated Id fails the whole construction.
        /// </summary>
        public AXFeatures(Int32 pid, List<AXDescriptor> descs) {
            this.RootPtr = new DisposablePointer(IntPtr.Zero);
            this.PID = pid;
            this.ids = new Dictionary<String, AXDescriptor>();

            foreach (var desc in descs) {
                this.ids.Add(desc.Id, desc);
            }
        }

        /// <summary>
        /// This always replaces RootPtr. When access is not enabled it becomes a zero pointer and
        /// the method returns false. Otherwise it is the application element for PID, narrowed by
        /// indexPath when one is given.
        /// </summary>
        public Boolean SetRootPtr(List<Int32> indexPath = null) {
            if (!this.Enabled) {
                Tracer.Error("Not enabled!");
                this.RootPtr = new DisposablePointer(IntPtr.Zero);
                return false;
            }

            this.RootPtr = new DisposablePointer(AXUIElementCreateApplication(this.PID));

            if (indexPath != null) {
                // RootPtr is overwritten by the search result. If the path does not resolve,
                // RootPtr holds a zero pointer but the method still returns true.
                this.RootPtr = this.FindElementPointer(this.RootPtr, new AXDescriptor("", indexPath));
            }

            return true;
        }

        /// <summary>
        /// This builds a fresh application element on each call and leaves RootPtr unchanged. It
        /// returns null rather than a zero pointer when access is disabled.
        /// </summary>
        public DisposablePointer ReturnRootPtr() {
            if (this.Enabled) {
                return new DisposablePointer(AXUIElementCreateApplication(this.PID));
            }

            Tracer.Error("Not enabled!");
            return null;
        }

        /// <summary>
        /// The element is resolved lazily and cached on the descriptor. A failed set clears the
        /// cache, so the next call resolves the element again from a new root.
        /// </summary>
        public Boolean SetValue(String id, String value, Boolean isValue) {
            try {
                if (this.ids.TryGetValue(id, out var descriptor)) {
                    // The lock covers only the check-and-resolve step, so two callers do not
                    // resolve the same descriptor at once. The set below runs outside the lock.
                    lock (this._controlModeChangedLock) {
                        if (descriptor.Pointer == null) {
                            this.SetRootPtr();
                            descriptor.Pointer = this.FindElementPointer(this.RootPtr, descriptor);
                        }
                    }

                    if (this.SetAttributeValue(descriptor.Pointer.Ptr, value, isValue) == AXError.kAXErrorSuccess) {
                        return true;
                    }
                    else {
                        // Clearing the pointer makes the next SetValue or GetValue search the
                        // element tree again. This covers a control that has gone away or been
                        // rebuilt.
                        descriptor.Pointer = null;
                        Tracer.Error("Not found: " + id);
                    }
                }
                else {
                    Tracer.Error("Not found: " + id);
                }

                return false;
            }
            catch (Exception exc) {
                Tracer.Error("Set failed: " + id, exc);
                return false;
            }
        }

        public Boolean TryGetValueFromPtr(IntPtr ptr, Boolean isValue, out String value) {
            value = "";
            // isValue picks the attribute: true reads AXValue, false reads AXTitle. SetValue and
            // GetValue use the same rule.
            var attributeName = isValue ? "AXValue" : "AXTitle";

            if (this.GetAttributePtr(ptr, attributeName, out var valuePtr) == AXError.kAXErrorSuccess) {
                // Only CFString values are returned. A number or other typed value makes this
                // return false even though the attribute exists.
                if (this.GetType(valuePtr) == AXValueType.String) {
                    if (this.GetStringAttribute(ptr, attributeName, out var val) == AXError.kAXErrorSuccess) {
                        value = val;
                        return true;
                    }
                }
            } else {
                return false;
            }

            return false;
        }

        public Boolean GetValue(String id, out String value, Boolean isValue) {
            value = "";

            try {
                if (this.ids.TryGetValue(id, out var descriptor)) {
                    var attributeName = isValue ? "AXValue" : "AXTitle";

                    // This is the same lazy resolve as in SetValue, under the same lock.
                    lock(_controlModeChangedLock) {
                        if (descriptor.Pointer == null) {
                            this.SetRootPtr();
                            descriptor.Pointer = this.FindElementPointer(this.RootPtr, descriptor);
                        }
                    }

                    if (descriptor.Pointer != null) {
                        // The cached pointer is dropped only when the attribute copy fails. A
                        // value that is present but not a string keeps the cache and returns
                        // false.
                        if (this.GetAttributePtr(descriptor.Pointer.Ptr, attributeName, out var valuePtr) == AXError.kAXErrorSuccess) {
                            if (this.GetType(valuePtr) == AXValueType.String) {
                                if (this.GetStringAttribute(descriptor.Pointer.Ptr, attributeName, out var val) == AXError.kAXErrorSuccess) {
                                    value = val;
                                    return true;
                                }
                            }
                        }
                        else {
                            descriptor.Pointer = null;
                            Tracer.Error("Could not retrieve value");
                        }
                    }
                    else {
                        Tracer.Error("Could not retrieve value");
                    }

                    return false;
                }
                else {
                    Tracer.Error("Not found: " + id);
                }

                return false;
            }
            catch (Exception exc) {
                Tracer.Error("Could not retrieve value", exc);
                return false;
            }
        }

        private AXError PerformAction(IntPtr element, AXAction action) {
            try {
                // The enum member name is sent as the action name, so AXAction members must be
                // spelled exactly as the accessibility action names.
                var cfAction = new CFString(action.ToString());

                return AXUIElementPerformAction(element, cfAction.Handle);
            }
            catch (Exception exc) {
                Tracer.Error("Could not perform action", exc);
                // -50 is the catch-all result for any managed exception in these wrappers.
                return AXError.kAXErrorUknown;
            }
        }

        public Boolean SetAttributeValue(DisposablePointer axUIElementPtr, String value, Boolean isValue) {
            return this.SetAttributeValue(axUIElementPtr.Ptr, value, isValue) == AXError.kAXErrorSuccess;
        }

        public Boolean SetFocus(DisposablePointer axUIElementPtr, Boolean focused) {
            return this.SetFocus(axUIElementPtr.Ptr, focused) == AXError.kAXErrorSuccess;
        }

        private AXError SetFocus(IntPtr element, Boolean focus) {
            AXError res;
            try {
                var attrName = "AXFocused";

                var canSetFocus = false;
                // Settability is checked before writing. Focus is written only when this call
                // succeeds and reports true.
                res = AXUIElementIsAttributeSettable(element, new CFString(attrName).Handle, ref canSetFocus);
                if (res == AXError.kAXErrorSuccess && canSetFocus) {
                    // The focus flag is passed as an NSNumber boolean.
                    res = AXUIElementSetAttributeValue(element, new CFString(attrName).Handle, new NSNumber(focus).Handle);
                    if (res == AXError.kAXErrorSuccess) {
                        Tracer.Trace("Couldn't set focus");
                    }
                }
            }
            catch (Exception exc) {
                Tracer.Error("Failed to set focus", exc);
                res = AXError.kAXErrorUknown;
            }
            return res;
        }

        private AXError SetAttributeValue(IntPtr element, String value, Boolean isValue) {
            AXError res;
            try {
                var isSet = false;
                var attrName = isValue ? "AXValue" : "AXTitle";

                res = AXUIElementIsAttributeSettable(element, new CFString(attrName).Handle, ref isSet);
                // If the settability query itself fails, its error code is the result and nothing
                // is written.
                if (res == AXError.kAXErrorSuccess) {
                    if (!isSet) {
                        return AXError.ValueNotSettable;
                    }

                    // The value is always written as a CFString, for both AXValue and AXTitle.
                    res = AXUIElementSetAttributeValue(element, new CFString(attrName).Handle, new CFString(value).Handle);
                    if (res == AXError.kAXErrorSuccess) {
                        Tracer.Trace("Couldn't set " + value);

                        // After an AXValue write, AXConfirm is performed so the target application
                        // takes the new value. The method then returns the confirm result, so an
                        // element without AXConfirm reports an error even though the write
                        // succeeded. Title writes are not confirmed.
                        if (isValue) {
                            res = this.PerformAction(element, AXAction.AXConfirm);
                            if (res == AXError.kAXErrorSuccess) {
                                Tracer.Trace("Pressed");
                            }
                        }
                    }
                }

                if (res != AXError.kAXErrorSuccess) {
                    Tracer.Error("Error setting " + res.ToString() + " ");
                }
            }
            catch (Exception exc) {
                Tracer.Error("Set failed", exc);
                res = AXError.kAXErrorUknown;
            }
            return res;
        }

        public void PrintActions(IntPtr axUIElementPtr) {
            var namesPointer = IntPtr.Zero;

            var res1 = AXUIElementCopyActionNames(axUIElementPtr, ref namesPointer);

            var names = NSArray.ArrayFromHandle<NSObject>(namesPointer);

            var valueRef = IntPtr.Zero;
            var descRef = IntPtr.Zero;

            // resDesc pairs with valueRef (AXValue) and resValue pairs with descRef
            // (AXDescription). The printout is "value: description".
            var resDesc = AXUIElementCopyAttributeValue(axUIElementPtr, new CFString("AXValue").Handle, ref valueRef);
            var resValue = AXUIElementCopyAttributeValue(axUIElementPtr, new CFString("AXDescription").Handle, ref descRef);

            NSObject valueObj = null;
            NSObject descObj = null;

            if (resDesc == AXError.kAXErrorSuccess && valueRef != IntPtr.Zero) {
                valueObj = new NSObject();
                valueObj.Handle = valueRef;
            }

            if (resValue == AXError.kAXErrorSuccess && descRef != IntPtr.Zero) {
                descObj = new NSObject();
                descObj.Handle = descRef;
            }

            var desc = descObj?.Description ?? "unknown";
            var value = valueObj?.Description ?? "unknown";
            Console.WriteLine($"{value}: {desc}");

            foreach (var element in names) {
                Console.WriteLine(element.Description);
            }

            Console.WriteLine("===========");
        }

        /// <summary>
        /// Descriptors built by attribute values use a recursive search below the root. All other
        /// descriptors are treated as child-index paths.
        /// </summary>
        public DisposablePointer FindElementPointer(DisposablePointer rootPointer, AXDescriptor descriptor, String parentDescription = "") {
            var rootPtr = rootPointer.Ptr;

            if (descriptor.Type == AXDescriptor.BuildType.AttributeValue) {
                return this.FindElementPointerByAttribures(rootPtr, descriptor.Attributes, parentDescription);
            }

            return this.FindElementPointerByIndexPath(rootPtr, descriptor.IndexPath);
        }

        public void PrintChildren(IntPtr rootPtr) {
            var ptr = rootPtr;
            var childrenRef = IntPtr.Zero;

            // At most 33 children are copied, indices 0 to 32. Children past that are never
            // printed or searched.
            if (AXUIElementCopyAttributeValues(ptr, new CFString("AXChildren").Handle, 0, 33, ref childrenRef) != AXError.kAXErrorSuccess) {
                return;
            }

            var kidsArray = NSArray.ArrayFromHandle<NSObject>(childrenRef);
            if (kidsArray != null) {
                Console.WriteLine("kids: " + kidsArray.Length.ToString());

                var kids = kidsArray;

                var count = 0;
                for (var i = 0; i < kids.Length; i++) {
                    var objc = kids[i];
                    Console.WriteLine("No " + count.ToString());

                    // The raw CFArray entry is used here instead of the NSObject wrapper, because
                    // the native accessibility calls take the element reference itself.
                    ptr = CFArrayGetValueAtIndex(childrenRef, count);
                    this.PrintAttributes(ptr);
                    count++;
                }
            }
        }

        public List<List<String>> GetChildrenAtributes(IntPtr rootPtr, List<String> attributes) {
            var ptr = rootPtr;
            List<List<String>> attrs = new List<List<String>>();
            var childrenRef = IntPtr.Zero;

            if (AXUIElementCopyAttributeValues(ptr, new CFString("AXChildren").Handle, 0, 33, ref childrenRef) != AXError.kAXErrorSuccess) {
                return attrs;
            }

            var kidsArray = NSArray.ArrayFromHandle<NSObject>(childrenRef);
            if (kidsArray != null) {
                var kids = kidsArray;

                for (var i = 0; i < kids.Length; i++) {
                    var objc = kids[i];
                    ptr = CFArrayGetValueAtIndex(childrenRef, i);

                    attrs.Add(this.GetAttributes(ptr, attributes));
                }
            }

            return attrs;
        }

        /// <summary>
        /// Each index steps one level down from the current element. For example, [0, 2] gives the
        /// third child of the first child of rootPtr. An index of 33 or more is always out of range
        /// because only 33 children are copied.
        /// </summary>
        public DisposablePointer FindElementPointerByIndexPath(IntPtr rootPtr, List<Int32> indexPath) {
            var childrenRef = IntPtr.Zero;
            var ptr = rootPtr;

            foreach (var i in indexPath) {
                if (AXUIElementCopyAttributeValues(ptr, new CFString("AXChildren").Handle, 0, 33, ref childrenRef) != AXError.kAXErrorSuccess) {
                    // Failing to copy children at any level gives an empty pointer, the same as an
                    // unresolved path.
                    return new DisposablePointer(); ;
                }

                NSObject[] kids = null;

                // If the copy succeeds but yields no array, this level is skipped and ptr stays on
                // the current element.
                if (childrenRef != IntPtr.Zero) {
                    kids = NSArray.ArrayFromHandle<NSObject>(childrenRef);
                }

                if (kids != null) {
                    // An index past the end stops the walk with a zero pointer. It does not fall
                    // back to the last child.
                    if (i >= kids.Length) {
                        ptr = IntPtr.Zero;
                        break;
                    }

                    ptr = CFArrayGetValueAtIndex(childrenRef, i);
                }
            }

            return new DisposablePointer(ptr);
        }

        /// <summary>
        /// This is a depth-first search in child order, and the first match wins. parentDesc is the
        /// AXDescription of the element whose children are being scanned. It is "" at the top
        /// level.
        /// </summary>
        private DisposablePointer FindElementPointerByAttribures(IntPtr rootPtr, Dictionary<AXAttribute, String> attributes, String parentDesc) {
            var childrenRef = IntPtr.Zero;

            if (AXUIElementCopyAttributeValues(rootPtr, new CFString("AXChildren").Handle, 0, 33, ref childrenRef) != AXError.kAXErrorSuccess) {
                return new DisposablePointer();;
            }

            var kidsArray = NSArray.ArrayFromHandle<NSObject>(childrenRef);
            if (kidsArray != null) {
                var kids = kidsArray;

                var count = 0;
                for (var i = 0; i < kids.Length; i++) {
                    var objc = kids[i];

                    var ptr = CFArrayGetValueAtIndex(childrenRef, count);

                    // A child that matches its own attributes counts only when
                    // AXParentDescription, if given, equals the description of its parent.
                    // Otherwise the search still goes on into that child's subtree.
                    if (this.CheckAttributes(ptr, attributes, out var newParentDesc)) {
                        if (attributes.TryGetValue(AXAttribute.AXParentDescription, out var desc)) {
                            if (desc == parentDesc) {
                                return new DisposablePointer(ptr); ;
                            }
                        }
                        else {
                            return new DisposablePointer(ptr);
                        }
                    }

                    // newParentDesc is this child's AXDescription as read by CheckAttributes. It
                    // becomes the parent description for the child's own children.
                    var tmp = this.FindElementPointerByAttribures(ptr, attributes, newParentDesc);

                    if (tmp.Ptr != IntPtr.Zero) {
                        return tmp;
                    }

                    count++;
                }
            }

            return new DisposablePointer();
        }

        /// <summary>
        /// Attribute names are compared by their enum names, and values are compared
        /// case-insensitively. AXParentDescription is skipped here and checked by the caller. An
        /// empty set, or one holding only AXParentDescription, returns false because found is never
        /// set.
        /// </summary>
        private Boolean CheckAttributes(IntPtr rootPtr, Dictionary<AXAttribute, String> attributes, out String desc) {
            desc = "";

            try {
                var names = IntPtr.Zero;
                var err = AXUIElementCopyAttributeNames(rootPtr, ref names);
                if (err == AXError.kAXErrorSuccess) {
                    var sa = NSArray.ArrayFromHandle<NSObject>(names);
                    var found = false;

                    if (sa != null) {
                        foreach (var kv in attributes) {
                            if (kv.Key.ToString() == AXAttribute.AXParentDescription.ToString()) {
                                continue;
                            }

                            for (var i = 0; i < sa.Length; i++) {
                                var el = sa[i];

                                // The element's AXDescription is picked up while scanning. It is
                                // set only when at least one non-parent attribute is being
                                // checked.
                                if (el.Description == AXAttribute.AXDescription.ToString()) {
                                    if (this.GetStringAttribute(rootPtr, el.Description, out var val) == AXError.kAXErrorSuccess) {
                                        desc = val;
                                    }
                                }

                                if (kv.Key.ToString() != el.Description) {
                                    continue;
                                }

                                if (this.GetStringAttribute(rootPtr, el.Description, out var val2) == AXError.kAXErrorSuccess) {
                                    if (val2.ToLower() == kv.Value.ToLower()) {
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            // The method returns false as soon as an attribute's scan ends without
                            // found having been set.
                            if (found == false) {
                                return false;
                            }
                        }

                        return found;
                    }
                    else {
                        Tracer.Trace("No array");

                        return false;
                    }
                }
                else {
                    Tracer.Error("Err: " + err.ToString() + " doesn't match ");
                    return false;
                }
            }
            catch (Exception exc) {
                Tracer.Error("Bad attribute plist", exc);

                return false;
            }
        }

        /// <summary>
        /// The result follows the element's own attribute order, not the order of attributeNames.
        /// Requested names the element lacks are simply absent.
        /// </summary>
        public List<String> GetAttributes(IntPtr axUIElementPtr, List<String> attributeNames) {
            var names = IntPtr.Zero;
            NSObject[] sa = null;
            List<String> list = new List<String>();

            AXUIElementCopyAttributeNames(axUIElementPtr, ref names);
            sa = NSArray.ArrayFromHandle<NSObject>(names);

            if (sa != null) {
                for (var i = 0; i < sa.Length; i++) {
                    var el = sa[i];

                    var ptr = IntPtr.Zero;
                    this.GetAttributePtr(axUIElementPtr, el.Description, out ptr);

                    var at = this.GetType(ptr);
                    var typeDesc = IntPtr.Zero;
                    if (ptr != IntPtr.Zero) {
                        typeDesc = GetTypeID(ptr);
                        typeDesc.ToString();
                    }

                    if (attributeNames.Contains(el.Description)) {

                        switch (el.Description) {
                            // These attributes add an entry only when their value is a string.
                            // Otherwise they add nothing, so the list can be shorter than the
                            // number of matched names.
                            case "AXPosition":
                            case "AXPreviousLineAtIndexParameterized":
                            case "AXFocusableAncestor":
                            case "AXSize":
                            case "AXNextLineAtIndexParameterized":
                            case "AXFrame":
                            case "AXVisibleCharacterRange":
                            case "AXLinkUIElements":
                            case "AXSharedCharacterRange": {
                                    if (at == AXValueType.String) {
                                        this.GetStringAttribute(axUIElementPtr, el.Description, out var val);
                                        list.Add(val);
                                    }
                                } continue;
                        }
                        // Every other requested attribute adds its string value, or a "" placeholder
                        // that keeps its position when the value is not a string.
                        var strVal = "";
                        if (at == AXValueType.String) {
                            this.GetStringAttribute(axUIElementPtr, el.Description, out strVal);
                        }
                        list.Add(strVal ?? "");
                    }
                }
            }
            return list;
        }

        public void PrintAttributes(IntPtr axUIElementPtr) {
            var names = IntPtr.Zero;

            AXUIElementCopyAttributeNames(axUIElementPtr, ref names);

            var sa = NSArray.ArrayFromHandle<NSObject>(names);

            if (sa != null) {
                foreach (var el in sa) {
                    this.GetAttributePtr(axUIElementPtr, el.Description, out var ptr);
                    var attributeType = this.GetType(ptr);

                    // The CoreFoundation type id is printed as a raw number. A missing value
                    // prints "unknown".
                    var typeDesc = ptr == IntPtr.Zero ? "unknown" : GetTypeID(ptr).ToString();
                    var value = false;

                    switch (el.Description) {
                        // Child-list attributes are skipped so that the dump stays one element
                        // deep.
                        case "AXChildrenInNavigationOrder":
                        case "AXSelectedChildren":
                        case "AXVisibleChildren":
                        case "AXChildren":
                        case "AXContents":
                            continue;
                        case "AXFrame":
                        case "AXPosition":
                        case "AXPreviousLineAtIndexParameterized":
                        case "AXFocusableAncestor":
                        case "AXSize":
                        case "AXNextLineAtIndexParameterized":
                        case "AXVisibleCharacterRange":
                        case "AXLinkUIElements":
                        case "AXSharedCharacterRange": {
                                if (attributeType == AXValueType.String) {
                                    this.GetStringAttribute(axUIElementPtr, el.Description, out var s);
                                    Console.WriteLine($"{el.Description} = {s}, {attributeType}\n{typeDesc}");
                                }
                                else {
                                    Console.WriteLine($"{el.Description}: {attributeType}\n{typeDesc}");
                                }
                            } break;
                        case "AXPlaceholderValue":
                        case "AXSharedTextUIElements":
                        case "AXEnabled":
                        case "AXRequired":
                        case "AXMinValueIndicator":
                        case "AXPopupValue":
                        case "AXMaxValueIndicator":
                        case "AXHasPopup":
                        case "AXMinutesIndicator":
                        case "AXDisclosing":
                        case "AXDetailsUIElements": {
                                // The read value is printed even when the read fails, in which
                                // case it stays false.
                                this.GetBoolAttribute(axUIElementPtr, el.Description, out value);
                                Console.WriteLine($"{el.Description} = {value}, {attributeType}\n{typeDesc}");
                            } break;
                        default: {
                                Console.WriteLine($"{el.Description}: {attributeType}\n{typeDesc}");
                            } break;
                    }
                }

                Console.WriteLine("===========");
            }
            else {
                Console.WriteLine("No attributes...");
            }
        }

        private AXError GetStringAttribute(IntPtr axUIElementPtr, String attributeName, out String value) {
            var attributeValueRef = IntPtr.Zero;
            value = "";
            var err = this.GetAttributePtr(axUIElementPtr, attributeName, out attributeValueRef);

            if (err == AXError.kAXErrorSuccess) {
                // This runs only on success, so a failed read leaves value as "".
                value = NSString.FromHandle(attributeValueRef);
            }

            return err;
        }

        /// <summary>
        /// A zero reference maps to unknown. Any non-null type other than a string or the three
        /// fixed ids falls through to Number, whatever its real type is.
        /// </summary>
        private AXValueType GetType(IntPtr valueRef) {
            if (valueRef != IntPtr.Zero) {
                var typeId = GetTypeID(valueRef);

                if (CFString.GetTypeID() == typeId) {
                    return AXValueType.String;
                }
                else if (52 == typeId) {
                    return AXValueType.CFRange;
                }
                else if (51 == typeId) {
                    return AXValueType.CGPoint;
                }
                else if (53 == typeId) {
                    return AXValueType.Boolean;
                }
                else {
                    return AXValueType.Number;
                }
            }
            else {
                return AXValueType.unknown;
            }
        }

        private AXError GetAttributePtr(IntPtr axUIElementPtr, String attributeName, out IntPtr value) {
            // value starts at zero, so callers see IntPtr.Zero whenever the copy fails.
            value = IntPtr.Zero;
            return AXUIElementCopyAttributeValue(axUIElementPtr, new CFString(attributeName).Handle, ref value);
        }

        private AXError GetBoolAttribute(IntPtr axUIElementPtr, String attributeName, out Boolean value) {
            var attributeValueRef = IntPtr.Zero;
            value = false;
            var err = this.GetAttributePtr(axUIElementPtr, attributeName, out attributeValueRef);

            if (err == AXError.kAXErrorSuccess) {
                // The result is read through NSValue and converted to NSNumber. A value of another
                // class leaves value as false.
                var nsValue = NSValue.ValueFromPointer(attributeValueRef);
                var number = nsValue.NonretainedObjectValue as NSNumber;
                if (number != null) {
                    value = number.BoolValue;
                }
            }

            return err;
        }
    }
}

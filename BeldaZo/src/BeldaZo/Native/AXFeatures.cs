using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Zalbevan;
using NativeMac.Native;

namespace BeldaZo.Native
{
    /// <summary>
    /// Resolves on-screen controls of the process given by PID through descriptors and reads or
    /// writes their value or description attribute. Resolved elements are cached on each descriptor
    /// and dropped when an operation on them fails.
    /// </summary>
    public class AXFeatures
    {
        /// <summary>
        /// What GetAttributes lists for the Camera Raw dialog's elements after their identifier: their
        /// children, a requested attribute that is not text, as an empty text.
        /// </summary>
        public const String StandardCameraRawIdentifierWindow = "";

#region Constants

        /// <summary>
        /// All accessibility imports bind to this framework path.
        /// </summary>
        const String HIServicesFramework = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";

#endregion

#region Data_Members
        /// <summary>
        /// pid of the application.
        /// </summary>
        private int pid;
        /// <summary>
        /// Dictionary containig ID, descriptions of fields with their AX attributes
        /// </summary>
        private readonly Dictionary<System.String, AXDescriptor> descriptors;
        /// <summary>
        /// Root pointer of the target Application.
        /// </summary>
        private DisposablePointer rootPointer;
#endregion

#region AX_Features_Partially_Wrapped

        [DllImport(HIServicesFramework)]
        private static extern bool AXAPIEnabled();

        [DllImport(HIServicesFramework)]
        private static extern bool AXIsProcessTrusted();

        /// <summary>
        ///Method for creating application as axUIElement
        /// </summary>
        /// <param name="pid">Application's pid</param>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXUIElementCreateApplication(int pid);

        #endregion

#region AX_Features_Fully_Wrapped

        /// <summary>
        /// Method for getting AX UIelement pointer.
        /// </summary>
        /// <param name="element">Root axUIelement of application</param>
        /// <param name="attribute">Attribute name of target axUIElement eg. kAXChildrenAttribute</param>
        /// <param name="value">Pointer of AXUIElement</param>
        /// <returns>AXERROR, axUIElement</returns>
        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementCopyAttributeValue(IntPtr element, IntPtr attribute,ref IntPtr value);

        /// <summary>
        /// Method for retrieving name of AXUIElement (eg AXButton, AXStaticText)
        /// </summary>
        /// <param name="element">AXUIElement</param>
        /// <param name="names">Names of the AXUIElement</param>
        /// <returns>AXERROR, name</returns>
        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementCopyActionNames(IntPtr element, ref IntPtr names);
        

        /// <summary>
        /// Method for getting multiple values of axUIElements.
        /// </summary>
        /// <param name="element">Specifyed element</param>
        /// <param name="attribute">Name of the attribute eg. kAXChildrenAttribute</param>
        /// <param name="index">Index of the first element to retrieved (0 based)</param>
        /// <param name="maxValues">Max values to return</param>
        /// <param name="values">Pointer of the AXuIElements</param>
        /// <returns>AXERROR, AXuIElements</returns>
        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementCopyAttributeValues( IntPtr element, IntPtr attribute, int index, int maxValues, ref IntPtr values);

        /// <summary>
        /// Method of retreiving the names of specified axUIElement
        /// </summary>
        /// <param name="element">Specified AXUIElement</param>
        /// <param name="names">Pointer of the names of the specified element</param>
        /// <returns>AXERROR, names</returns>

        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementCopyAttributeNames(IntPtr element, ref IntPtr names);


        /// <summary>
        /// Method of executing specific action on specified AXUIElement (eg. kAXPressAction on AXButton)
        /// </summary>
        /// <param name="element">AXUIElement to perform Action</param>
        /// <param name="action">Action to perform (eg kAXPressAction, kAXRaiseAction)</param>
        /// <returns>AXERROR</returns>
        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementPerformAction (IntPtr element, IntPtr action);

        /// <summary>
        /// Method for setting value of the specified axuielement
        /// </summary>
        /// <param name="element">Target axUIElement</param>
        /// <param name="attribute">Attribute of axUIelement where to set a value</param>
        /// <param name="value">value to set </param>
        /// <returns>AXERROR</returns>
        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementSetAttributeValue(IntPtr element, IntPtr attribute , IntPtr value);


        /// <summary>
        /// Method to examine if specified AXUIElementAttribute can be set.
        /// </summary>
        /// <param name="element">AXUIELementToExamine</param>
        /// <param name="attribute">Attribute of the AXUIElement</param>
        /// <param name="settable">true if attribute can be set</param>
        /// <returns>AXERROR</returns>
        [DllImport(HIServicesFramework)]
        private static extern AXError AXUIElementIsAttributeSettable(IntPtr element , IntPtr attribute , ref bool settable);


        /// <summary>
        /// Method for converting managet object to AXvalue reference.
        /// </summary>
        /// <param name="type">Value type</param>
        /// <param name="value">Value to convert</param>
        /// <returns>AXValue reference</returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXValueCreate(int type, ref bool value);
        

        /// <summary>
        /// Method to get the value of the specified axValueRef 
        /// </summary>
        /// <param name="axValueRef"> AXValue ref which value to get</param>
        /// <param name="type">Type of the AXValue (int)eg. kAXValueTypeCFBoolean , kAXValueTypeCGPoint </param>
        ///<param name="value">Value to be obtained</param>
        /// <returns></returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXValueGetValue(IntPtr axValueRef, int type, ref bool value);

        /// <summary>
        /// Method to convert value to AXValue reference (workaround for use of CGRect value as
        /// method attribute return to bool, not same as CreateAXValue(type, ref CGRect value)
        /// </summary>
        /// <param name="type">type of AXValue</param>
        /// <param name="value">CGRect value</param>
        /// <returns>IntPtr</returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXValueCreate( int type, ref CGRect value);


        /// <summary>
        /// Method for getting value from AXValue reference (workaround for use of CGRect value as
        /// method attribute return to bool, not same as AXValueGetValue(IntPtr,int, ref bool)
        /// </summary>
        /// <param name="type">Type of AXValue</param>
        /// <param name="value">CGRect to convert to</param>
        ///<returns>value as pointer</returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXValueGetValue( IntPtr type, int value, ref CGRect val);


        /// <summary>
        /// Method for getting value from AXValue reference (workaround for use of CGPoint value as
        /// method attribute return to bool, not same as AXValueGetValue(IntPtr,int, ref bool)
        /// </summary>
        /// <param name="type">Type of AXValue</param>
        /// <param name="value">CGPoint to convert to</param>
        ///<returns>value as pointer</returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr  AXValueGetValue(IntPtr type, int value, ref CGPoint val);

        /// <summary>
        /// Method to convert value to AXValue reference (workaround for use of CGPoint value as
        /// method attribute return to bool, not same as CreateAXValue(type, ref CGRect value)
        /// </summary>
        /// <param name="type">type of AXValue</param>
        /// <param name="value">CGPoint value</param>
        /// <returns>IntPtr</returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXValueCreate(int type, ref CGPoint value);

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Versions/A/Frameworks/CoreGraphics.framework/CoreGraphics")]
        private static extern IntPtr CFArrayGetValueAtIndex(IntPtr Array, int idx);

        /// <summary>
        /// Method to get the the type of AXValueRef
        /// </summary>
        /// <param name="axValue">AXValueRef to get the value type of</param>
        /// <returns>IntPtr that points to the CFTypeID representing  type type of AXValue</returns>
        [DllImport(HIServicesFramework)]
        private static extern IntPtr AXValueGetType(IntPtr axValue);

        /// <summary>
        /// Imported under a local name. The pointer-sized result is compared with plain integers in
        /// GetType.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFGetTypeID")]
        private static extern IntPtr GetTypeID(IntPtr ptr);

        [DllImport ("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        public extern static void CFRelease (IntPtr cf);


#endregion

#region Properties
        
        public bool Enabled 
        { 
		    get 
            {
                // Both the global API switch and trust for this process are needed. Either one
                // missing makes every lookup fail.
                if (AXAPIEnabled()) 
                {
				    return AXIsProcessTrusted();
                }
                else 
                {
				    return false;
			    }

            }
		}

        public int PID
        {
            get
            {
                return pid;
            }
            // Changing the pid does not clear pointers already cached in descriptors. They keep
            // the elements found for the earlier process, and only a failed get or set clears one.
            set
            {
                pid = value;
            }
        }

        public DisposablePointer RootPtr
        {
            get
            {
                return rootPointer;
            }
            set
            {
                rootPointer = value;
            }
        }
#endregion
        #region setters_getter

        public bool SetRootPtr(List<int> indexPath = null)
        {
            if (this.Enabled)
            {
               this.RootPtr= new DisposablePointer(AXUIElementCreateApplication(PID));
               // With a path, RootPtr ends as the element at that path, not the application, and
               // later lookups from RootPtr start there. SetValue and GetValue call this without a
               // path and reset it to the application.
               if(indexPath !=null)
               {
                    RootPtr = FindElementPointer(RootPtr , new AXDescriptor("",indexPath));

               }
               return true;
            }
            Tracer.Error("AXApi not enabled");
            // A zero wrapper rather than null, so that RootPtr.Ptr stays readable after a failure.
            RootPtr = new DisposablePointer(IntPtr.Zero);
            return false;
        }

        public DisposablePointer ReturnRootPtr()
        {
            if (this.Enabled)
            {
                // Each call creates a new application element and does not touch RootPtr.
                return new DisposablePointer(AXUIElementCreateApplication(PID));
            }
            Tracer.Error("AXApi not enabled");
            // Unlike SetRootPtr, this returns null when accessibility is off, so callers must
            // check for null.
            return null;
        }
        /// <summary>
        /// Serializes lazy element lookup across callers, since each lookup rewrites the shared
        /// RootPtr.
        /// </summary>
        readonly object semaphore = new Object();
           
        public AXFeatures(int pid,List<AXDescriptor> descs)
        {
            this.descriptors = new Dictionary<string, AXDescriptor>();
            PID = pid;
            foreach(var desc in descs)
            {
                // Dictionary.Add throws on a duplicate Id, so descriptor ids must be unique. A
                // null list throws as well.
                this.descriptors.Add(desc.Id,desc);
            }
            // The root starts as a zero wrapper, so RootPtr is never null before the first
            // SetRootPtr.
            RootPtr = new DisposablePointer(IntPtr.Zero);
        }

        #endregion

        #region public_methods

        /// <summary>
        /// Method to set values of certain AXUIelement using descriptor.
        /// </summary>
        /// <param name="id">Element ID found in descriptor file , meaning Element ID in AX Api</param>
        /// <param name="value">Value to set</param>
        /// <param name="isValue">True if attribute is value</param>
        /// <returns>true if value was set successfuly, false otherwise</returns>
        public bool SetValue(System.String id,System.String value,bool isValue)
        {
            try
            {
                AXDescriptor descriptor;
                
                if (this.descriptors.TryGetValue(id, out descriptor))
                {
                    // The lock covers only the lazy lookup and the rebuild of the shared RootPtr
                    // that it needs. The write itself runs outside the lock, so two calls for the
                    // same id can both reach the element.
                    lock (semaphore)
                    {
                        if (descriptor.Pointer == null)
                        {
                            // The result is ignored. When accessibility is off, RootPtr becomes a
                            // zero wrapper and the lookup below starts from it.
                            SetRootPtr();
                            // FindElementPointer returns a DisposablePointer, never null, even
                            // when nothing was found. A failed lookup is cached as a zero pointer
                            // until the set below fails and clears it.
                            descriptor.Pointer = FindElementPointer(RootPtr, descriptor);
                        }
                    }

                    
                    if (this.SetAttributeValue(descriptor.Pointer.Ptr,value,isValue) != AXError.kAXErrorSuccess)
                    {
                        // Clearing the cached pointer forces the next call to resolve the element
                        // again from a fresh application root, so a control that moved or was
                        // recreated is found again.
                        descriptor.Pointer = null;
                        Tracer.Error("Setting value failed on following ID = "+ id);
                        return false;
                    }
                    


                    return true;

                }
                Tracer.Error("Descriptor with the given id does not exist : " + id);
                return false;

            }
            catch (Exception ex)
            {
                Tracer.Error("Error setting value on following ID = " + id, ex);
                return false;
            }

        }

        /// <summary>
        /// Method to get the value of an AXUIElement given by its pointer.
        /// </summary>
        /// <param name="ptr">AXUIElement pointer</param>
        /// <param name="isValue">True if attribute is value</param>
        /// <param name="value">Value</param>
        /// <returns>true if value was retreived successfuly, false otherwise</returns>
        public bool TryGetValueFromPtr(IntPtr ptr, bool isValue, out System.String value)
        {
            // value is always "" when this returns false.
            value = "";
            var attribute = isValue ? AXAttribute.kAXValueAttribute.ToString() : AXAttribute.kAXDescriptionAttribute.ToString();
            var valuePtr = IntPtr.Zero;

            if (GetAttributePtr(ptr, attribute, out valuePtr) != AXError.kAXErrorSuccess)
            {
                return false;
            }

            if (GetTypeAndRelease(valuePtr) != ValueType.CFString)
            {
                return false;
            }

            // The attribute is copied a second time here. The first copy was only used for its
            // type, and a non-string value returns false before any conversion.
            if (GetStringAttribute(ptr, attribute, out var stringValue) != AXError.kAXErrorSuccess)
            {
                return false;
            }

            value = stringValue;
            return true;
        }

        /// <summary>
        /// Method to get values of certain AXUIElement. Methods gets value via descriptor using descriptor ID
        /// </summary>
        /// <param name="id">Element ID found in descriptor file , meaning Element ID in AX Api</param>
        /// <param name="value">Value</param>
        /// <param name="isValue">True if attribute is value</param>
        /// <returns>true if value was retreived successfuly, false otherwise</returns>

        public bool GetValue (System.String id, out System.String value,bool isValue )
        {
            string stringValue= null;
            value = "";

            try
            {
                if(this.descriptors.TryGetValue(id, out AXDescriptor descriptor))
                {
                    var attribute = isValue ? AXAttribute.kAXValueAttribute.ToString() : AXAttribute.kAXDescriptionAttribute.ToString();
                    lock (semaphore)
                    {
                        if (descriptor.Pointer == null)
                        {
                            SetRootPtr();
                            descriptor.Pointer = FindElementPointer(RootPtr, descriptor);
                        }
                    }
                    
                    // Reached when a previous failure cleared the pointer and the fresh lookup in
                    // this call did not set it.
                    if (descriptor.Pointer != null)
                    {
                        var ptr = IntPtr.Zero;
                        if(GetAttributePtr(descriptor.Pointer.Ptr, attribute, out ptr) != AXError.kAXErrorSuccess)
                        {
                            // Any read failure drops the cached element so that the next call
                            // searches again. A value that is present but not a string returns
                            // false and keeps the cache.
                            descriptor.Pointer = null;
                            Tracer.Error("Failed getting value string");
                            
                        } 
                        else if (GetTypeAndRelease(ptr) == ValueType.CFString) 
                        {
                            if (this.GetStringAttribute(descriptor.Pointer.Ptr, attribute, out stringValue) != AXError.kAXErrorSuccess) 
                            {
                                descriptor.Pointer = null;
                                Tracer.Error("Failed getting value string");

                            }
                            else
                            {
                                value = stringValue;
                                return true;
                            }
                        }
                    }
                    // incase FindElementPointer returns null
                    else 
                    {
                        Tracer.Error("Element pointer is null");
                    }

                    return false;

                }
                Tracer.Error("Descriptor with the given id does not exist, element id =  " + id);
                return false;

            }
            catch (Exception ex)
            {
                Tracer.Error("Error getting associated button, error(s): ", ex);
                return false;
            }
        }
        #endregion
        #region test_metods

        private AXError PerformAction(IntPtr axUIElementPtr, AXAction axAction)
        {
            try
            {
                // The action name sent is the enum member's name, so renaming an AXAction member
                // changes the action requested. The numeric values are not used.
                return AXUIElementPerformAction(axUIElementPtr, new CFString(axAction.ToString()).Handle);
            }
            catch (Exception ex)
            {
                Tracer.Error("Error setting value", ex);
                return AXError.kAXErrorFailure;
            }
        }

        /// <summary>
        /// True only when the write succeeded and, for value writes, the confirm action succeeded
        /// as well.
        /// </summary>
        public bool SetAttributeValue(DisposablePointer axUIElementPtr, String value,bool isValue) 
        {
            return SetAttributeValue(axUIElementPtr.Ptr, value,isValue) == AXError.kAXErrorSuccess;
        }

        public bool SetFocus(DisposablePointer axUIElementPtr, bool focused) 
        {
            return SetFocus(axUIElementPtr.Ptr, focused) == AXError.kAXErrorSuccess;
        }
        private AXError SetFocus(IntPtr axUIElementPtr, bool focused) 
        {
            try
            {
               
                var settable = false;
                var success = AXError.kAXErrorSuccess;
                
                var kAXFocusedAttribute = new CFString("AXFocused").Handle;

                success = AXUIElementIsAttributeSettable(axUIElementPtr, kAXFocusedAttribute, ref settable);
                       
                // The write is only tried when the focus attribute reports itself settable.
                if (success == AXError.kAXErrorSuccess && settable) 
                {
                    success = AXUIElementSetAttributeValue(axUIElementPtr, kAXFocusedAttribute, new NSNumber(1).Handle);
        
                    if(success == AXError.kAXErrorSuccess)
                    {
                        Tracer.Trace("Element focused");
                    }
                }

                return success;

            }
            catch (Exception ex)
            {
                Tracer.Error("Error getting associated button", ex);
                return AXError.kAXErrorFailure;
            }
        }

        private AXError SetAttributeValue(IntPtr axUIElementPtr, String value,bool isValue)
        {
            try
            {
                AXError success;
                
                var settable = false;
                var attributeStr = isValue ? AXAttribute.kAXValueAttribute.ToString() : AXAttribute.kAXDescriptionAttribute.ToString();
                
                var ptr =  new CFString(attributeStr).Handle;
                        
                success = AXUIElementIsAttributeSettable(axUIElementPtr, ptr, ref settable);
                
                if (success == AXError.kAXErrorSuccess)
                {
                    if (!settable)
                    {
                        // -1 comes from this method, not from the framework, and means the
                        // attribute exists but the element refuses writes.
                        return AXError.ValueNotSettable;
                    }

                    success = AXUIElementSetAttributeValue(axUIElementPtr, ptr, new CFString(value).Handle);
                    if (success == AXError.kAXErrorSuccess)
                    {
                            Tracer.Trace("Value was set to : "+ value);

                            if (isValue)
                            {
                                // After a value is set, AXConfirm is sent, and its result replaces
                                // the set result. A value that was written but not confirmed is
                                // therefore reported as a failure, which makes SetValue drop the
                                // cached element. Description writes skip the confirm.
                                success = PerformAction(axUIElementPtr, AXAction.AXConfirm);
                                if (success == AXError.kAXErrorSuccess)
                                {
                                    Tracer.Trace("Confirm action performed");
                                }
                            }
                    }
                }

                if(success != AXError.kAXErrorSuccess)
                {
                        Tracer.Error("Error setting value, error = " + success.ToString() );
                }

                return success;

            }
            catch (Exception ex)
            {
                Tracer.Error("Error setting value for attribute", ex);
                return AXError.kAXErrorFailure;
            }
        }


        #endregion

#region Print_Stuff

        public void PrintActions(IntPtr axUIElementPtr)
        {
            IntPtr names = IntPtr.Zero;
            AXUIElementCopyActionNames(axUIElementPtr, ref names);

            var actionList = Foundation.NSArray.ArrayFromHandle<NSObject>(names);
            IntPtr titlePtr = IntPtr.Zero;
            IntPtr descriptionPtr = IntPtr.Zero;
            AXError titleError = AXUIElementCopyAttributeValue(axUIElementPtr, new CFString("AXTitle").Handle, ref titlePtr);
            AXError descriptionError = AXUIElementCopyAttributeValue(axUIElementPtr, new CFString("AXDescription").Handle, ref descriptionPtr);

            NSObject title = null;
            NSObject description = null;

            // Each attribute is printed only when its copy succeeded with a non-zero value.
            // Otherwise that part prints empty.
            if (titleError == AXError.kAXErrorSuccess && titlePtr != IntPtr.Zero)
            {
                title = new NSObject();
                title.Handle = titlePtr;
            }
            if (descriptionError == AXError.kAXErrorSuccess && descriptionPtr != IntPtr.Zero)
            {
                description = new NSObject();
                description.Handle = descriptionPtr;
            }
            
            
            Console.WriteLine("AXTitle : " + title?.Description + " AXDescription:" + description?.Description);
            foreach (var element in actionList)
            {
                Console.WriteLine(element.Description);
            }
            Console.WriteLine("");
        }
       
        public DisposablePointer FindElementPointer(DisposablePointer rootPointer,AXDescriptor descriptor , String parentDescription = "")
        {
            var pointer = rootPointer.Ptr;
            DisposablePointer returnPointer;
            // Attribute descriptors search the whole subtree. All other descriptor types walk the
            // index path, and parentDescription only matters for the attribute search.
            if(descriptor.Type == AXDescriptorTypes.AttributesType)
            {
                returnPointer = FindElementPointerByAttribures(pointer,descriptor.Attributes,parentDescription);
            }
            else
            {
                returnPointer = FindElementPointerByIndexPath(pointer, descriptor.IndexPath);
                
            }
            return returnPointer;
        }

        public void PrintChildren(IntPtr rootPtr)
        {
            IntPtr absoluteParentPtr = IntPtr.Zero;
            
            CFString children = new CFString("AXChildren");
            AXError success;
            IntPtr childPtr = IntPtr.Zero;
            
            absoluteParentPtr = rootPtr;
            // Only the first 33 children are listed.
            success = AXUIElementCopyAttributeValues(absoluteParentPtr, children.Handle, 0, 33, ref childPtr);

            
            if (success != AXError.kAXErrorSuccess)
            {
                return ;
            }

            var arr = Foundation.NSArray.ArrayFromHandle<NSObject>(childPtr);

            if(arr ==null)
            {
                return ;
            }

            Console.WriteLine("Array lenght : " + arr.Length.ToString() );
            
            for (int i = 0; i < arr.Length; i++)
            {
                Console.WriteLine("Printing element of i = " + i.ToString());
                // Children are read again from the native array by index. The managed array is
                // only used for its length.
                absoluteParentPtr = CFArrayGetValueAtIndex(childPtr, i);
                PrintAttributes(absoluteParentPtr);
            }
            return ;
        }
        
        public List<List<string>> GetChildrenAtributes(IntPtr rootPtr , List<string> attributes)
        {
            IntPtr absoluteParentPtr = IntPtr.Zero;
            var retList = new List<List<string>>();

            CFString children = new CFString("AXChildren");
            AXError success;
            IntPtr childPtr = IntPtr.Zero;

            absoluteParentPtr = rootPtr;
            success = AXUIElementCopyAttributeValues(absoluteParentPtr, children.Handle, 0, 33, ref childPtr);
            
            
            if (success != AXError.kAXErrorSuccess)
            {
                return retList;
            }

            var arr = Foundation.NSArray.ArrayFromHandle<NSObject>(childPtr);

            if (arr == null)
            {
                return retList;
            }

            
            for (int i = 0; i < arr.Length; i++)
            {
                absoluteParentPtr = CFArrayGetValueAtIndex(childPtr, i);
                // One inner list per child, in child order, for at most 33 children.
                retList.Add(GetAttributes(absoluteParentPtr , attributes));
            }
            return retList;
        }

        public DisposablePointer FindElementPointerByIndexPath(IntPtr rootPtr, List<Int32> indexPath)
        {
            IntPtr absoluteParentPtr = IntPtr.Zero;
            CFString children = new CFString("AXChildren");

            AXError success;
            IntPtr childPtr=IntPtr.Zero;

            absoluteParentPtr = rootPtr;
            // An empty path runs no step and returns the root element itself.
            foreach (var index in indexPath)
            {
                // At most 33 children are fetched per level. For index 40, arr.Length is at most
                // 33, so the walk ends with a zero pointer. Example: path [0, 2] goes root ->
                // child 0 -> its child 2.
                success = AXUIElementCopyAttributeValues(absoluteParentPtr, children.Handle, 0, 33, ref childPtr);
            
                if (success != AXError.kAXErrorSuccess)
                {
                    // An AX failure at any depth returns a zero-wrapped pointer, not null, so
                    // callers must test Ptr rather than null.
                    return new DisposablePointer();
                }

                var arr = Foundation.NSArray.ArrayFromHandle<NSObject>(childPtr);

                // A null array uses up this index without moving, so the remaining indices apply
                // to the same parent.
                if (arr == null)
                {
                    continue;
                }

                if (index >= arr.Length)
                {
                    absoluteParentPtr = IntPtr.Zero;
                    break;
                }
                absoluteParentPtr = CFArrayGetValueAtIndex(childPtr, index);
                
            }   
            
            return new DisposablePointer(absoluteParentPtr);
        }

        ///<summary>
        ///<para>Deep search for certain element by checking attributes</para>
        ///</summary>
        private DisposablePointer FindElementPointerByAttribures(IntPtr rootPointer , Dictionary<AXAttribute , String> attributes , String parentDescription)
        {
            var children = new CFString("AXChildren");
            IntPtr childPtr = IntPtr.Zero;
            IntPtr child = IntPtr.Zero;
            String childParentDescription;
            String parentValue;
            AXError success;
            
            // Each level asks for at most 33 children from index 0, so a match at child index 33
            // or beyond is never visited. The search is depth-first in child order and returns the
            // first element that passes, so two elements with the same attributes resolve to the
            // one that comes earlier in the tree.
            success = AXUIElementCopyAttributeValues(rootPointer, children.Handle, 0, 33, ref childPtr);

            if (success != AXError.kAXErrorSuccess)
            {
                return new DisposablePointer();
            }

            var arr = Foundation.NSArray.ArrayFromHandle<NSObject>(childPtr);

            if (arr == null)
            {
                return new DisposablePointer();
            }
            
            for (int i = 0 ; i < arr.Length; i ++)
            {
                child = CFArrayGetValueAtIndex(childPtr, i);
                
                if(CheckAttributes(child ,attributes, out childParentDescription ))
                {
                    // A descriptor without a parent entry matches on its other attributes alone.
                    // With one, the value must equal parentDescription exactly (case-sensitive),
                    // unlike the case-insensitive comparison of the other attributes. At the top
                    // level parentDescription defaults to "".
                    if(!attributes.TryGetValue(AXAttribute.kAXParentAttribute,out parentValue))
                        return new DisposablePointer(child);

                    if (parentValue == parentDescription)
                        return new DisposablePointer(child);
                }

                // childParentDescription is whatever CheckAttributes read from this child's parent
                // attribute. It becomes the parentDescription compared for this child's own children,
                // so a parent-constrained match is judged against a value read one level up.
                var retPointer = FindElementPointerByAttribures(child, attributes, childParentDescription);
                    
                if (retPointer.Ptr != IntPtr.Zero)
                    return retPointer;
                
            }
            return new DisposablePointer();
        }   
        
        /// <summary>
        /// <para>False if descendant is not it , true if it is</para>
        /// </summary>
        /// <param name="rootPtr">Descedant</param>
        /// <param name="attributes">Attributes of it's descendant</param>
        private bool CheckAttributes (IntPtr rootPtr , Dictionary<AXAttribute , String> attributes , out String parentDescription) 
        {
            var attributeNames=IntPtr.Zero;
            parentDescription = "";

            try
            {
                var success = AXUIElementCopyAttributeNames(rootPtr, ref attributeNames);
                if (success == AXError.kAXErrorSuccess)
                {
                    var attribNames =Foundation.NSArray.ArrayFromHandle<NSObject>(attributeNames);
                    var passed = false;

                    if (attribNames != null)
                    {
                        // Every non-parent entry must match some attribute of the element, by name
                        // exactly and by value case-insensitively. The loop stops at the first
                        // entry that finds no match. If the dictionary is empty or holds only the
                        // parent entry, passed stays false and the element never matches.
                        foreach (var attrib in attributes)
                        {
                            var key = attrib.Key;
                            if (key.ToString() == AXAttribute.kAXParentAttribute.ToString())
                                continue;

                            passed = false;

                            for (int i = 0 ; i < attribNames.Length; i++)
                            {
                                var attributeName = attribNames[i];

                                // Attributes whose copy fails or whose value is not a string
                                // are skipped.
                                GetAttributePtr(rootPtr, attributeName.Description, out var rawPtr);
                                if (GetTypeAndRelease(rawPtr) != ValueType.CFString)
                                    continue;

                                if (GetStringAttribute(rootPtr, attributeName.Description, out var value) != AXError.kAXErrorSuccess)
                                    continue;

                                // This only records the parent value if the scan reaches that
                                // attribute before the loop breaks on a match, so
                                // parentDescription can stay "".
                                if (attributeName.Description == AXAttribute.kAXParentAttribute.ToString())
                                    parentDescription = value;

                                if (key.ToString() != attributeName.Description)
                                    continue;

                                if (value.ToLower() != attrib.Value.ToLower())
                                    continue;

                                passed = true;
                                break;
                            }

                            if (!passed)
                                break;
                        }
                        
                        return passed;
                    }
                    else
                    {
                        Tracer.Trace("No attributes to check");
                        return false;
                    }
                }
                else 
                {
                    Tracer.Error("AX error checking for parent element " + success.ToString());
                    return false;
                }
            }
            catch(Exception ex)
            {
                Tracer.Error("Internal AX Error",ex);
                return false;
            }

        }


        /// <summary>
        /// Method to get certain attributes of AXUIElement as string
        /// </summary>
        /// <param name="attributeNames">Attributes of specified element to get</param>
        /// <param name="axUIElementPtr"> AXUIElement which attributes to get as IntPtr(type of AXUIElement)</param>
        /// <returns>String list of values of specifyed elements</returns>
        public List<string> GetAttributes(IntPtr axUIElementPtr, List<String> attributeNames)
        {
            var attributes = IntPtr.Zero;
            AXUIElementCopyAttributeNames(axUIElementPtr, ref attributes);
            var attributeList = Foundation.NSArray.ArrayFromHandle<NSObject>(attributes);
            var interestedAttrib = new List<string>();

            if (attributeList != null)
            {
                // Entries follow the element's own attribute order, not the order of
                // attributeNames. Requested names the element lacks add nothing, and requested
                // string attributes with a non-string value add nothing. Other requested
                // attributes add "". Example: asking for AXRole and AXEnabled on an element
                // listing both gives [role text, ""].
                foreach (var attribute in attributeList)
                {
                    var valuePtr = IntPtr.Zero;
                    GetAttributePtr(axUIElementPtr, attribute.Description, out valuePtr);
                    var valueType = GetTypeAndRelease(valuePtr);

                    // The value is copied and typed before this filter, so even unrequested
                    // attributes cost a native call each.
                    if (!attributeNames.Contains(attribute.Description))
                        continue;

                    switch (attribute.Description)
                    {
                        case "AXTitle":
                        case "AXValue":
                        case "AXSubrole":
                        case "AXRole":
                        case "AXIdentifier":
                        case "AXDescription":
                        case "AXHelp":
                        case "AXRoleDescription":
                            if (valueType == ValueType.CFString)
                            {
                                GetStringAttribute(axUIElementPtr, attribute.Description, out var value);
                                interestedAttrib.Add(value);
                            }
                            break;
                        default:
                            interestedAttrib.Add("");
                            break;
                    }
                }

           }
            return interestedAttrib;
        }

        /// <summary>
        /// Method to print all attributes of particular AXUIElement
        /// </summary>
        /// <param name="axUIElementPtr">AXUIElement to examine</param>
        public void PrintAttributes(IntPtr axUIElementPtr)
        {
            IntPtr attributeNames = IntPtr.Zero;
            AXUIElementCopyAttributeNames(axUIElementPtr, ref attributeNames);
            var attributeList = Foundation.NSArray.ArrayFromHandle<NSObject>(attributeNames);
            
            if (attributeList != null)
            {
                foreach (var attribute in attributeList)
                {
                    GetAttributePtr(axUIElementPtr, attribute.Description, out var valuePtr);
                    var valueType = GetType(valuePtr);
                    // Empty when the copy failed. Otherwise it is the raw CF type ID, printed for
                    // diagnosis alongside the ValueType class.
                    var typeID = valuePtr == IntPtr.Zero ? "" : GetTypeID(valuePtr).ToString();
                    if (valuePtr != IntPtr.Zero)
                        CFRelease(valuePtr);
                    
                    bool boolValue;

                    switch (attribute.Description)
                    {
                        case "AXTitle":
                        case "AXValue":
                        case "AXSubrole":
                        case "AXRole":
                        case "AXIdentifier":
                        case "AXDescription":
                        case "AXHelp":
                        case "AXRoleDescription":
                            if (valueType == ValueType.CFString)
                            {
                                GetStringAttribute(axUIElementPtr, attribute.Description, out var value);
                                Console.WriteLine($"{attribute.Description} , Atrribute value : {value} , ValueType:{valueType}, Value typeID:{typeID}");
                                break;
                            }
                            Console.WriteLine($"{attribute.Description}, ValueType: {valueType}, Value typeID:{typeID}");
                            break;
                        case "AXEnabled":
                        case "AXFocused":
                            // These two attributes are read as booleans. A failed read prints
                            // false.
                            GetBoolAttribute(axUIElementPtr, attribute.Description, out boolValue);
                            Console.WriteLine($"{attribute.Description} , Atrribute value : {boolValue} , ValueType:{valueType}, Value typeID:{typeID}");
                            break;
                        default:
                            Console.WriteLine($"{attribute.Description}, ValueType: {valueType}, Value typeID:{typeID}");
                            break;
                    }
                    
                }
                Console.WriteLine("");
            }
            else
            {
                Console.WriteLine("No atrributes found");
            }
        }

#endregion

#region Get/Set_Methods

        /// <summary>
        /// Method for getting string attribute of element , same as <see cref="GetAttributePtr(IntPtr, string, out IntPtr)"/> 
        /// except that it returns managed string 
        /// </summary>
        /// <param name="axUIElementPtr">Specifyed AXUIelement eg. UIElement of Window</param>
        /// <param name="attribute">Specifyed attribute eg. kAXValueAttribute</param>
        /// <param name="value">Attribute Value</param>
        /// <returns>AXERROR </returns>
        AXError GetStringAttribute(IntPtr axUIElementPtr, string attribute, out string value)
        {
            IntPtr valuePtr = IntPtr.Zero;
            value = "";
            var success = GetAttributePtr(axUIElementPtr, attribute, out valuePtr);
            if (success == AXError.kAXErrorSuccess)
            {
                // The result only reflects the copy. The value is converted whatever its type, so
                // callers that need a real string check GetType first.
                value = NSString.FromHandle(valuePtr);
                if (valuePtr != IntPtr.Zero)
                    CFRelease(valuePtr);
            }
            return success;
        }

        private ValueType GetType(IntPtr valuePtr)
        {
            if (valuePtr != IntPtr.Zero)
            {
                // Only the string check asks the runtime for its type ID. The other branches
                // compare against fixed numbers, and anything unmatched falls to Unknown. AXValue
                // is never returned.
                if (CFString.GetTypeID() == GetTypeID(valuePtr))
                {
                    return ValueType.CFString;
                }
                if (5 == GetTypeID(valuePtr))
                {
                    return ValueType.CFNumber;
                }
                if (29 == GetTypeID(valuePtr))
                {
                    return ValueType.AXUIElement;
                }
                if (3 == GetTypeID(valuePtr))
                {
                    return ValueType.CFArray;
                }
                return ValueType.Unknown;
            }
            else
            {
                // GetAttributePtr leaves a zero pointer on failure, so a failed copy is classed as
                // Nil, not Unknown.
                return ValueType.Nil;
            }
        }
        
        /// <summary>
        /// Method for getting attribute value of AXUIElemennt
        /// </summary>
        /// <param name="axUIElementPtr">Specifyed AXUIelement eg. UIElement of Window</param>
        /// <param name="attribute">Specifyed attribute eg. kAXValueAttribute</param>
        /// <param name="value">Attribute Value</param>
        /// <returns>AXERROR</returns>
        private AXError GetAttributePtr(IntPtr axUIElementPtr, string attribute, out IntPtr value)
        {
            // Reset first so that callers see IntPtr.Zero, and therefore Nil from GetType,
            // whenever the copy fails.
            value = IntPtr.Zero;
            return AXUIElementCopyAttributeValue(axUIElementPtr, new CFString(attribute).Handle, ref value);
        }

        private ValueType GetTypeAndRelease(IntPtr valuePtr)
        {
            var type = GetType(valuePtr);
            if (valuePtr != IntPtr.Zero)
                CFRelease(valuePtr);
            return type;
        }

        private AXError GetBoolAttribute(IntPtr axUIElementPtr, string attribute, out bool value)
        {
            var valuePtr = IntPtr.Zero;
            value = false;
            var success = GetAttributePtr(axUIElementPtr, attribute, out valuePtr);
            if (success == AXError.kAXErrorSuccess)
            {
                var nsValue = NSValue.ValueFromPointer(valuePtr);

                NSNumber number = (NSNumber)nsValue.NonretainedObjectValue;

                value = number.BoolValue;
                if (valuePtr != IntPtr.Zero)
                    CFRelease(valuePtr);
            }

            return success;
        }
#endregion

#region Enums

        #region AXAction
        /// <summary>
        /// Member names are passed to the system as action strings through ToString and must keep
        /// the exact spelling the accessibility API expects.
        /// </summary>
        public enum AXAction
        {
            AXCancel = 0,
            AXPress = 1,
            AXIncrease = 2,
            AXDecrease = 3,
            AXConfirm = 4,
            AXShowMenu = 5
        }
        #endregion

        #region AXErrors

        private enum AXError
        {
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
            kAXErrorUknown =-50,
            /// <summary>
            /// This is the only member not returned by the native calls. It is produced locally by
            /// SetAttributeValue. All other values must stay equal to the framework's codes,
            /// because the imports return this enum directly.
            /// </summary>
            ValueNotSettable = -1
        }
        #endregion

        private enum ValueType
        {
            CFString,
            AXValue,
            CFNumber,
            AXUIElement,
            CFArray,
            Unknown,
            Nil
        }
#endregion
    }
}

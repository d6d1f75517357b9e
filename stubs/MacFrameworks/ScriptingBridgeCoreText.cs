// Stand-in for Apple's ScriptingBridge and CoreText frameworks: NativeMethodsMac imports both namespaces
// but calls nothing of them; each has its one base type so that the namespaces exist.
namespace ScriptingBridge
{
    public class SBApplication : Foundation.NSObject
    {
    }
}

namespace CoreText
{
    public class CTFont : Foundation.NSObject
    {
    }
}

namespace Zalbevan
{
    using System;

    public static class NativeApplicationExtensions
    {
        extension(NativeApplication application)
        {
            /// <summary>
            /// Whether the system gave an icon for the application (its image or its file).
            /// </summary>
            public Boolean HasIcon => application.Icon?.Length > 0 || !String.IsNullOrEmpty(application.IconFilePath);
        }
    }
}

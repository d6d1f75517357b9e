/*
 * Holds, as private string constants of the partial server class, the names of events the server
 * broadcasts and the names of optional request parameters it reads. Each value is the exact text
 * that travels on the wire, so changing a value changes what clients receive or must send wherever
 * the constant is used.
 */
namespace EvteFen
{
    using System;

    /// <summary>
    /// The event names the server sends and the optional request parameter names it reads, as the
    /// requests and event handlers of the other slices call them.
    /// </summary>
    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// Each value repeats the text that follows the SendEvent_event_ prefix, so keep the
        /// constant name and its value in step when renaming.
        /// </summary>
        private const String SendEvent_event_libraryPackageListChanged = "libraryPackageListChanged";
        private const String SendEvent_event_libraryPackageContentChanged = "libraryPackageContentChanged";
        private const String SendEvent_event_installLibraryPackageFromMarketplaceRequest = "installLibraryPackageFromMarketplaceRequest";
        private const String SendEvent_event_installProfileFromFileRequest = "installProfileFromFileRequest";
        private const String SendEvent_event_installLibraryPackageFromFileRequest = "installLibraryPackageFromFileRequest";
        private const String SendEvent_event_downloadStarted = "downloadStarted";
        private const String SendEvent_event_downloadProgress = "downloadProgress";
        private const String SendEvent_event_downloadFinished = "downloadFinished";
        private const String SendEvent_event_libraryPackageInstallationStarted = "libraryPackageInstallationStarted";
        private const String SendEvent_event_libraryPackageInstallationFinished = "libraryPackageInstallationFinished";
        private const String SendEvent_event_libraryPackageUpdatesAvailable = "libraryPackageUpdatesAvailable";
        private const String SendEvent_event_messageCenterItemAdded = "messageCenterItemAdded";

        /// <summary>
        /// These event names use an EventName prefix instead, and the values are still the exact
        /// text sent.
        /// </summary>
        private const String EventNameWizardDeviceButton = "wizardDeviceButtonEvent";
        private const String EventNameWizardDeviceEncoder = "wizardDeviceEncoderEvent";
        private const String EventNameWizardDeviceTouch = "wizardDeviceTouchEvent";
        private const String EventNameProfileRestoredEvents = "profileRestoredEvents";

        /// <summary>
        /// Parameter names here are camelCase, unlike hyphenated names such as "page-name" that
        /// ChangeWorkspace reads.
        /// </summary>
        private const String ParameterResolveDynamicPages = "resolveDynamicPages";
        private const String ParameterResolveImages = "resolveImages";
        private const String ParameterLayoutName = "layoutName";
        private const String ParameterAppendSides = "appendSides";

        // Copy instead of move, as the other copy/move requests name it.
        private const String ParameterGroupCopy = "copy";
    }
}

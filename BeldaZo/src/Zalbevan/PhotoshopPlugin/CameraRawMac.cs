/*
 * Reads and writes the sliders of a raw-editing dialog in the host application through the macOS
 * accessibility API. The activation handler refreshes the process id and caches the dialog's root
 * element, and IsOpen uses that cached root to confirm the dialog is showing before pointing the
 * root path at its first child. For each get, set or change request, GetPtr takes one snapshot of
 * the root's children, classifies the layout, checks that the requested control's panel is
 * showing, and turns the control into a child index by locating a run of consecutive slider
 * fields. Values are read as display text and parsed as numbers. They are written back by setting
 * the field's value and then sending Return. A read records whether the field showed a percentage,
 * and the next write formats its text by that flag.
 */
namespace Zalbevan.PhotoshopPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using BeldaZo.Native;
    using NativeMac.Native;

    public class CameraRawMac
    {
        /// <summary>
        /// Host application wrapper; its activation event drives refreshes and its process or
        /// bundle names are used to look up the process id.
        /// </summary>
        private readonly ClientApplication _photoshopApplication;
        /// <summary>
        /// Accessibility helper created once in the constructor; its PID is replaced on each
        /// activation and its root pointer is what GetPtr searches under.
        /// </summary>
        private readonly AXFeatures _accessibilityFeatures;
        private readonly NativeMethodsMac _nativeMethodsMac;

        /// <summary>
        /// Descriptor handed to the accessibility helper at construction, naming the dialog root by
        /// the CameraRawRoot enum name with the single-step child path 0.
        /// </summary>
        private readonly List<AXDescriptor> _cameraRawElementsRelativePath = new List<AXDescriptor>()
        {
            new AXDescriptor(ControlElements.CameraRawRoot.ToString(), new List<Int32>(){ 0 }),
        };

        /// <summary>
        /// Root element cached by the activation handler; IsOpen reads it and treats null or a zero
        /// pointer as the dialog not being found.
        /// </summary>
        private DisposablePointer _cameraRawRootPtr;

        /// <summary>
        /// Set when IsOpen first sees the dialog open, so the helper's root path is set once per
        /// open session; cleared whenever IsOpen finds the dialog closed.
        /// </summary>
        private Boolean _readyForUse;

        private readonly INativeApi _nativeApi;
        private readonly INativeGui _nativeGui;

        /// <summary>
        /// Notation of the most recently read field, whichever control it was: true when its text
        /// held a percent sign. The write side uses it to choose the decimal separator.
        /// </summary>
        private Boolean _controlValueTypePercentage;

        /// <summary>
        /// Serializes the activation handler with IsOpen, so the PID and cached root are not
        /// replaced while IsOpen is using them.
        /// </summary>
        private readonly Object _sync = new Object();

        #region OLD CAMERA RAW INDEXES

        /// <summary>
        /// The 13 controls of the basic panel; this count matches the run of 13 fields GetIndex and
        /// CheckPanelValidity look for in the standard layout.
        /// </summary>
        private Boolean IsBasicControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.Tint:
                case ControlElements.Temperature:
                case ControlElements.Exposure:
                case ControlElements.Contrast:
                case ControlElements.Highlights:
                case ControlElements.Shadows:
                case ControlElements.Whites:
                case ControlElements.Blacks:
                case ControlElements.Texture:
                case ControlElements.Clarity:
                case ControlElements.Dehaze:
                case ControlElements.Vibrance:
                case ControlElements.Saturation:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// All 24 Hue, Saturation and Luminance controls; GetIndex folds them onto eight offsets,
        /// one per colour.
        /// </summary>
        private Boolean IsHSLControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.HueReds:
                case ControlElements.HueOranges:
                case ControlElements.HueYellows:
                case ControlElements.HueGreens:
                case ControlElements.HueAquas:
                case ControlElements.HueBlues:
                case ControlElements.HuePurples:
                case ControlElements.HueMagentas:
                case ControlElements.SaturationReds:
                case ControlElements.SaturationOranges:
                case ControlElements.SaturationYellows:
                case ControlElements.SaturationGreens:
                case ControlElements.SaturationAquas:
                case ControlElements.SaturationBlues:
                case ControlElements.SaturationPurples:
                case ControlElements.SaturationMagentas:
                case ControlElements.LuminanceReds:
                case ControlElements.LuminanceOranges:
                case ControlElements.LuminanceYellows:
                case ControlElements.LuminanceGreens:
                case ControlElements.LuminanceAquas:
                case ControlElements.LuminanceBlues:
                case ControlElements.LuminancePurples:
                case ControlElements.LuminanceMagentas:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// The four tone-curve region sliders, reached only in the standard layout.
        /// </summary>
        private Boolean IsToneCurveControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.ToneCurveHighlights:
                case ControlElements.ToneCurveLights:
                case ControlElements.ToneCurveDarks:
                case ControlElements.ToneCurveShadows:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Sharpening and noise-reduction controls, laid out as one run of ten fields.
        /// </summary>
        private Boolean IsDetailControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.SharpeningAmount:
                case ControlElements.SharpeningRadius:
                case ControlElements.SharpeningDetail:
                case ControlElements.SharpeningMasking:
                case ControlElements.NoiseReductionLuminance:
                case ControlElements.NoiseReductionLuminanceDetail:
                case ControlElements.NoiseReductionLuminanceContrast:
                case ControlElements.NoiseReductionColor:
                case ControlElements.NoiseReductionColorDetail:
                case ControlElements.NoiseReductionColorContrast:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Split-toning controls, laid out as one run of five fields.
        /// </summary>
        private Boolean IsSplitToningControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.SplitToningHighlightsHue:
                case ControlElements.SplitToningHighlightsSaturation:
                case ControlElements.SplitToningBalance:
                case ControlElements.SplitToningShadowsHue:
                case ControlElements.SplitToningShadowsSaturation:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Lens-correction controls, laid out as one run of five fields.
        /// </summary>
        private Boolean IsLensCorrectionsControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.LensCorrectionsDistortionAmount:
                case ControlElements.LensCorrectionsDefringePurpleAmount:
                case ControlElements.LensCorrectionsDefringeGreenAmount:
                case ControlElements.LensCorrectionsVingettingAmount:
                case ControlElements.LensCorrectionsVingettingMidpoint:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Grain and post-crop vignetting controls, laid out as one run of eight fields.
        /// </summary>
        private Boolean IsEffectControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.GrainAmount:
                case ControlElements.GrainSize:
                case ControlElements.GrainRoughness:
                case ControlElements.PostCropVignettingAmount:
                case ControlElements.PostCropVignettingMidpoint:
                case ControlElements.PostCropVignettingRoundness:
                case ControlElements.PostCropVignettingFeather:
                case ControlElements.PostCropVignettingHighlights:
                    return true;

                default: return false;
            }
        }

        /// <summary>
        /// Calibration controls, laid out as one run of seven fields.
        /// </summary>
        private Boolean IsCalibrationControlElement(ControlElements controlElement)
        {
            switch (controlElement)
            {
                case ControlElements.CalibrationShadowsTint:
                case ControlElements.CalibrationRedPrimaryHue:
                case ControlElements.CalibrationRedPrimarySaturation:
                case ControlElements.CalibrationGreenPrimaryHue:
                case ControlElements.CalibrationGreenPrimarySaturation:
                case ControlElements.CalibrationBluePrimaryHue:
                case ControlElements.CalibrationBluePrimarySaturation:
                    return true;

                default: return false;
            }
        }

        #endregion

        /// <summary>
        /// Needs the native API only to get the GUI used for notifications. The process id is
        /// looked up once here and again on every activation.
        /// </summary>
        public CameraRawMac(ClientApplication photoshopApplication, INativeApi nativeApi)
        {
            this._nativeApi = nativeApi;
            this._nativeGui = this._nativeApi.GetNativeGui();

            this._photoshopApplication = photoshopApplication;

            this._nativeMethodsMac = new NativeMethodsMac(null);

            // The event arguments are discarded; only the fact of activation matters, and the
            // handler takes the lock itself.
            this._photoshopApplication.ApplicationActivated += (sender, e) => OnPhotoshopActivated();

            // The process id may be -1 here if none of the host's names resolve; the activation
            // handler replaces it later.
            this._accessibilityFeatures = new AXFeatures(this.GetProcessId(this._photoshopApplication), this._cameraRawElementsRelativePath);
        }

        //called when photoshop is activated, try to get the photoshop process
        private void OnPhotoshopActivated()
        {
            lock (this._sync)
            {
                // The PID is refreshed before the feature check, so the root lookup runs against
                // the current process of the host.
                this._accessibilityFeatures.PID = this.GetProcessId(this._photoshopApplication);

                // When the accessibility features are unavailable, the cached root is left as it
                // was and the user sees the error notification.
                if (this.CheckAXFeatures())
                {
                    //try to load the camera raw plugin window 
                    this._cameraRawRootPtr = this._accessibilityFeatures.ReturnRootPtr();
                }
            }
        }

        /// <summary>
        /// Points the helper's root at child path 0. GetPtr then reads children relative to that
        /// root, so IsOpen must have run first.
        /// </summary>
        private void GetCameraRawRootPtr()
        {
            this._accessibilityFeatures.SetRootPtr(new List<Int32> { 0 });
        }

        #region OLD CAMERA RAW INDEXES

        /// <summary>
        /// Returns the start of the first run of sizeOfSeries consecutive children that each report
        /// exactly one attribute equal to expectedValue. Any other child resets the run. A run
        /// still open when the list ends counts only when it is complete. With sizeOfSeries 3,
        /// [x, c, c, c, y] gives 1 and [x, y, c] gives -1.
        /// </summary>
        private Int32 FindConsecutiveAttributes(List<List<string>> listOfLists, Int32 attributePosition, String expectedValue, Int32 sizeOfSeries)
        {
            var index = -1;
            var runLength = 0;

            // Every child is visited in order. The loop stops early only once a run reaches the
            // requested length.
            for (var i = 0; i < listOfLists.Count; i++)
            {
                // Only children that report exactly one attribute can match, so the position
                // checked is in range only when it is 0, and every caller passes 0.
                if (listOfLists[i].Count == 1 && listOfLists[i][attributePosition] == expectedValue)
                {
                    // Keeps the index of the first child in the current run. Later matches in the
                    // same run only lengthen it.
                    index = index == -1 ? i : index;
                    runLength++;
                }
                else
                {
                    index = -1;
                    runLength = 0;
                }

                // Stops at the first run that reaches the size. A longer run is cut at that point,
                // and any later run is ignored.
                if (runLength == sizeOfSeries)
                {
                    break;
                }
            }

            return runLength == sizeOfSeries ? index : -1;
        }

        /// <summary>
        /// Maps a control to a child position under the root. Returns -1 for the unsupported
        /// layout, for any non-basic control outside the standard layout, for a control whose run
        /// of sliders is not listed, and for a control in no group. The Is…ControlElement checks
        /// run in order and the first match wins, so each control must belong to exactly one group.
        /// </summary>
        private Int32 GetIndex(List<List<string>> childrenAttributes, ControlElements controlElement, CameraRawToolType cameraRawToolType)
        {
            var index = -1;
            Int32 sizeOfSeries;

            #region Basic

            if (this.IsBasicControlElement(controlElement))
            {
                if (cameraRawToolType == CameraRawToolType.Unsupported)
                {
                    return -1;
                }

                // The group layout lists a run of 16 fields and the standard layout a run of 13.
                // The offsets below reach at most 12, for Saturation in the standard layout.
                sizeOfSeries = cameraRawToolType == CameraRawToolType.GroupLayout
                    ? 16
                    : 13;

                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                // Offsets follow the on-screen order from the start of the run. For example, with
                // the run starting at child 5, Exposure maps to child 7 and Dehaze to child 15.
                switch (controlElement)
                {
                    case ControlElements.Temperature:
                        return index + 0;

                    case ControlElements.Tint:
                        return index + 1;

                    case ControlElements.Exposure:
                        return index + 2;

                    case ControlElements.Contrast:
                        return index + 3;

                    case ControlElements.Highlights:
                        return index + 4;

                    case ControlElements.Shadows:
                        return index + 5;

                    case ControlElements.Whites:
                        return index + 6;

                    case ControlElements.Blacks:
                        return index + 7;

                    case ControlElements.Texture:
                        return index + 8;

                    case ControlElements.Clarity:
                        return index + 9;

                    case ControlElements.Dehaze:
                        return index + 10;

                    case ControlElements.Vibrance:
                        // In the group layout Vibrance has no field and yields -1. Saturation
                        // moves up to offset 11 there.
                        if (cameraRawToolType != CameraRawToolType.GroupLayout)
                        {
                            return index + 11;
                        }
                        return -1;

                    case ControlElements.Saturation:
                        if (cameraRawToolType != CameraRawToolType.GroupLayout)
                        {
                            return index + 12;
                        }
                        return index + 11;

                    default:
                        return -1;
                }
            }
            #endregion

            #region ToneCurve
            if (this.IsToneCurveControlElement(controlElement))
            {
                // Every group other than basic is reachable only in the standard layout.
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 4;

                // The first four consecutive matching children are taken, even when they open a
                // longer run. The result depends on which panel's fields come first in the
                // children list.
                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                switch (controlElement)
                {
                    case ControlElements.ToneCurveHighlights:
                        return index;

                    case ControlElements.ToneCurveLights:
                        return index + 1;

                    case ControlElements.ToneCurveDarks:
                        return index + 2;

                    case ControlElements.ToneCurveShadows:
                        return index + 3;

                    default:
                        return -1;
                }
            }
            #endregion

            #region Details
            if (this.IsDetailControlElement(controlElement))
            {
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 10;

                // The ten fields run from the four sharpening sliders straight into the six
                // noise-reduction sliders.
                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                switch (controlElement)
                {
                    case ControlElements.SharpeningAmount:
                        return index;

                    case ControlElements.SharpeningRadius:
                        return index + 1;

                    case ControlElements.SharpeningDetail:
                        return index + 2;

                    case ControlElements.SharpeningMasking:
                        return index + 3;

                    // The noise-reduction sliders follow the four sharpening ones (+4 to +9 of the run of 10, as
                    // CameraRawMac.2 has them; they were one field short, Luminance on Masking's field).
                    case ControlElements.NoiseReductionLuminance:
                        return index + 4;

                    case ControlElements.NoiseReductionLuminanceDetail:
                        return index + 5;

                    case ControlElements.NoiseReductionLuminanceContrast:
                        return index + 6;

                    case ControlElements.NoiseReductionColor:
                        return index + 7;

                    case ControlElements.NoiseReductionColorDetail:
                        return index + 8;

                    case ControlElements.NoiseReductionColorContrast:
                        return index + 9;

                    default:
                        return -1;
                }
            }
            #endregion

            #region HSL
            if (this.IsHSLControlElement(controlElement))
            {
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 8;

                // With a run of eight starting at child 3, every control for Greens maps to child
                // 6, whether it is Hue, Saturation or Luminance.
                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                // The three rows for a colour share one offset, so which of them the field edits
                // depends on what the dialog currently lists.
                switch (controlElement)
                {
                    case ControlElements.HueReds:
                    case ControlElements.SaturationReds:
                    case ControlElements.LuminanceReds:
                        return index;

                    case ControlElements.HueOranges:
                    case ControlElements.SaturationOranges:
                    case ControlElements.LuminanceOranges:
                        return index + 1;

                    case ControlElements.HueYellows:
                    case ControlElements.SaturationYellows:
                    case ControlElements.LuminanceYellows:
                        return index + 2;

                    case ControlElements.HueGreens:
                    case ControlElements.SaturationGreens:
                    case ControlElements.LuminanceGreens:
                        return index + 3;

                    case ControlElements.HueAquas:
                    case ControlElements.SaturationAquas:
                    case ControlElements.LuminanceAquas:
                        return index + 4;

                    case ControlElements.HueBlues:
                    case ControlElements.SaturationBlues:
                    case ControlElements.LuminanceBlues:
                        return index + 5;

                    case ControlElements.HuePurples:
                    case ControlElements.SaturationPurples:
                    case ControlElements.LuminancePurples:
                        return index + 6;

                    case ControlElements.HueMagentas:
                    case ControlElements.SaturationMagentas:
                    case ControlElements.LuminanceMagentas:
                        return index + 7;

                    default:
                        return -1;
                }
            }
            #endregion

            #region Split Toning
            if (this.IsSplitToningControlElement(controlElement))
            {
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 5;

                // The two highlight fields come first, then balance, then the two shadow fields.
                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                switch (controlElement)
                {
                    case ControlElements.SplitToningHighlightsHue:
                        return index;

                    case ControlElements.SplitToningHighlightsSaturation:
                        return index + 1;

                    case ControlElements.SplitToningBalance:
                        return index + 2;

                    case ControlElements.SplitToningShadowsHue:
                        return index + 3;

                    case ControlElements.SplitToningShadowsSaturation:
                        return index + 4;

                    default:
                        return -1;
                }
            }
            #endregion

            #region Lens Corrections
            if (this.IsLensCorrectionsControlElement(controlElement))
            {
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 5;

                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                switch (controlElement)
                {
                    case ControlElements.LensCorrectionsDistortionAmount:
                        return index;

                    case ControlElements.LensCorrectionsDefringePurpleAmount:
                        return index + 1;

                    case ControlElements.LensCorrectionsDefringeGreenAmount:
                        return index + 2;

                    case ControlElements.LensCorrectionsVingettingAmount:
                        return index + 3;

                    case ControlElements.LensCorrectionsVingettingMidpoint:
                        return index + 4;

                    default:
                        return -1;
                }
            }
            #endregion

            #region Effects
            if (this.IsEffectControlElement(controlElement))
            {
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 8;

                // The three grain fields precede the five post-crop vignetting fields in one run
                // of eight.
                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                switch (controlElement)
                {
                    case ControlElements.GrainAmount:
                        return index;

                    case ControlElements.GrainSize:
                        return index + 1;

                    case ControlElements.GrainRoughness:
                        return index + 2;

                    case ControlElements.PostCropVignettingAmount:
                        return index + 3;

                    case ControlElements.PostCropVignettingMidpoint:
                        return index + 4;

                    case ControlElements.PostCropVignettingRoundness:
                        return index + 5;

                    case ControlElements.PostCropVignettingFeather:
                        return index + 6;

                    case ControlElements.PostCropVignettingHighlights:
                        return index + 7;

                    default:
                        return -1;
                }
            }
            #endregion

            #region Calibration
            if (this.IsCalibrationControlElement(controlElement))
            {
                if (cameraRawToolType != CameraRawToolType.Standard)
                {
                    return -1;
                }

                sizeOfSeries = 7;

                // The shadows tint field comes first, followed by hue and saturation for the red,
                // green and blue primaries in that order.
                index = this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", sizeOfSeries);
                if (index == -1)
                {
                    return -1;
                }

                switch (controlElement)
                {
                    case ControlElements.CalibrationShadowsTint:
                        return index;

                    case ControlElements.CalibrationRedPrimaryHue:
                        return index + 1;

                    case ControlElements.CalibrationRedPrimarySaturation:
                        return index + 2;

                    case ControlElements.CalibrationGreenPrimaryHue:
                        return index + 3;

                    case ControlElements.CalibrationGreenPrimarySaturation:
                        return index + 4;

                    case ControlElements.CalibrationBluePrimaryHue:
                        return index + 5;

                    case ControlElements.CalibrationBluePrimarySaturation:
                        return index + 6;

                    default:
                        return -1;
                }
            }
            #endregion

            // Reached only for a control in no group, such as CameraRawRoot, so that name never
            // resolves to a field.
            return -1;
        }
        #endregion
        //check if the nessesary libraries are present
        private Boolean CheckAXFeatures()
        {
            // On failure this shows an error notification each time it is called, using resource
            // keys for the title and text.
            if ((this._accessibilityFeatures == null) || !this._accessibilityFeatures.Enabled)
            {
                //show notification
                this._nativeGui.ShowBalloonTip("ID_AXNotSupported_Title", "ID_AXNotSupported_Text", BalloonTipIcon.Error);
                return false;
            }

            return true;
        }

        //check if camera raw is already open
        public Boolean IsOpen()
        {
            try
            {
                lock (this._sync)
                {
                    // When the host is not active, control falls through to the closed path below
                    // and clears the ready flag.
                    if (this._photoshopApplication.IsActive())
                    {
                        // Depends on the activation handler having cached a root; until then the
                        // dialog always reads as closed.
                        if (this._cameraRawRootPtr != null && this._cameraRawRootPtr.Ptr != IntPtr.Zero)
                        {
                            // Called here for its notification only; the result is not used and
                            // the check below still runs.
                            this.CheckAXFeatures();

                            // The element tested is child 0 of the cached root, the same path the
                            // helper's root is later set to.
                            var childrenPtr = this._accessibilityFeatures.FindElementPointerByIndexPath(this._cameraRawRootPtr.Ptr, new List<Int32> { 0 });

                            if (childrenPtr != null && childrenPtr.Ptr != IntPtr.Zero && this.IsOpenCheck(childrenPtr.Ptr))
                            {
                                // The helper's root is set only on the first positive check of a
                                // session, so repeated polls do not redo it.
                                if (!this._readyForUse)
                                {
                                    this.GetCameraRawRootPtr();

                                    this._readyForUse = true;
                                }

                                Tracer.Trace("Camera Raw is Open cached check");
                                return true;
                            }
                        }

                        Tracer.Trace("_cameraRawRootPtr not found");
                    }

                    Tracer.Trace("Camera Raw has been closed");
                    // Reached for an inactive host, a missing root, or an element that fails the
                    // attribute check; the next positive check sets the root again.
                    this._readyForUse = false;
                    return false;
                }
            }
            catch
            {
                // Any exception reads as closed. Unlike the path above, this one does not clear
                // the ready flag.
                Tracer.Trace("CameraRawMac IsOpen ERROR");
                return false;
            }
        }

        //check the attributes to determine if the selected element is Camera Raw
        private Boolean IsOpenCheck(IntPtr mainWindowElementPtr)
        {
            // Takes the element's first AXChildren value as text, falling back to an empty string
            // when nothing is returned.
            var mainWindowAttributes = this._accessibilityFeatures.GetAttributes(mainWindowElementPtr, new List<String> { "AXChildren" });
            var mainWindowAttributes1 = mainWindowAttributes.Count > 0 ? mainWindowAttributes[0] : "";

            var attributes = new List<string>()
            {
                "AXChildren",
                "AXIdentifier",
            };

            // Children that do not report exactly both attributes are skipped by the loop below.
            var childrenAttributes = this._accessibilityFeatures.GetChildrenAtributes(mainWindowElementPtr, attributes);

            var identifierValues1 = new List<string>()
            {
                "AXWindow", 
                "AXScrollArea", 
                "AXScrollArea", 
                "AXStaticText", 
                "AXStaticText", 
                "AXStaticText", 
                "AXOutline"
            }; //standard identifier values present in all camera raw set

            var identifierValues2 = new List<string>()
            {
                "AXGroup", "AXGroup", "AXCheckBox", "AXHeading", "AXHeading", "AXHeading", "AXHeading", "AXTabGroup", "AXButton",
                "AXButton", "AXGroup", "AXGroup", "AXScrollArea", "AXScrollArea", "AXTextField", "AXButton", "AXGroup", "AXMenuButton",
                "AXButton", "AXButton"
            }; //standard identifiers values of Camera raw parameters

            Boolean controlNameFlag1 = false, identifierFlag1 = false, identifierFlag2 = false;
            
            // A child sets a flag when its first value is one of the listed roles and its second
            // equals the standard window identifier. Duplicates in a list change nothing, and a
            // role found in both lists sets both flags.
            foreach (var attribute in childrenAttributes)
                if (attribute.Count == 2)
                {
                    foreach (var value in identifierValues1)
                        if (attribute[0] == value && attribute[1] == AXFeatures.StandardCameraRawIdentifierWindow)
                        {
                            controlNameFlag1 = true; //camera raw window generic identifiers identified, second check required

                            break;
                        }

                    foreach (var value in identifierValues2)
                        if (attribute[0] == value && attribute[1] == AXFeatures.StandardCameraRawIdentifierWindow)
                        {
                            identifierFlag1 = true; //camera raw window group identifiers identified, last check required
                            break;
                        }

                    // A colour well carrying the window identifier is required in every case,
                    // whichever of the first two flags is set.
                    if (attribute[0] == "AXColorWell" && attribute[1] == AXFeatures.StandardCameraRawIdentifierWindow)
                    {
                        identifierFlag2 = true;
                    }
                }

            var mainWindowIdentifierValues = new List<String>()
            {
                "AXTabGroup", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-62036.rkassets", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Eyelash.rkassets", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Eye.rkassets", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Cornea.rkassets",
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Pupil.rkassets", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Iris.rkassets", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Sphere.rkassets/Sphere.usdz",
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-61996.rkassets/Intro/Sphere.rkassets/Material.usdz/Material.usdc", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-62191.rkassets",
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-62191.rkassets/Stars.rkassets/Star1.usdz", 
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-62191.rkassets/Stars.rkassets/Material.usdz",
                "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-62191.rkassets/Stars.rkassets/Material.usdz/Material.usdc"
            };
            
            // Starts true and is cleared when the element's first AXChildren value begins with any
            // listed prefix, which makes the whole check fail.
            var identifierFlag3 = true;

            foreach (var attr in mainWindowIdentifierValues)
            {
                if (mainWindowAttributes1.StartsWith(attr))
                {
                    identifierFlag3 = false;
                    Tracer.Trace("Camera Raw AXChildren identifier flag detected " + mainWindowAttributes1);
                }
            }

            // True only when a generic or a parameter role was seen, a colour well was seen, and
            // no excluded prefix matched.
            return (controlNameFlag1 || identifierFlag1) && identifierFlag2 && identifierFlag3;
        }

        public void UpdateControlsList()
        {
        }

        public void Activate()
        {
        }

        //determine which camera raw window is open
        private CameraRawToolType CheckCameraRawToolType(List<List<string>> listOfLists)
        {
            CameraRawToolType cameraRawToolType;

            // A second entry equal to group_1 in the first child selects the group layout; the
            // version probes are then skipped.
            if (listOfLists.Count > 0 && listOfLists[0].Count > 1 && listOfLists[0][1] == "group_1")
            {
                cameraRawToolType = CameraRawToolType.GroupLayout;
            }
            else
            {
                // The three probes run in order and stop at the first match; any match makes the
                // window unsupported, and no match leaves it standard.
                cameraRawToolType = this.AdobeCameraRawV11(ref listOfLists) || this.AdobeCameraRawV12(ref listOfLists) || this.AdobeCameraRawV15OrNewer(ref listOfLists)
                    ? CameraRawToolType.Unsupported
                    : CameraRawToolType.Standard;
            }

            Tracer.Trace($"Camera Raw Version {cameraRawToolType}");

            return cameraRawToolType;
        }

        //obtain the pointer of the element to be adjusted
        private DisposablePointer GetPtr(ControlElements elementNameID)
        {
            DisposablePointer elementPtr = null;
            
            // One snapshot of the root's children feeds the layout check, the panel check and the
            // index lookup, so all three see the same list.
            var childrenAttributes = this._accessibilityFeatures.GetChildrenAtributes(this._accessibilityFeatures.RootPtr.Ptr, new List<string> { "AXIdentifier", "AXEnabled" });

            var cameraRawToolType = this.CheckCameraRawToolType(childrenAttributes); //Check Camera Raw window type

            // When the panel is not showing, the user has already been notified and the request
            // ends with no pointer.
            var activePanel = this.CheckPanelValidity(childrenAttributes, cameraRawToolType, elementNameID);

            if (!activePanel)
            {
                return null;
            }

            var index = -1;

            index = GetIndex(childrenAttributes, elementNameID, cameraRawToolType); //obtain control element index

            if (index == -1)
            {
                return null;
            }

            // The index is a single-step path below the root, so the field must be a direct child
            // of the root.
            elementPtr = this._accessibilityFeatures.FindElementPointerByIndexPath(this._accessibilityFeatures.RootPtr.Ptr, new List<Int32> { index });

            return elementPtr;
        }

        //check if element being adjusted is in the active camera raw window
        private Boolean CheckPanelValidity(List<List<string>> childrenAttributes, CameraRawToolType cameraRawToolType, ControlElements elementNameID)
        {
            switch (cameraRawToolType)
            {
                case CameraRawToolType.Standard:
                    // In the standard layout only basic controls are checked here, against a run
                    // of 13. Other groups pass and are rejected later by GetIndex if their run is
                    // missing.
                    if (this.IsBasicControlElement(elementNameID))
                    {
                        if (this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", 13) != -1)
                        {
                            return true;
                        }
                        else
                        {
                            this._nativeGui.ShowBalloonTip("ID_NavigateToCameraRawBasic_Title", "ID_NavigateToCameraRawBasic_Text", BalloonTipIcon.Error);
                            Tracer.Error("INVALID CAMERA RAW TOOL SELECTED");
                            return false;
                        }
                    }
                    return true;
                // Any control needs the run of 16 here, although GetIndex then rejects every group
                // but basic in this layout.
                case CameraRawToolType.GroupLayout:
                    if (this.FindConsecutiveAttributes(childrenAttributes, 0, "check_box_3", 16) == -1)
                    {
                        this._nativeGui.ShowBalloonTip("ID_NavigateToCameraRawBasic_Title", "ID_NavigateToCameraRawBasic_Text", BalloonTipIcon.Error);
                        Tracer.Error("INVALID CAMERA RAW TOOL SELECTED");
                        return false;
                    }
                    return true;
                // Logged without a notification to the user.
                case CameraRawToolType.Unsupported:
                    Tracer.Error("INVALID CAMERA RAW TOOL SELECTED");
                    return false;
                default:
                    return false;
            }
        }

        //obtain value from Photoshop
        public Single GetValue(String adjustmentName)
        {
            try
            {
                ControlElements elementNameID;

                DisposablePointer elementPtr = null;

                // The name must match an enum member exactly, since the parse is case-sensitive. A
                // numeric string also parses: "3" becomes Exposure, and "200" becomes an undefined
                // value that GetIndex maps to -1.
                if (Enum.TryParse(adjustmentName, out elementNameID))
                {
                    elementPtr = this.GetPtr(elementNameID);
                }

                //check if pointer was obtained
                if (elementPtr != null)
                {
                    var value = this.GetValue(elementPtr);
                    // An unreadable field is reported as 0, so callers cannot tell it from a real
                    // 0. An unknown name or a missing pointer also returns 0.
                    return Single.IsNaN(value) ? 0.0f : value;
                }

                Tracer.Trace("ADJUSTMENT KEY NOT FOUND, GetValue");

                return 0.0f;
            }
            catch (Exception ex)
            {
                Tracer.Error($"CameraRawMac GetValue ERROR {ex}");
                return 0.0f;
            }
        }

        //obtain value from pointer
        private Single GetValue(DisposablePointer ptr)
        {
            Single value;

            // When the helper cannot read the field, NaN is returned and the stored notation flag
            // is kept.
            if (this._accessibilityFeatures.TryGetValueFromPtr(ptr.Ptr, true, out var valueString)) //obtain value as a string
            {
                // Recorded before the text is cleaned, and kept even if the parse below fails; it
                // shapes the next write to any field.
                this._controlValueTypePercentage = valueString.Contains("%");

                // The dialog shows positive values with '+' and percentages with '%', so both are
                // stripped before parsing (the write side sends the number alone).
                valueString = valueString.Trim('+', '%');

                // A negative value may be shown with the Unicode minus, which the parse does not take.
                valueString = valueString.Replace('−', '-');

                // Example: "+1,50%" trims to "1,50", becomes "1.50" and parses as 1.5; "−0,35"
                // becomes "-0.35" and parses as -0.35.
                valueString = valueString.Replace(',', '.');

                // Convert that string value to a float value
                if (Single.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }

                Tracer.Error("VALUE CONVERSION ERROR");
            }

            // An unreadable or unparsable value reads as NaN, so it is not taken for a real 0.
            return Single.NaN;
        }

        //set value to photoshop UI
        public void SetValue(String adjustmentName, Single newValue, Int32 numberOfDecimalPoints, Boolean addPlusToPositive)
        {
            try
            {
                ControlElements elementNameID;

                DisposablePointer elementPtr = null;

                if (Enum.TryParse(adjustmentName, out elementNameID))
                {
                    elementPtr = this.GetPtr(elementNameID);
                }

                //check if pointer was obtained
                if (elementPtr != null)
                {
                    // The inner result is not checked; a refused write is logged there as a
                    // warning and nothing more is logged here.
                    this.SetValue(elementPtr, newValue, numberOfDecimalPoints, addPlusToPositive);
                    return;
                }

                Tracer.Trace("PTR NOT FOUND, SetValue");
            }
            catch (Exception ex)
            {
                Tracer.Error($"CameraRawMac SetValue ERROR {ex}");
                return;
            }
        }

        //set value to pointer
        private Boolean SetValue(DisposablePointer ptr, Single newValue, Int32 numberOfDecimalPoints, Boolean addPlusToPositive)
        {
            // The plus sign goes only on values above zero. Zero gets no sign, and negatives get
            // their minus from the formatting.
            var signToAdd = newValue > 0.0f && addPlusToPositive ? "+" : "";

            // Round the value
            var valueRounded = Math.Round(newValue, numberOfDecimalPoints); //rounding

            // Format value string
            var valueString = valueRounded.ToString("F" + numberOfDecimalPoints);

            // A field read without a percent sign gets a comma separator: 1.5 with two decimals
            // and a plus becomes "+1,50". Before any read, the flag is false, so comma notation is
            // used.
            if (!this._controlValueTypePercentage) //check comma or percentage notation of value
            {
                valueString = valueString.Replace('.', ',');
            }

            // Set focus
            this._accessibilityFeatures.SetFocus(ptr, true);

            //send to Photoshop
            if (this._accessibilityFeatures.SetAttributeValue(ptr, signToAdd + valueString, true)) //set AXValue
            {
                // Setting the value alone does not apply it; the Return key press commits the
                // text.
                this._nativeMethodsMac.SendKeyboardShortcutWithPressType(VirtualKeyCode.Return, ModifierKey.None, 0, PressType.Tap); //insert AXValue by sending RETURN 

                return true;
            }

            // The field keeps its old value, and the caller gets false.
            Tracer.Warning("VALUE NOT SET");

            return false;
        }

        //change value from a delta
        public void ChangeValue(String adjustmentName, Single diff, Single minValue, Single maxValue, Int32 numberOfDecimalPoints, Boolean addPlusToPositive)
        {
            try
            {
                ControlElements elementNameID;
                DisposablePointer elementPtr = null;

                if (Enum.TryParse(adjustmentName, out elementNameID))
                {
                    elementPtr = this.GetPtr(elementNameID);
                }

                if (elementPtr != null)
                {
                    // Get current value
                    var value = this.GetValue(elementPtr);
                    // Calculate and change the value
                    value += diff;
                    // Clamped after adding the delta: current 95, delta 10, range -100 to 100
                    // gives 100. If the minimum exceeds the maximum, the maximum wins.
                    value = Math.Max(value, minValue);
                    value = Math.Min(value, maxValue);
                    // Set it, unless the current value could not be read (NaN stays NaN through the
                    // sum and the clamps), so the user's setting is not overwritten with the delta
                    if (!Single.IsNaN(value) && this.SetValue(elementPtr, value, numberOfDecimalPoints, addPlusToPositive))
                    {
                        return;
                    }
                }

                // Reached when no pointer was found, when the current value could not be read and
                // when the write was refused.
                Tracer.Trace("PTR NOT FOUND, ChangeValue");
            }
            catch (Exception ex)
            {
                Tracer.Error($"CameraRawMac ChangeValue ERROR {ex}");
            }
        }

        //obtain process ID from Photoshop
        private Int32 GetProcessId(ClientApplication photoshopApp)
        {
            try
            {
                // Names are tried in order, and the first one that resolves to an id other than -1
                // is used; none resolving gives -1.
                var bundles = photoshopApp.GetProcessOrBundleNames();

                for (var i = 0; i < bundles.Length; i += 1)
                {
                    var bundle = bundles[i];

                    var id = this._nativeMethodsMac.GetProcessId(bundle);

                    if (id != -1)
                    {
                        return id;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing or resolving names is logged and treated like no match.
                Tracer.Error($"GetProcessId ERROR {ex}");
                return -1;
            }

            return -1;
        }

        #region CAMERA RAW WINDOW MODES CHECK

        /// <summary>
        /// Matches when the second child's second entry equals this exact identifier.
        /// </summary>
        private Boolean AdobeCameraRawV11(ref List<List<string>> listOfLists)
        {
            return (listOfLists.Count > 1 && listOfLists[1].Count > 1 && listOfLists[1][1] == "AXRealityKit_swiftpm.AXVisualSupport.SystemContext.TestingPackageAsset-1.rkassets/mac_Corpus.usdz");
        }

        private Boolean AdobeCameraRawV12(ref List<List<string>> listOfLists)
        {
            // Matches when the second child reports no attributes and the third child's first
            // entry is AXColorWell.
            return (listOfLists.Count > 1 && listOfLists[1].Count == 0 && listOfLists[2][0] == "AXColorWell");
        }

        private Boolean AdobeCameraRawV15OrNewer(ref List<List<string>> listOfLists)
        {
            // Matches when the first child's second entry equals this exact identifier.
            return (listOfLists.Count > 1 && listOfLists[0].Count > 1 && listOfLists[0][1] == "AXRealityKit_com.apple.AXVisualSupport.SystemContext.content-rk-28927.rkassets/Intro/Iris.rkassets");
        }

        /// <summary>
        /// Standard lets every group be resolved, GroupLayout only the basic controls, and
        /// Unsupported none.
        /// </summary>
        private enum CameraRawToolType
        {
            Standard = 0,
            GroupLayout = 1,
            Unsupported = 2
        }

        #endregion

        /// <summary>
        /// Adjustment names from callers are parsed against these member names, so renaming a
        /// member changes which key a caller must send. CameraRawRoot belongs to no group and
        /// serves as the name in the root descriptor.
        /// </summary>
        private enum ControlElements
        {
            CameraRawRoot = 0,
            Tint = 1,
            Temperature = 2,
            Exposure = 3,
            Contrast = 4,
            Highlights = 5,
            Shadows = 6,
            Whites = 7,
            Blacks = 8,
            Texture = 9,
            Clarity = 10,
            Dehaze = 11,
            Vibrance = 12,
            Saturation = 13,
            ToneCurveHighlights = 14,
            ToneCurveLights = 15,
            ToneCurveDarks = 16,
            ToneCurveShadows = 17,
            SharpeningAmount = 18,
            SharpeningRadius = 19,
            SharpeningDetail = 20,
            SharpeningMasking = 21,
            NoiseReductionLuminance = 22,
            NoiseReductionLuminanceDetail = 23,
            NoiseReductionLuminanceContrast = 24,
            NoiseReductionColor = 25,
            NoiseReductionColorDetail = 26,
            NoiseReductionColorContrast = 27,
            HueReds = 28,
            HueOranges = 29,
            HueYellows = 30,
            HueGreens = 31,
            HueAquas = 32,
            HueBlues = 33,
            HuePurples = 34,
            HueMagentas = 35,
            SaturationReds = 36,
            SaturationOranges = 37,
            SaturationYellows = 38,
            SaturationGreens = 39,
            SaturationAquas = 40,
            SaturationBlues = 41,
            SaturationPurples = 42,
            SaturationMagentas = 43,
            LuminanceReds = 44,
            LuminanceOranges = 45,
            LuminanceYellows = 46,
            LuminanceGreens = 47,
            LuminanceAquas = 48,
            LuminanceBlues = 49,
            LuminancePurples = 50,
            LuminanceMagentas = 51,
            SplitToningHighlightsHue = 52,
            SplitToningHighlightsSaturation = 53,
            SplitToningBalance = 54,
            SplitToningShadowsHue = 55,
            SplitToningShadowsSaturation = 56,
            LensCorrectionsDistortionAmount = 57,
            LensCorrectionsDefringePurpleAmount = 58,
            LensCorrectionsDefringeGreenAmount = 59,
            LensCorrectionsVingettingAmount = 60,
            LensCorrectionsVingettingMidpoint = 61,
            GrainAmount = 62,
            GrainSize = 63,
            GrainRoughness = 64,
            PostCropVignettingAmount = 65,
            PostCropVignettingMidpoint = 66,
            PostCropVignettingRoundness = 67,
            PostCropVignettingFeather = 68,
            PostCropVignettingHighlights = 69,
            CalibrationShadowsTint = 70,
            CalibrationRedPrimaryHue = 71,
            CalibrationRedPrimarySaturation = 72,
            CalibrationGreenPrimaryHue = 73,
            CalibrationGreenPrimarySaturation = 74,
            CalibrationBluePrimaryHue = 75,
            CalibrationBluePrimarySaturation = 76,
        }
    }
}

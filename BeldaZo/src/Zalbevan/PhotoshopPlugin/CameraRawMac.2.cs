/*
 * Finds the Camera Raw window of the Photoshop process through the macOS accessibility API, and
 * reads or writes the text fields of its sliders by their position among the root's children.
 * IsOpen checks the window by its title and its child titles and, on the first success after a
 * false result, sets the AXFeatures root that GetPtr later searches. OnPhotoshopActivated
 * refreshes the process id and the stored root pointer under the same lock. GetPtr classifies the
 * child list as Full, Basic or Error, finds the first run of text-field children as long as the
 * element's group, and adds the element's offset. GetValue, SetValue and ChangeValue parse or
 * format the field text, and the sign seen by the last read decides the decimal separator of the
 * next write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BeldaZo.Native;
using NativeMac.Native;

namespace Zalbevan.PhotoshopPlugin
{
    public partial class CameraRawMac
    {
        /// <summary>
        /// Source of the activation event, of the IsActive check in IsOpen and of the process or
        /// bundle names used to find the PID.
        /// </summary>
        private readonly ClientApplication photoshopApplication;
        /// <summary>
        /// Accessibility wrapper built with the PID and the one descriptor in controlPanelTraits.
        /// Its PID is refreshed on each activation, and its RootPtr is the element whose children
        /// GetPtr searches.
        /// </summary>
        private readonly AXFeatures axFeatures;
        /// <summary>
        /// Used for the PID lookup and to send Return after a write. It is created before
        /// GetProcessId runs in the constructor, which needs it.
        /// </summary>
        private readonly NativeMethodsMac nativeMethodsMac;
        /// <summary>
        /// Holds only the CameraRawRoot descriptor with index path {0}, handed to AXFeatures at
        /// construction.
        /// </summary>
        private readonly List<AXDescriptor> controlPanelTraits;
        /// <summary>
        /// Stored by OnPhotoshopActivated. IsOpen reports false unless it is non-null with a
        /// non-zero pointer.
        /// </summary>
        private DisposablePointer cameraRawRootPtr;
        /// <summary>
        /// True once IsOpen has set the AXFeatures root. Every false result of IsOpen outside an
        /// exception clears it, so the next success sets the root again.
        /// </summary>
        private bool isFocused;
        private readonly INativeApi nativeApi;
        /// <summary>
        /// Shows the error balloons for disabled accessibility and for basic fields that cannot be
        /// found.
        /// </summary>
        private readonly INativeGui nativeGui;
        /// <summary>
        /// Value of a one-string child entry that marks a text field. Every slider lookup counts
        /// runs of consecutive entries equal to it.
        /// </summary>
        private const string AttrSubRole = "AXTextField";
        /// <summary>
        /// Length of the basic text-field run in the Full layout: the 13 elements from Temperature
        /// to Saturation, Vibrance included.
        /// </summary>
        private const int AttrRoleRightBoundOffset = 13;
        /// <summary>
        /// Length of the basic text-field run in the Basic layout. GetIndex maps only offsets 0 to
        /// 11 of it, and Vibrance has no offset there.
        /// </summary>
        private const int AttrRoleLeftBoundOffset = 16;

        /// <summary>
        /// Written by each read in GetValue(DisposablePointer), on whichever field, and read by the
        /// next SetValue(DisposablePointer) to pick the decimal separator.
        /// </summary>
        private bool isNegative;
        /// <summary>
        /// Lock taken by OnPhotoshopActivated and IsOpen around the PID, the root pointer and
        /// isFocused. GetPtr and the value methods run without it.
        /// </summary>
        private readonly object sync = new Object();

        /// <summary>
        /// Public methods take these names as strings through Enum.TryParse, so a name must match
        /// exactly; that call also accepts numeric strings and comma-separated names. Enum order
        /// does not set field positions: GetIndex puts Temperature before Tint. CameraRawRoot is in
        /// no group, so GetIndex returns -1 for it.
        /// </summary>
        private enum ControlElements
        {
            CameraRawRoot,
            Tint,
            Temperature,
            Exposure,
            Contrast,
            Highlights,
            Shadows,
            Whites,
            Blacks,
            Texture,
            Clarity,
            Dehaze,
            Vibrance,
            Saturation,
            ToneCurveHighlights,
            ToneCurveLights,
            ToneCurveDarks,
            ToneCurveShadows,
            SharpeningAmount,
            SharpeningRadius,
            SharpeningDetail,
            SharpeningMasking,
            NoiseReductionLuminance,
            NoiseReductionLuminanceDetail,
            NoiseReductionLuminanceContrast,
            NoiseReductionColor,
            NoiseReductionColorDetail,
            NoiseReductionColorContrast,
            HueReds,
            HueOranges,
            HueYellows,
            HueGreens,
            HueAquas,
            HueBlues,
            HuePurples,
            HueMagentas,
            SaturationReds,
            SaturationOranges,
            SaturationYellows,
            SaturationGreens,
            SaturationAquas,
            SaturationBlues,
            SaturationPurples,
            SaturationMagentas,
            LuminanceReds,
            LuminanceOranges,
            LuminanceYellows,
            LuminanceGreens,
            LuminanceAquas,
            LuminanceBlues,
            LuminancePurples,
            LuminanceMagentas,
            SplitToningHighlightsHue,
            SplitToningHighlightsSaturation,
            SplitToningBalance,
            SplitToningShadowsHue,
            SplitToningShadowsSaturation,
            LensCorrectionsDistortionAmount,
            LensCorrectionsDefringePurpleAmount,
            LensCorrectionsDefringeGreenAmount,
            LensCorrectionsVingettingAmount,
            LensCorrectionsVingettingMidpoint,
            GrainAmount,
            GrainSize,
            GrainRoughness,
            PostCropVignettingAmount,
            PostCropVignettingMidpoint,
            PostCropVignettingRoundness,
            PostCropVignettingFeather,
            PostCropVignettingHighlights,
            CalibrationShadowsTint,
            CalibrationRedPrimaryHue,
            CalibrationRedPrimarySaturation,
            CalibrationGreenPrimaryHue,
            CalibrationGreenPrimarySaturation,
            CalibrationBluePrimaryHue,
            CalibrationBluePrimarySaturation,
        }

        private enum CameraRawPanelState
        {
            None,
            Opened,
            Closed,
        }

        /// <summary>
        /// Chosen by CheckCameraRawToolType from the root's children. Basic changes the basic run
        /// length and offsets, Error blocks every lookup, and only Full resolves the non-basic
        /// groups.
        /// </summary>
        private enum CameraRawToolType
        {
            Full,
            Basic,
            Error,
        }

        /// <summary>
        /// Each group check must list exactly as many elements as the run length GetIndex searches
        /// for that group. Here that is 13 for Full, matching AttrRoleRightBoundOffset. An element
        /// added to a group also needs its own offset arm in GetIndex, or the switch's default
        /// gives -1.
        /// </summary>
        private bool IsBasicControlElement(ControlElements element)
            => element switch
            {
                ControlElements.Tint => true,
                ControlElements.Temperature => true,
                ControlElements.Exposure => true,
                ControlElements.Contrast => true,
                ControlElements.Highlights => true,
                ControlElements.Shadows => true,
                ControlElements.Whites => true,
                ControlElements.Blacks => true,
                ControlElements.Texture => true,
                ControlElements.Clarity => true,
                ControlElements.Dehaze => true,
                ControlElements.Vibrance => true,
                ControlElements.Saturation => true,
                _ => false,
            };

        /// <summary>
        /// Twenty-four elements that GetIndex folds onto eight positions, one per colour.
        /// </summary>
        private bool IsHSLControlElement(ControlElements element)
            => element switch
            {
                ControlElements.HueReds => true,
                ControlElements.HueOranges => true,
                ControlElements.HueYellows => true,
                ControlElements.HueGreens => true,
                ControlElements.HueAquas => true,
                ControlElements.HueBlues => true,
                ControlElements.HuePurples => true,
                ControlElements.HueMagentas => true,
                ControlElements.SaturationReds => true,
                ControlElements.SaturationOranges => true,
                ControlElements.SaturationYellows => true,
                ControlElements.SaturationGreens => true,
                ControlElements.SaturationAquas => true,
                ControlElements.SaturationBlues => true,
                ControlElements.SaturationPurples => true,
                ControlElements.SaturationMagentas => true,
                ControlElements.LuminanceReds => true,
                ControlElements.LuminanceOranges => true,
                ControlElements.LuminanceYellows => true,
                ControlElements.LuminanceGreens => true,
                ControlElements.LuminanceAquas => true,
                ControlElements.LuminanceBlues => true,
                ControlElements.LuminancePurples => true,
                ControlElements.LuminanceMagentas => true,
                _ => false,
            };

        /// <summary>
        /// Four elements, searched as a run of four text fields in the Full layout only.
        /// </summary>
        private bool IsToneCurveControlElement(ControlElements element)
            => element switch
            {
                ControlElements.ToneCurveHighlights => true,
                ControlElements.ToneCurveLights => true,
                ControlElements.ToneCurveDarks => true,
                ControlElements.ToneCurveShadows => true,
                _ => false,
            };

        /// <summary>
        /// Ten elements: four sharpening fields followed by six noise-reduction fields in
        /// GetIndex's offsets.
        /// </summary>
        private bool IsDetailControlElement(ControlElements element)
            => element switch
            {
                ControlElements.SharpeningAmount => true,
                ControlElements.SharpeningRadius => true,
                ControlElements.SharpeningDetail => true,
                ControlElements.SharpeningMasking => true,
                ControlElements.NoiseReductionLuminance => true,
                ControlElements.NoiseReductionLuminanceDetail => true,
                ControlElements.NoiseReductionLuminanceContrast => true,
                ControlElements.NoiseReductionColor => true,
                ControlElements.NoiseReductionColorDetail => true,
                ControlElements.NoiseReductionColorContrast => true,
                _ => false,
            };

        /// <summary>
        /// Five elements, looked up as a five-field run. The lens-corrections group uses the same
        /// length, so both searches land on the first five-field run among the children.
        /// </summary>
        private bool IsSplitToningControlElement(ControlElements element)
           => element switch
           {
               ControlElements.SplitToningHighlightsHue => true,
               ControlElements.SplitToningHighlightsSaturation => true,
               ControlElements.SplitToningBalance => true,
               ControlElements.SplitToningShadowsHue => true,
               ControlElements.SplitToningShadowsSaturation => true,
               _ => false,
           };

        private bool IsLensCorrectionsControlElement(ControlElements element)
            => element switch
            {
                ControlElements.LensCorrectionsDistortionAmount => true,
                ControlElements.LensCorrectionsDefringePurpleAmount => true,
                ControlElements.LensCorrectionsDefringeGreenAmount => true,
                ControlElements.LensCorrectionsVingettingAmount => true,
                ControlElements.LensCorrectionsVingettingMidpoint => true,
                _ => false,
            };

        /// <summary>
        /// Eight elements, the same run length as HSL, so both groups resolve against the first
        /// eight-field run.
        /// </summary>
        private bool IsEffectControlElement(ControlElements element)
            => element switch
            {
                ControlElements.GrainAmount => true,
                ControlElements.GrainSize => true,
                ControlElements.GrainRoughness => true,
                ControlElements.PostCropVignettingAmount => true,
                ControlElements.PostCropVignettingMidpoint => true,
                ControlElements.PostCropVignettingRoundness => true,
                ControlElements.PostCropVignettingFeather => true,
                ControlElements.PostCropVignettingHighlights => true,
                _ => false,
            };

        /// <summary>
        /// Seven elements, mapped in order from the shadows tint to the blue primary saturation.
        /// </summary>
        private bool IsCalibrationControlElement(ControlElements element)
            => element switch
            {
                ControlElements.CalibrationShadowsTint => true,
                ControlElements.CalibrationRedPrimaryHue => true,
                ControlElements.CalibrationRedPrimarySaturation => true,
                ControlElements.CalibrationGreenPrimaryHue => true,
                ControlElements.CalibrationGreenPrimarySaturation => true,
                ControlElements.CalibrationBluePrimaryHue => true,
                ControlElements.CalibrationBluePrimarySaturation => true,
                _ => false,
            };


        /// <summary>
        /// Builds the descriptor list, takes the GUI service from nativeApi, subscribes to
        /// activation and looks up the PID once. If no process is found yet, AXFeatures starts with
        /// -1 until an activation replaces it.
        /// </summary>
        public CameraRawMac(ClientApplication photoshopApplication, INativeApi nativeApi)
        {
            controlPanelTraits = new List<AXDescriptor>()
            {
                new AXDescriptor(ControlElements.CameraRawRoot.ToString(), new List<int> { 0 }),
            };
            this.nativeApi = nativeApi;
            nativeGui = nativeApi.GetNativeGui();

            photoshopApplication.ApplicationActivated += (a, b) => OnPhotoshopActivated();
            this.photoshopApplication = photoshopApplication;
            nativeMethodsMac = new NativeMethodsMac(null);

            axFeatures = new AXFeatures(GetProcessId(this.photoshopApplication), controlPanelTraits);
        }

        /// <summary>
        /// Runs on each activation: looks up the PID again and stores the AXFeatures root pointer
        /// in cameraRawRootPtr. When accessibility is off, a balloon is shown and the earlier
        /// pointer, possibly null, stays.
        /// </summary>
        private void OnPhotoshopActivated()
        {
            lock (sync)
            {
                axFeatures.PID = GetProcessId(photoshopApplication);
                if (!CheckAXFeatures())
                {
                    return;
                }
                cameraRawRootPtr = axFeatures.ReturnRootPtr();
            }
        }

        /// <summary>
        /// Sets the AXFeatures root to child path {0} and returns nothing. GetPtr reads the new
        /// root later through axFeatures.RootPtr.
        /// </summary>
        private void GetCameraRawRootPtr()
        {
            axFeatures.SetRootPtr(new List<int> { 0 });
        }

        /// <summary>
        /// Returns the index of the first entry that starts count consecutive entries, each holding
        /// exactly one string whose item at index equals target. Index must be 0, since only
        /// one-string entries are read. An entry with two strings breaks a run even if its first
        /// string matches. A longer run also matches, and its first count entries are taken.
        /// Example with target T and count 3: in A, T, T, X, T, T, T a run starts at 1 and X resets
        /// it, then a run at 4 reaches three at 6, so 4 is returned.
        /// </summary>
        private int FindConsecutiveAttributes(List<List<string>> attributeList, int index, string target, int count)
        {
            int currentCount = 0;
            int startIndex = -1;

            for (int i = 0; i < attributeList.Count; i += 1)
            {
                if (attributeList[i].Count == 1 && attributeList[i][index] == target)
                {
                    startIndex = startIndex == -1 ? i : startIndex;
                    currentCount += 1;
                }
                else
                {
                    startIndex = -1;
                    currentCount = 0;
                }

                // Stopping as soon as count is reached makes the result the start of the first
                // qualifying run.
                if (currentCount == count)
                {
                    break;
                }
            }

            // If the list ends inside a run shorter than count, -1 is returned as when no run
            // was found.
            return currentCount == count ? startIndex : -1;
        }

        /// <summary>
        /// Maps an element to the child index of its text field: one run search for its group, then
        /// a fixed offset into that run. -1 means the layout lacks the field. Example, Full layout
        /// with the basic run starting at child 5: Temperature is 5, Tint 6, Vibrance 16,
        /// Saturation 17. In the Basic layout with the run at 5, Saturation is 16 and Vibrance -1.
        /// </summary>
        private int GetIndex(List<List<string>> attributeList, ControlElements element, CameraRawToolType type)
        {
            int startIndex;

            if (IsBasicControlElement(element))
            {
                if (type == CameraRawToolType.Error)
                {
                    return -1; // SIGNAL ERROR
                }

                // Error has already returned, so Full searches 13 fields and Basic 16.
                int numOfChildren = type == CameraRawToolType.Basic ? AttrRoleLeftBoundOffset : AttrRoleRightBoundOffset;

                // START OF BASIC CONTROL PANELS ELEMENTS
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);

                if (startIndex == -1)
                {
                    return -1; // BASIC CONTROLS NOT FOUND
                }

                // Temperature, not Tint, sits at offset 0. Basic has no Vibrance field, so
                // Saturation moves down from offset 12 to 11.
                return element switch
                {
                    ControlElements.Temperature => startIndex,
                    ControlElements.Tint => startIndex + 1,
                    ControlElements.Exposure => startIndex + 2,
                    ControlElements.Contrast => startIndex + 3,
                    ControlElements.Highlights => startIndex + 4,
                    ControlElements.Shadows => startIndex + 5,
                    ControlElements.Whites => startIndex + 6,
                    ControlElements.Blacks => startIndex + 7,
                    ControlElements.Texture => startIndex + 8,
                    ControlElements.Clarity => startIndex + 9,
                    ControlElements.Dehaze => startIndex + 10,
                    ControlElements.Vibrance => type == CameraRawToolType.Full ? startIndex + 11 : -1,
                    ControlElements.Saturation => type == CameraRawToolType.Full ? startIndex + 12 : startIndex + 11,
                    _ => -1
                };
            }

            // Every group search starts at child 0 and accepts the first run at least as long as
            // the group. The group's fields must therefore form the first such run; a four-field
            // search also stops inside any earlier, longer run.
            if (IsToneCurveControlElement(element))
            {
                // The non-basic groups resolve in the Full layout only.
                if (type != CameraRawToolType.Full)
                {
                    return -1;
                }

                int numOfChildren = 4;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                return element switch
                {
                    ControlElements.ToneCurveHighlights => startIndex,
                    ControlElements.ToneCurveLights => startIndex + 1,
                    ControlElements.ToneCurveDarks => startIndex + 2,
                    ControlElements.ToneCurveShadows => startIndex + 3,
                    _ => -1
                };
            }

            if (IsDetailControlElement(element))
            {
                if (type != CameraRawToolType.Full) { return -1; }

                int numOfChildren = 10;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                return element switch
                {
                    ControlElements.SharpeningAmount => startIndex,
                    ControlElements.SharpeningRadius => startIndex + 1,
                    ControlElements.SharpeningDetail => startIndex + 2,
                    ControlElements.SharpeningMasking => startIndex + 3,
                    ControlElements.NoiseReductionLuminance => startIndex + 4,
                    ControlElements.NoiseReductionLuminanceDetail => startIndex + 5,
                    ControlElements.NoiseReductionLuminanceContrast => startIndex + 6,
                    ControlElements.NoiseReductionColor => startIndex + 7,
                    ControlElements.NoiseReductionColorDetail => startIndex + 8,
                    ControlElements.NoiseReductionColorContrast => startIndex + 9,
                    _ => -1
                };
            }

            if (IsHSLControlElement(element))
            {
                if (type != CameraRawToolType.Full) { return -1; }

                int numOfChildren = 8;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                // Hue, Saturation and Luminance of one colour share an index, so these three names
                // reach the same field.
                return element switch
                {
                    ControlElements.HueReds or ControlElements.SaturationReds or ControlElements.LuminanceReds => startIndex,
                    ControlElements.HueOranges or ControlElements.SaturationOranges or ControlElements.LuminanceOranges => startIndex + 1,
                    ControlElements.HueYellows or ControlElements.SaturationYellows or ControlElements.LuminanceYellows => startIndex + 2,
                    ControlElements.HueGreens or ControlElements.SaturationGreens or ControlElements.LuminanceGreens => startIndex + 3,
                    ControlElements.HueAquas or ControlElements.SaturationAquas or ControlElements.LuminanceAquas => startIndex + 4,
                    ControlElements.HueBlues or ControlElements.SaturationBlues or ControlElements.LuminanceBlues => startIndex + 5,
                    ControlElements.HuePurples or ControlElements.SaturationPurples or ControlElements.LuminancePurples => startIndex + 6,
                    ControlElements.HueMagentas or ControlElements.SaturationMagentas or ControlElements.LuminanceMagentas => startIndex + 7,
                    _ => -1
                };
            }

            if (IsSplitToningControlElement(element))
            {
                if (type != CameraRawToolType.Full) { return -1; }

                int numOfChildren = 5;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                return element switch
                {
                    ControlElements.SplitToningHighlightsHue => startIndex,
                    ControlElements.SplitToningHighlightsSaturation => startIndex + 1,
                    ControlElements.SplitToningBalance => startIndex + 2,
                    ControlElements.SplitToningShadowsHue => startIndex + 3,
                    ControlElements.SplitToningShadowsSaturation => startIndex + 4,
                    _ => -1
                };
            }

            if (IsLensCorrectionsControlElement(element))
            {
                if (type != CameraRawToolType.Full) { return -1; }

                int numOfChildren = 5;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                return element switch
                {
                    ControlElements.LensCorrectionsDistortionAmount => startIndex,
                    ControlElements.LensCorrectionsDefringePurpleAmount => startIndex + 1,
                    ControlElements.LensCorrectionsDefringeGreenAmount => startIndex + 2,
                    ControlElements.LensCorrectionsVingettingAmount => startIndex + 3,
                    ControlElements.LensCorrectionsVingettingMidpoint => startIndex + 4,
                    _ => -1
                };
            }

            if (IsEffectControlElement(element))
            {
                if (type != CameraRawToolType.Full) { return -1; }

                int numOfChildren = 8;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                return element switch
                {
                    ControlElements.GrainAmount => startIndex,
                    ControlElements.GrainSize => startIndex + 1,
                    ControlElements.GrainRoughness => startIndex + 2,
                    ControlElements.PostCropVignettingAmount => startIndex + 3,
                    ControlElements.PostCropVignettingMidpoint => startIndex + 4,
                    ControlElements.PostCropVignettingRoundness => startIndex + 5,
                    ControlElements.PostCropVignettingFeather => startIndex + 6,
                    ControlElements.PostCropVignettingHighlights => startIndex + 7,
                    _ => -1
                };
            }

            if (IsCalibrationControlElement(element))
            {
                if (type != CameraRawToolType.Full) { return -1; }

                int numOfChildren = 7;
                startIndex = FindConsecutiveAttributes(attributeList, 0, AttrSubRole, numOfChildren);
                if (startIndex == -1)
                {
                    return -1;
                }

                return element switch
                {
                    ControlElements.CalibrationShadowsTint => startIndex,
                    ControlElements.CalibrationRedPrimaryHue => startIndex + 1,
                    ControlElements.CalibrationRedPrimarySaturation => startIndex + 2,
                    ControlElements.CalibrationGreenPrimaryHue => startIndex + 3,
                    ControlElements.CalibrationGreenPrimarySaturation => startIndex + 4,
                    ControlElements.CalibrationBluePrimaryHue => startIndex + 5,
                    ControlElements.CalibrationBluePrimarySaturation => startIndex + 6,
                    _ => -1
                };
            }

            // Elements outside every group reach here, such as CameraRawRoot or an undefined value
            // parsed from a number.
            return -1;
        }

        /// <summary>
        /// Shows an error balloon on each failed check. OnPhotoshopActivated stops on false, while
        /// IsOpen calls it without using the result.
        /// </summary>
        private bool CheckAXFeatures()
        {
            if (axFeatures == null || !axFeatures.Enabled) // We need to check whether or not AXFeatures are enabled before proceeding.
            {
                nativeGui.ShowBalloonTip(PluginResources.GetPluginResourceString("Zalbevan.Photoshop.Plugin.Balloon.AXErroTitle"),
                    PluginResources.GetPluginResourceString("Zalbevan.Photoshop.Plugin.Balloon.AXErroMessage"), BalloonTipIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports whether the Camera Raw window is up: Photoshop must be active, the stored root
        /// pointer must be set, and the child at path {0} of that root must pass IsOpenCheck. Any
        /// exception gives false.
        /// </summary>
        public bool IsOpen()
        {
            try
            {
                lock (sync)
                {
                    if (photoshopApplication.IsActive())
                    {
                        if (cameraRawRootPtr != null && cameraRawRootPtr.Ptr != IntPtr.Zero)
                        {
                            // Called only for its balloon; the outcome does not stop the check.
                            CheckAXFeatures();

                            var tmpDisposablePointer = axFeatures.FindElementPointerByIndexPath(cameraRawRootPtr.Ptr, new List<int> { 0 });
                            if (tmpDisposablePointer != null && tmpDisposablePointer.Ptr != IntPtr.Zero && IsOpenCheck(tmpDisposablePointer.Ptr)) // Compare title of Camera Raw window
                            {
                                // The AXFeatures root is set only on the first success since the
                                // last false result, so repeated polls do not walk the tree again.
                                if (!isFocused)
                                {
                                    GetCameraRawRootPtr();
                                    isFocused = true;
                                }

                                Tracer.Trace("CameraRaw is open");
                                return true;
                            }
                        }

                        // Control falls through here on every failed check while Photoshop is
                        // active, so both traces are written and isFocused is cleared.
                        Tracer.Trace("Camera root is null!");
                    }

                    Tracer.Trace("Photoshop is not active!");
                    isFocused = false;
                    return false;
                }
            }
            catch
            {
                // An exception leaves isFocused as it was.
                Tracer.Trace("Camera Raw: Photoshop is not open!");
                return false;
            }
        }


        /// <summary>
        /// Accepts the window only when three tests hold: its title begins with a listed title, at
        /// least one child matches a quick-access or adjustment name, and at least one child
        /// matches a notification name. Child entries are title and role pairs. A match needs the
        /// exact name and an empty second string.
        /// </summary>
        private bool IsOpenCheck(IntPtr element)
        {
            var titleList = axFeatures.GetAttributes(element, new List<string> { AttrTitle });
            // A missing title becomes an empty string, which starts with none of the listed
            // titles, so the check fails.
            var title = titleList.Count > 0 ? titleList[0] : "";

            var children = new List<string> { AttrTitle, AttrRole };

            var childrenTitleList = axFeatures.GetChildrenAtributes(element, children);

            bool isImage = false, isPluginsStart = false, isPluginsEnd = false;

            // Names are compared exactly, spelling included. CheckCameraRawToolType uses the same
            // crop entry.
            string[] adjustmentsArray =
                {
                    "Basic", "Crop & Straigthen", "Filter", "Filter 2", "Filter 3", "Filter 4", "Tone Curve", "Histogram",
                    "HSL / Grayscale", "Split Toning", "Detail", "Lens Corrections", "Effects", "Camera Calibration",
                    "Masking", "Aperture Priority", "Curvature", "Linear Gradient", "Radial Gradient", "Adjustment Brush",
                    "Graduated Filter", "Radial Filter", "Spot Removal", "Red Eye Removal", "Spot Removal Pin", "Guided Upright", "Rotation Handles",
                    "Perspective Center Marker", "Auto Lens Correction", "Crop Anchor Point"
                };

            string[] pluginQuickAccessArray =
                {
                    "Tone Keys", "Graduated Filter Center Marker", "Perspective Left Arrow", "Perspective Right Arrow",
                    "Perspective Up Arrow", "Perspective Down Arrow", "Perspective Close", "Graduated Filter Up & Down Arrows"
                };

            string[] notifyArray =
                {
                    "Error parsing preferences File", "Embedded updated to link", "Sign in to get more out of Creative Cloud",
                    "Local adjustment error", "Failing to get swatch colors", "New supported cameras!",
                    "Some supported cameras have been updated!", "New Profiles"
                };


            // Children with other than two strings are ignored.
            foreach (var childElement in childrenTitleList)
            {
                if (childElement.Count == 2)
                {
                    foreach (var quickAccess in pluginQuickAccessArray)
                    {
                        if (childElement[0] == quickAccess && childElement[1] == "")
                        {
                            isPluginsStart = true;
                            break;
                        }
                    }

                    foreach (var adjustment in adjustmentsArray)
                    {
                        if (childElement[0] == adjustment && childElement[1] == "")
                        {
                            isPluginsEnd = true;
                            break;
                        }
                    }

                    foreach (var n in notifyArray)
                    {
                        if (childElement[0] == n && childElement[1] == "")
                        {
                            isImage = true;
                            break;
                        }
                    }
                }
            }

            bool returnValue = false;
            List<string> knownCameraRawTitleBars = new List<string>()
            {
                "Adobe Camera Raw", "Camera Raw", "Adobe Camera RAW", "Camera RAW",
                "Adobe Camera Raw 17.3", "Camera Raw 17.3", "Adobe Camera RAW 17.3", "Camera RAW 17.3",
                "Adobe Camera Raw 17.2", "Camera Raw 17.2", "Adobe Camera RAW 17.2", "Camera RAW 17.2",
                "Adobe Camera Raw 17.1", "Camera Raw 17.1", "Adobe Camera RAW 17.1", "Camera RAW 17.1",
                "Adobe Camera Raw 17.0", "Camera Raw 17.0", "Adobe Camera RAW 17.0", "Camera RAW 17.0",
                "Adobe Camera Raw 15.4", "Camera Raw 15.4", "Adobe Camera RAW 15.4", "Camera RAW 15.4",
                "Adobe Camera Raw 15.3", "Camera Raw 15.3", "Adobe Camera RAW 15.3", "Camera RAW 15.3",
                "Adobe Camera Raw 15.2", "Camera Raw 15.2", "Adobe Camera RAW 15.2", "Camera RAW 15.2",
                "Adobe Camera Raw 15.1", "Camera Raw 15.1", "Adobe Camera RAW 15.1", "Camera RAW 15.1",
                "Adobe Camera Raw 15.0", "Camera Raw 15.0", "Adobe Camera RAW 15.0", "Camera RAW 15.0",
                "Adobe Camera Raw 14.4", "Camera Raw 14.4", "Adobe Camera RAW 14.4", "Camera RAW 14.4",
                "Adobe Camera Raw 14.3", "Camera Raw 14.3", "Adobe Camera RAW 14.3", "Camera RAW 14.3",
                "Adobe Camera Raw 14.2", "Camera Raw 14.2", "Adobe Camera RAW 14.2", "Camera RAW 14.2",
                "Adobe Camera Raw 14.1", "Camera Raw 14.1", "Adobe Camera RAW 14.1", "Camera RAW 14.1",
                "Adobe Camera Raw 14.0", "Camera Raw 14.0", "Adobe Camera RAW 14.0", "Camera RAW 14.0",
                "Adobe Camera Raw 13.3", "Camera Raw 13.3", "Adobe Camera RAW 13.3", "Camera RAW 13.3",
                "Adobe Camera Raw 13.2", "Camera Raw 13.2", "Adobe Camera RAW 13.2", "Camera RAW 13.2",
                "Adobe Camera Raw 13.1", "Camera Raw 13.1", "Adobe Camera RAW 13.1", "Camera RAW 13.1",
                "Adobe Camera Raw 13.0", "Camera Raw 13.0", "Adobe Camera RAW 13.0", "Camera RAW 13.0",
                "Adobe Camera Raw 12.4", "Camera Raw 12.4", "Adobe Camera RAW 12.4", "Camera RAW 12.4",
                "Adobe Camera Raw 12.3", "Camera Raw 12.3", "Adobe Camera RAW 12.3", "Camera RAW 12.3",
                "Adobe Camera Raw 12.2", "Camera Raw 12.2", "Adobe Camera RAW 12.2", "Camera RAW 12.2",
                "Adobe Camera Raw 12.1", "Camera Raw 12.1", "Adobe Camera RAW 12.1", "Camera RAW 12.1",
                "Adobe Camera Raw 12.0", "Camera Raw 12.0", "Adobe Camera RAW 12.0", "Camera RAW 12.0"
            };
            foreach (var knownTitle in knownCameraRawTitleBars)
            {
                // StartsWith makes each entry a prefix, so a title made of a listed entry followed
                // by more text also passes. The comparison uses the current culture.
                if (title.StartsWith(knownTitle))
                {
                    returnValue = true;
                    Tracer.Trace("CameraRaw window title: " + title);
                    break;
                }
            }

            // Example: a matching title with an adjustment child but no notification child gives
            // false.
            return (isPluginsStart || isPluginsEnd) && isImage && returnValue;
        }

        public void UpdateControlsList()
        {
            // DO NOTHING - JUST FOR COMPATIBILITY BETWEEN MAC/WIN VERSIONS
        }
        public void Activate()
        {
            // DO NOTHING - JUST FOR COMPATIBILITY
        }


        /// <summary>
        /// Classifies the layout from the first two children. A first child whose second string is
        /// "Histogram" means Basic. A first child titled "Filter", or a second child titled
        /// "Filter" or the crop entry, each with an empty second string, means Error. Anything
        /// else, an empty list included, is Full. The Basic test runs first and wins over the Error
        /// patterns.
        /// </summary>
        private CameraRawToolType CheckCameraRawToolType(List<List<string>> attributeList)
        {
            bool checkForErrorWindowType1() => attributeList.Count > 0 && attributeList[0].Count > 1
                && attributeList[0][0] == "Filter" && attributeList[0][1] == "";
            bool checkForErrorWindowType2() => attributeList.Count > 0 && attributeList[0].Count > 0
                && attributeList[1][0] == "Filter" && attributeList[1][1] == "";
            bool checkForErrorWindowType3() => attributeList.Count > 0 && attributeList[0].Count > 0
                && attributeList[1][0] == "Crop & Straigthen" && attributeList[1][1] == "";

            CameraRawToolType currentToolType;
            if (attributeList.Count > 0 && attributeList[0].Count > 1 && attributeList[0][1] == "Histogram")
            {
                currentToolType = CameraRawToolType.Basic;
            }
            else if (checkForErrorWindowType1() || checkForErrorWindowType2() || checkForErrorWindowType3())
            {
                currentToolType = CameraRawToolType.Error;
            }
            else
            {
                currentToolType = CameraRawToolType.Full;
            }

            Tracer.Trace($"Camera Raw: Type - {currentToolType}");
            return currentToolType;
        }

        /// <summary>
        /// Resolves an element to its text-field pointer under axFeatures.RootPtr, the root that
        /// IsOpen sets. Returns null when the layout is Error, the needed run is absent or the
        /// element has no index. The child list is read once and serves the layout type, the check
        /// and the index.
        /// </summary>
        private DisposablePointer GetPtr(ControlElements element)
        {
            DisposablePointer disposablePtr = null;

            List<List<string>> attributeList = axFeatures.GetChildrenAtributes(axFeatures.RootPtr.Ptr, new List<string> { AttrTitle, AttrRole });
            var currentType = CheckCameraRawToolType(attributeList);

            if (CheckPanelValidity(attributeList, currentType, element))
            {
                var index = GetIndex(attributeList, element, currentType);
                if (index != -1)
                {
                    disposablePtr = axFeatures.FindElementPointerByIndexPath(axFeatures.RootPtr.Ptr, new List<int> { index });
                }
            }

            return disposablePtr;
        }


        /// <summary>
        /// In the Full layout, non-basic elements pass at once and GetIndex does their search,
        /// while basic elements need a 13-field run. In the Basic layout, any element needs a
        /// 16-field run, so a non-basic element passes here and then gets -1 from GetIndex. The
        /// Error layout fails without a balloon.
        /// </summary>
        bool CheckPanelValidity(List<List<string>> attributeList, CameraRawToolType type, ControlElements element)
        {
            switch (type)
            {
                case CameraRawToolType.Full:
                    if (!IsBasicControlElement(element))
                    {
                        return true;
                    }

                    if (FindConsecutiveAttributes(attributeList, 0, AttrSubRole, AttrRoleRightBoundOffset) != -1)
                    {
                        return true;
                    }

                    nativeGui.ShowBalloonTip(
                        PluginResources.GetPluginResourceString("Zalbevan.Photoshop.Plugin.Balloon.BasicTitle"),
                        PluginResources.GetPluginResourceString(
                            "Zalbevan.Photoshop.Plugin.Balloon.BasicMessage"), BalloonTipIcon.Error);
                    Tracer.Error("Camera Raw: Unable to find the requested element.");
                    return false;
                case CameraRawToolType.Basic:
                    if (FindConsecutiveAttributes(attributeList, 0, AttrSubRole, AttrRoleLeftBoundOffset) == -1)
                    {
                        nativeGui.ShowBalloonTip(
                            PluginResources.GetPluginResourceString("Zalbevan.Photoshop.Plugin.Balloon.BasicTitle"),
                            PluginResources.GetPluginResourceString("Zalbevan.Photoshop.Plugin.Balloon.BasicMessage"),
                            BalloonTipIcon.Error);
                        Tracer.Error("Camera Raw: Unable to find the requested element.");
                        return false;
                    }
                    return true;
                case CameraRawToolType.Error:
                    Tracer.Error("Camera Raw: Unable to find the requested element.");
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns 0 whenever the name does not parse, no field is found, the text cannot be read
        /// or parsed, or an exception occurs. Callers cannot tell such a failure from a real 0.
        /// </summary>
        public float GetValue(string adjustmentName)
        {
            float val = 0;
            try
            {
                DisposablePointer disposablePtr = null;
                if (Enum.TryParse(adjustmentName, out ControlElements element))
                {
                    disposablePtr = GetPtr(element);
                    if (disposablePtr != null)
                    {
                        var value = GetValue(disposablePtr);
                        return float.IsNaN(value) ? 0 : value;
                    }
                }

                // After a failed parse, element holds the default CameraRawRoot. The same message
                // is written when the name parsed but no field was found.
                Tracer.Trace($"Camera Raw: {element} - is not known ControlElement.");
            }
            catch (Exception e)
            {
                Tracer.Error($"Camera Raw: GetValue Exception: {e}");
                return 0;
            }

            return val;
        }

        /// <summary>
        /// Reads the field text and parses it as a float after cleaning it up. A sign written as
        /// the Unicode minus "−" is turned into "-" so AllowLeadingSign accepts it. isNegative
        /// also records it. A value that cannot be read or parsed gives NaN, not a real 0.
        /// </summary>
        private float GetValue(DisposablePointer disposablePtr)
        {
            if (!axFeatures.TryGetValueFromPtr(disposablePtr.Ptr, true, out var valueString))
            {
                return float.NaN;
            }

            // Set before the parse, so even text that then fails to parse updates it.
            isNegative = valueString.Contains("−");
            valueString = valueString.Replace("−", "-");
            // Trim removes percent signs only at the ends.
            valueString = valueString.Trim('%');
            // A comma becomes a point, so "−12,5%" ends as "-12.5" and parses to -12.5. Text with
            // both a grouping comma and a point then holds two points and gives NaN.
            valueString = valueString.Replace(',', '.');
            if (float.TryParse(
                    valueString,
                        NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out var result))
            {
                return result;
            }

            Tracer.Error("Camera Raw: Value parse failed");
            return float.NaN;
        }


        /// <summary>
        /// Writes newValue without reading the field first, so the separator choice rests on
        /// isNegative from the last read of any field. Every failure is traced and swallowed.
        /// </summary>
        public void SetValue(string adjustmentName, float newValue, int numberOfDecimalPoints, bool addPlusToPositive)
        {
            try
            {
                DisposablePointer disposablePtr = null;
                if (Enum.TryParse(adjustmentName, out ControlElements element))
                {
                    disposablePtr = GetPtr(element);
                    if (disposablePtr != null)
                    {
                        SetValue(disposablePtr, newValue, numberOfDecimalPoints, addPlusToPositive);
                        return;
                    }
                }

                Tracer.Trace("Camera Raw: Set value coudn't be performed!");
            }
            catch (Exception e)
            {
                Tracer.Error($"Camera Raw: SetValue Exception: {e}");
            }
        }

        /// <summary>
        /// Formats and writes a value, then sends Return, and returns false when the write is
        /// refused. Example: 2.5 with 0 decimals rounds to 2 under Math.Round's default to-even
        /// rule, and with addPlusToPositive gives "+2".
        /// </summary>
        private bool SetValue(DisposablePointer disposablePtr, float value, int numberOfDecimalPoints, bool addPlusToPositive)
        {
            // Zero and negative values never get a plus sign; a negative keeps the hyphen from
            // formatting.
            string prefix = (value > 0 && addPlusToPositive) ? "+" : "";

            var roundedValueString = Math.Round((double)value, numberOfDecimalPoints);
            // F formatting uses the current culture, so the separator in this string depends on it
            // before the replacement below.
            string valueString = roundedValueString.ToString("F" + numberOfDecimalPoints);
            // After a non-negative read the point becomes a comma, so "1.26" becomes "1,26". After
            // a negative read the string is left as formatted.
            if (!isNegative)
            {
                valueString = valueString.Replace('.', ',');
            }

            // Focus is set before the text is written.
            axFeatures.SetFocus(disposablePtr, true);
            if (axFeatures.SetAttributeValue(disposablePtr, prefix + valueString, true))
            {
                // Return is sent only after a successful write.
                nativeMethodsMac.SendKeyboardShortcutWithPressType(VirtualKeyCode.Return, ModifierKey.None, false, PressType.Hold);
                return true;
            }

            Tracer.Warning("Camera Raw: Couldn't set value");
            return false;
        }


        /// <summary>
        /// Reads the current value, adds diff, and clamps the result to [minValue, maxValue] before
        /// writing it. Example: a current value of 95, a diff of 10 and a max of 100 write 100.
        /// When the current value cannot be read, nothing is written, so the user's setting stays.
        /// </summary>
        public void ChangeValue(string adjustmentName, float diff, float minValue, float maxValue, int numberOfDecimalPoints, bool addPlusToPositive)
        {
            try
            {
                DisposablePointer disposablePtr = null;
                if (Enum.TryParse(adjustmentName, out ControlElements element))
                {
                    disposablePtr = GetPtr(element);
                    if (disposablePtr != null)
                    {
                        // This read also sets isNegative, so the write is formatted by the old
                        // value's sign. A current -5 plus a diff of 10 with 1 decimal writes
                        // "5.0", the point kept.
                        var prevValue = GetValue(disposablePtr);
                        prevValue += diff;
                        // Max then Min means maxValue wins when minValue exceeds it: min 10, max 5
                        // and a sum of 7 give 10, then 5.
                        prevValue = Math.Max(prevValue, minValue);
                        prevValue = Math.Min(prevValue, maxValue);
                        // A failed read (NaN, which the sum and the clamps keep) writes nothing.
                        if (!float.IsNaN(prevValue) && SetValue(disposablePtr, prevValue, numberOfDecimalPoints, addPlusToPositive))
                        {
                            return;
                        }
                    }
                }

                // Reached on an unknown name, a missing field, a failed read or a refused write.
                Tracer.Trace("Camera Raw: ChangeValue coudn't be performed!");
            }
            catch (Exception e)
            {
                Tracer.Error($"Camera Raw: ChangeValue Exception: {e}");
            }
        }

        /// <summary>
        /// Returns the first PID other than -1 found for the names in their order, so earlier names
        /// take precedence. Returns -1 for an empty list, no match or an exception.
        /// </summary>
        private int GetProcessId(ClientApplication clientApplication)
        {
            int pid;
            
            try
            {
                var prosessNames = clientApplication.GetProcessOrBundleNames();
                for (int prosessListIterator = 0; prosessListIterator < prosessNames.Length; prosessListIterator++)
                {
                    pid = nativeMethodsMac.GetProcessId(prosessNames[prosessListIterator]);
                    if (pid != -1)
                    {
                        return pid;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error($"Camera Raw: GetProcessId Exception: {e}");
            }

            return -1;
        }
    }
}

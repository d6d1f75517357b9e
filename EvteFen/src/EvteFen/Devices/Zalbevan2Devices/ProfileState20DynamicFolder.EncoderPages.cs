namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Linq;

    public partial class ProfileState20DynamicFolder
    {
        /// <summary>
        /// Spreads the folder's adjustments over encoder pages as the touch pages spread its
        /// commands: the rotate and press actions go to the same encoder, one page per set of
        /// encoders the device has; at least one page, "Page 1", always remains.
        /// </summary>
        private static void UpdateEncoderPages(PluginWrapperDynamicFolder dynamicFolder, ProfileLayoutMode20 profileLayoutMode, DeviceType deviceType)
        {
            var numberOfEncoders = SupportedDevices.GetNumberOfEncoders(deviceType);
            var profileLayoutWorkspace = profileLayoutMode.Workspaces[0];
            profileLayoutMode.EncoderPages.Clear();
            profileLayoutWorkspace.EncoderPageNames.Clear();

            if (numberOfEncoders > 0)
            {
                // Device-specific names are preferred, then the generic list.
                var rotateActionNames = (dynamicFolder.GetEncoderRotateActionNames(deviceType) ?? dynamicFolder.GetEncoderRotateActionNames() ?? Array.Empty<String>()).ToArray();
                var pressActionNames = (dynamicFolder.GetEncoderPressActionNames(deviceType) ?? dynamicFolder.GetEncoderPressActionNames() ?? Array.Empty<String>()).ToArray();
                var count = Math.Max(rotateActionNames.Length, pressActionNames.Length);

                var encoderPage = (ProfileLayoutEncoderPage)null;
                for (var i = 0; i < count; i++)
                {
                    if (i % numberOfEncoders == 0)
                    {
                        encoderPage = new ProfileLayoutEncoderPage(numberOfEncoders, $"Page {(i / numberOfEncoders) + 1}");
                        profileLayoutMode.EncoderPages.Add(encoderPage);
                        profileLayoutWorkspace.EncoderPageNames.Add(encoderPage.Name);
                    }

                    var encoder = encoderPage.Controls[i % numberOfEncoders];
                    encoder.RotateAction = i < rotateActionNames.Length ? rotateActionNames[i] : null;
                    encoder.PressAction = i < pressActionNames.Length ? pressActionNames[i] : null;
                }
            }

            if (profileLayoutMode.EncoderPages.Count == 0)
            {
                var encoderPage = new ProfileLayoutEncoderPage(Math.Max(numberOfEncoders, 1), "Page 1");
                profileLayoutMode.EncoderPages.Add(encoderPage);
                profileLayoutWorkspace.EncoderPageNames.Add(encoderPage.Name);
            }

            Tracer.Trace($"{profileLayoutMode.EncoderPages.Count} encoder pages created.");
        }
    }
}

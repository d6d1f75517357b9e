/*
 * Models of the touch console family; each DisplayName attribute holds the label given to its
 * model.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    public enum Zalbevan2DeviceSubType
    {
        [DisplayName("Unknown")]
        None = 0,
        [DisplayName("Zalbevan Live")]
        Zalbevan30 = 1,
        [DisplayName("Zalbevan Live CR")]
        Zalbevan31 = 2,
        [DisplayName("Zalbevan CT")]
        Zalbevan20 = 3,
        [DisplayName("Zalbevan CT CR")]
        Zalbevan21 = 4,

        // The names the device code gives the models.
        Unknown = None,
        /// <summary>
        /// ZalbevanLive and ZalbevanCt equal Zalbevan30 and Zalbevan20, so printing a value may
        /// give either name of the pair.
        /// </summary>
        ZalbevanLive = Zalbevan30,
        ZalbevanCt = Zalbevan20,
        [DisplayName("Zalbevan Live S")]
        ZalbevanLiveS = 5,
        [DisplayName("Zalbevan Live S Bema")]
        ZalbevanLiveSBema = 6,
    }
}

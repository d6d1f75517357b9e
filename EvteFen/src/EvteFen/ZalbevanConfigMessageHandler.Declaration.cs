namespace EvteFen
{
    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
    }
}

/*
 * Declares an abstract ProfileLayoutItem subtype whose only member is a protected constructor.
 */
namespace EvteFen
{
    public abstract class ProfileLayoutWorkspace : ProfileLayoutItem
    {
        protected ProfileLayoutWorkspace()
        {
        }
    }
}

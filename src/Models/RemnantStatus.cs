/*
 * Tracks remnant state; default(RemnantStatus) is Available, since it is zero.
 */
namespace PrivaTia.Core.Models
{
    public enum RemnantStatus
    {
        Available = 0,
        Used = 1,
        Removed = 2,
    }
}

/*
 * Separates guillotine from non-guillotine cutting; default(CutMode) is NonGuillotine, being zero.
 */
namespace PrivaTia.Core.Models
{
    public enum CutMode
    {
        NonGuillotine = 0,
        Guillotine = 1,
    }
}

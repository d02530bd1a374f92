/*
 * Gives stored entities a settable Guid key through the single Id property.
 */
namespace VideoOS.Installation.Manager.Core
{
    public interface IDatabaseEntity
    {
        Guid Id { get; set; }
    }
}

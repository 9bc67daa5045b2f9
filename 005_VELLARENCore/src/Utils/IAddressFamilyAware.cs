/*
 * Lets a type report its AddressFamily through one read-only property.
 */
namespace VELLAREN.Core.Utils
{
    public interface IAddressFamilyAware
    {
        AddressFamily AddressFamily { get; }
    }
}

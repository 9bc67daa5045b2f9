/*
 * An exception that carries only a message and adds no members.
 */
namespace VELLAREN.WPF.Service.Wcf;

public class NetStatOutputStatusException : Exception
{
    public NetStatOutputStatusException(string message) : base(message)
    {
    }
}

/*
 * Creates a client process wrapper without arguments.
 */
namespace Google.Hpe.Service.Client
{
    public interface IClient2ProcessWrapperFactory
    {
        IClientProcessWrapper Create();
    }
}

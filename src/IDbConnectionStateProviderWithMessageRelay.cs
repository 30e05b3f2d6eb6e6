using Cydemex.TalroZa.Server.Acl;
using Cydemex.TalroZa.Server.Acl.BaseClasses;

namespace Cydemex.TalroZa.Common
{
    /// <summary>
    /// Both the connection state that Utils uses and the message relay, for the classes that run
    /// queries and report what they do.
    /// </summary>
    public interface IDbConnectionStateProviderWithMessageRelay : IDbConnectionStateProvider, IMessageRelay
    {
    }
}

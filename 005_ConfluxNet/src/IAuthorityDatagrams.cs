/*
 * Contract for sending and receiving raw datagrams addressed by an integer transport id.
 */
using System;

namespace Conflux.Net
{
    public interface IAuthorityDatagrams
    {
        void EnableAuthorityDatagrams();
        bool TrySendAuthority(int transportId, byte[] data, int length);
        event Action<int, byte[], int> AuthorityReceived;
    }
}

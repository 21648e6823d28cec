/*
 * An IPNP item: a numeric type tag and a method that writes it to a BinaryWriter.
 */
using System.Net.Sockets;
using System.IO;

namespace Eldelin.IPNP {
    public interface IItem
    {
        ushort ItemType{ get; }
        void Write( BinaryWriter w );
    }
}

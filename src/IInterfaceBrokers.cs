/*
 * Exposes the broker that marshallers use to build session stubs and proxies.
 */
namespace Ixvera.IFace.Fmvli
{
	public interface IInterfaceBrokers
	{
        InterfaceBroker Fmvli { get; }

	}
}

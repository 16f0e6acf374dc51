/*
 * Contract for objects that hand out a RemoteProxyBase through GetInstance.
 */
namespace ValteMex.PelvaRen.Remoting {

	public interface IServerProxyInstance {

		RemoteProxyBase GetInstance();
	}
}

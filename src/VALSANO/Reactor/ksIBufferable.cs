/*
 * Types that convert themselves to a byte array and back.
 */
namespace VALSANO.Reactor {
	public interface ksIBufferable {
		byte[] GetBytes();
		void FromBytes(byte[] buffer);
	}
}

/*
 * Declares one internal unsigned constant, MAX_RESULTS, equal to 2048.
 */
namespace VALSANO.Reactor
{
	internal class PhysicsConsts
	{
		public const uint MAX_RESULTS = 2048u;
	}
}

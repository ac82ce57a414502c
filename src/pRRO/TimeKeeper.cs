/*
 * Declares the internal TimeKeeper class, which has no members.
 */
namespace pRRO
{
	internal class TimeKeeper
	{
	}
}

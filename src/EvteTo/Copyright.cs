/*
 * Holds one string constant, END_DATE, for use within the assembly.
 */
namespace EvteTo
{
	class Copyright
	{
		public const string END_DATE = "2010";
	}
}

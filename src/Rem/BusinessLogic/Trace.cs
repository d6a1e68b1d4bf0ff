/*
 * Declares two enums, CdfTraceLevel and ReceiverTraceCategory, with explicit values.
 */
namespace Rem.BusinessLogic
{
	public enum CdfTraceLevel
	{
		Low		= 0,
		Medium	= 1,
		Verbose	= 2,
		None	= 3
	}

	public enum ReceiverTraceCategory
	{
		All         = 0,
		HDX         = 1,
		NonHDX      = 2
	};
}//namespace Rem.BusinessLogic

using System.Windows.Forms;

namespace EvteTo.Vim.Client.Business.Launch
{
	/// <summary>
	/// Holds no state or behaviour; constructing it does nothing.
	/// </summary>
	public class UpgradeMainOld
	{
      /// <summary>
      /// Default constructor.
      /// </summary>
		public UpgradeMainOld()
		{
		}
	}
}

/*
 * Bit flags that can be combined, so Visible | Enabled gives 3.
 */
namespace FenreRix.Configuration
{
	[System.Flags]
	public enum LockdownStatus
	{
		NotVisibleNotEnabled = 0,
		Visible = 1,
		Enabled = 2
	}

}

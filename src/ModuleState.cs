/*
 * Pairs a module number, fixed once constructed, with a settable volume and a triggered value that
 * starts at zero.
 */
namespace SunVoxSharp
{
	public class ModuleState
	{
		public int mod { get; private set; }
		public double vol { get; set; }

		public int triggered { get; set; }

		public ModuleState(int mod, double vol)
		{
			this.mod = mod;
			this.vol = vol;
			this.triggered = 0;
		}
    }
}

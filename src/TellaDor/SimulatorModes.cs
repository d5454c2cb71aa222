/*
 * Wraps the start-up mode fixed at construction. Each query compares it with one enum value, so
 * the two queries never both return true.
 */
namespace TellaDor
{
	// The mode that the simulator was started in.
	public class SimulatorModes : SimulatorModes.ISimulatorModes
	{
		public enum Mode
		{
			TrainingManager,
			Simulation
		}

		public interface ISimulatorModes
		{
			bool IsTrainingManagerMode();
			bool IsSimulationMode();
		}

		private readonly Mode _mode;

		public SimulatorModes(Mode mode)
		{
			_mode = mode;
		}

		public bool IsTrainingManagerMode()
		{
			return _mode == Mode.TrainingManager;
		}

		public bool IsSimulationMode()
		{
			return _mode == Mode.Simulation;
		}
	}
}

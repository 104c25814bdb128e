/*
 * Declares the state and command values used by the client interfaces. Most are byte-backed, so a
 * raw byte such as those IDataServicesClient returns can be cast straight to them. A byte outside
 * the named values gives an unnamed enum value, not an exception.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
  public enum ModelCommand : byte
  {
	Start = 0,
	Pause = 1,
	Reset = 2,
  }

  public enum ModelState : byte
  {
	Running = 0,
	Paused = 1,
	Resetting = 2,
	Idle = 3,
	Stopped = 4,
	Restoring = 5,
	Saving = 6,
  }

  public enum PlayModeEnum : byte
  {
	IgnoreTiming = 0,
	UseTiming = 1,
  }

  public enum PlayStateEnum : byte
  {
	NotPlaying = 0,
	Playing = 1,
	Paused = 2,
  }

  public enum SequenceState
  {
	Idle = 0,
	Running = 1,
	SingleStepping = 2,
	Paused = 3,
	Stopped = 4,
  }

  public enum StimulusResult : byte
  {
	None = 0,
	Passed = 1,
	Failed = 2,
	Error = 3,
  }

  public enum StimulusState : byte
  {
	Stopped = 0,
	Starting = 1,
	Running = 2,
	Stopping = 3,
  }

  public enum SystemState : byte
  {
	Idle = 0,
	Active = 1,
  }

  public enum TargetState
  {
	Disconnected = 0,
	Running = 1,
	Idle = 2,
	Disabled = 3,
	Connecting = 4,
  }
}

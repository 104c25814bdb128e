/*
 * Drives one sequence in a stimulus profile session. Every command and query has one overload
 * without an error result and one that returns an out Error. State changes and completion are
 * raised as events.
 */
using NationalInstruments.VeriStand.Data;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface ISequenceControl
  {
	void Run();
	void Run(out Error error);
	void Pause();
	void Pause(out Error error);
	void Stop();
	void Stop(out Error error);
	void SingleStep();
	void SingleStep(out Error error);
	void Abort();
	void Abort(out Error error);
	DataValue GetReturnValue();
	DataValue GetReturnValue(out Error error);
	double GetSequenceTime();
	double GetSequenceTime(out Error error);

	string Name
	{
	  get;
	}

	int InstanceNumber
	{
	  get;
	}

	SequenceCallInfo Sequence
	{
	  get;
	}

	IStimulusProfileSession Owner
	{
	  get;
	}

	SequenceState State
	{
	  get;
	}

	event DOnSequenceStateChange StateChange;
	event DOnSequenceComplete SequenceComplete;
  }
}

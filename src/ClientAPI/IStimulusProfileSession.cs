/*
 * Controls a stimulus profile session and lists its sequences. As in ISequenceControl, each
 * command comes in a pair, one overload adding an out Error.
 */
using System.Runtime.CompilerServices;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IStimulusProfileSession
  {
	event DOnSessionComplete SessionComplete;
	event DOnSessionUndeploy SessionUndeploy;

	void Deploy(bool auto_start, out string session_id);
	void Deploy(bool auto_start, out string session_id, out Error error);
	void Undeploy();
	void Undeploy(out Error error);
	void Abort();
	void Abort(out Error error);
	void Stop();
	void Stop(out Error error);
	void Run();
	void Run(out Error error);
	void Pause();
	void Pause(out Error error);
	void SingleStep();
	void SingleStep(out Error error);
	void Lock(string old_password, string new_password);
	void Lock(string old_password, string new_password, out Error error);
	void Unlock(string password);
	void Unlock(string password, out Error error);

	bool Locked
	{
	  get;
	}

	bool Deployed
	{
	  get;
	}

	/// <summary>
	/// IndexerName gives the indexer the metadata name Sequence instead of the default Item, for
	/// languages that call it as a named property. It returns the ISequenceControl for a sequence
	/// name.
	/// </summary>
	[IndexerName("Sequence")]
	ISequenceControl this[string sequence_name]
	{
	  get;
	}

	string Description
	{
	  get;
	}

	string[] SequenceNames
	{
	  get;
	}

	string Name
	{
	  get;
	}
  }
}

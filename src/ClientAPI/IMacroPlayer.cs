/*
 * Plays back a macro loaded from a file, reports play state through PlayStateEnum, and raises
 * percent-complete, completion, command-line and error-message events.
 */
using NationalInstruments.VeriStand.WorkspaceMacro;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IMacroPlayer
  {
	event DOnMacroPercentComplete OnMacroPercentComplete;
	event DOnMacroComplete OnMacroComplete;
	event DOnMacroCommandLine OnMacroCommandLine;
	event DOnMacroErrorMessage OnMacroErrorMessage;

	Error LoadMacro(string filepath);
	PlayStateEnum PlayState();
	Error PlayMacro(PlayModeEnum option);
	Error Wait();
	Error PausePlaying();
	Error ResumePlaying();
	Error StopPlaying();
	Error GetCommandLines(out CommandLineInfo[] commandLines);
  }
}

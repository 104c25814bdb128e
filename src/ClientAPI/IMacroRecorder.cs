/*
 * Records a macro that can be stopped, resumed and saved to a file, and exposes the recorded
 * command lines.
 */
using NationalInstruments.VeriStand.WorkspaceMacro;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IMacroRecorder
  {
	event DOnMacroCommandLine OnMacroCommandLine;

	Error StartRecording();
	Error StopRecording();
	Error ResumeRecording();
	Error SaveMacro(string filepath);
	Error GetCommandLines(out CommandLineInfo[] commandLines);
  }
}
